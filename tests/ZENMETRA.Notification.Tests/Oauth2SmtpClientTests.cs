using System;
using Xunit;
using ZENMETRA.Notification.Mail.CacheHelper;
using ZENMETRA.Notification.Mail.Clients;
using ZENMETRA.Notification.Mail.Common;

namespace ZENMETRA.Notification.Tests
{
    public class Oauth2SmtpClientTests
    {
        private static NMail.Ouath2SmtpClient Client(string password)
        {
            var servers = Servers.Started;
            // Clearing the cached token makes each new client start with a sign-in.
            MSALCacheHelper.Instance().Remove(servers.Settings.User);
            return NMail.Ouath2SmtpClient.CreateNew(new Oauth2SmtpClientSettings
            {
                Server = "127.0.0.1", Port = servers.Smtp.Port, UserName = servers.Settings.User, Password = password,
                ClientId = "11111111-2222-3333-4444-555555555555", TenantId = "66666666-7777-8888-9999-000000000000"
            });
        }

        private static MailInfo Mail(string subject)
        {
            var mail = new MailInfo { From = Servers.Started.Settings.User, Subject = subject + " " + Guid.NewGuid(), IsHtml = true, Body = "<b>oauth2</b>" };
            mail.ToRecipients.Add("to@example.com");
            mail.Attachments.Add(new AttachmentInfo("a.txt", new byte[] { 65 }));
            return mail;
        }

        [Fact]
        public void SendsAndQuitsWithACachedTokenAndRetriesOnceWithAFreshOneAfter535()
        {
            var servers = Servers.Started;
            var cache = MSALCacheHelper.Instance();
            var client = Client(servers.Settings.Password);
            // The token counter is shared by the whole process, so the test compares against this
            // starting value instead of zero.
            var issued = servers.SignIn.TokensIssued;

            var first = Mail("first");
            client.SendMail(first);
            // A successful send leaves the token in the cache under the user name.
            var token = cache.Get(servers.Settings.User);
            Assert.NotNull(token);
            var (delivery, message) = Servers.ReceivedMail(first.Subject);
            Assert.Equal(new[] { "to@example.com" }, delivery.Recipients);
            // Quit shows that the client ended its session with QUIT after the message was
            // accepted.
            Assert.True(delivery.Quit);
            Assert.Equal("<b>oauth2</b>", message.HtmlBody);
            Assert.Equal("a.txt", Assert.Single(message.Attachments).ContentDisposition.FileName);

            var second = Mail("second");
            client.SendMail(second);
            Assert.NotNull(Servers.ReceivedMail(second.Subject).Message);
            // Two sends cost one token, so the second send reused the cached one.
            Assert.Equal(issued + 1, servers.SignIn.TokensIssued);

            cache.InsertOrUpdate(servers.Settings.User, "stale-token");
            var third = Mail("third");
            client.SendMail(third);
            Assert.NotNull(Servers.ReceivedMail(third.Subject).Message);
            Assert.Equal(issued + 2, servers.SignIn.TokensIssued);
            Assert.NotEqual("stale-token", cache.Get(servers.Settings.User));
            // The retry cached a token that differs from both the planted one and the first one
            // issued.
            Assert.NotEqual(token, cache.Get(servers.Settings.User));
        }

        [Fact]
        public void WrongPasswordMakesSendMailThrow()
        {
            var mail = Mail("refused");

            Assert.ThrowsAny<Exception>(() => Client("wrong").SendMail(mail));
            // A refused sign-in leaves nothing in the cache.
            Assert.Null(MSALCacheHelper.Instance().Get(Servers.Started.Settings.User));
        }
    }
}
