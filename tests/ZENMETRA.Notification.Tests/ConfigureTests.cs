/*
 * Checks the static configuration step that must come before CreateNew, once for each of the three
 * mail clients. Each Clients row supplies the client's own settings type with its Configure and
 * CreateNew, and the single theory walks them in a fixed order. CreateNew is refused before
 * configuration, and Configure is refused for null, for a missing server and for missing
 * credentials. It is then accepted once OpenRelay is set and refused on any second call. The
 * accepted call cannot be undone, so the asserts must stay in this order and the refused calls
 * must leave the client unconfigured.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZENMETRA.Notification.Mail.Clients;
using ZENMETRA.Notification.Mail.Common;
using ZENMETRA.Notification.Resource;

namespace ZENMETRA.Notification.Tests
{
    /// <summary>
    /// Configure is once per process for each client: only these tests call it, each for one client.
    /// </summary>
    public class ConfigureTests
    {
        public static IEnumerable<object[]> Clients()
        {
            // Method groups and lambdas are cast to delegates so that xUnit can pass them as
            // theory arguments, and each settings factory yields the subclass that the client in
            // that row is configured with.
            yield return new object[] { "smtp", (Func<MailSettings>)(() => new MailSettings()), (Action<MailSettings>)NMail.DefaultMailClient.Configure, (Func<object>)NMail.DefaultMailClient.CreateNew };
            yield return new object[] { "oauth2", (Func<MailSettings>)(() => new Oauth2SmtpClientSettings()), (Action<MailSettings>)NMail.Ouath2SmtpClient.Configure, (Func<object>)NMail.Ouath2SmtpClient.CreateNew };
            yield return new object[] { "exchange", (Func<MailSettings>)(() => new ExchangeSettings()), (Action<MailSettings>)NMail.ExchangeClient.Configure, (Func<object>)NMail.ExchangeClient.CreateNew };
        }

        [Theory]
        [MemberData(nameof(Clients))]
        public void ConfigureOnceWithAServerAndCredentialsUnlessOpenRelay(string client, Func<MailSettings> newSettings, Action<MailSettings> configure, Func<object> createNew)
        {
            // Only the SMTP and OAuth2 clients are held to the resource's misconfigured text,
            // while for Exchange the test only requires that CreateNew throws.
            var notConfigured = Assert.Throws<Exception>(createNew);
            if (client != "exchange")
                Assert.Equal(NotificationResources.MailClientMisconfiguredOrMissing.Translate(), notConfigured.Message);

            Assert.Throws<ArgumentNullException>(() => configure(null));
            var settings = newSettings();
            settings.UserName = "user";
            settings.Password = "secret";
            Assert.Equal("Mail server address is required", Assert.Throws<Exception>(() => configure(settings)).Message);
            settings.Server = "127.0.0.1";
            // Setting the server and blanking the password moves the failure from the address
            // check to the credentials check, so the server address is checked first.
            settings.Password = "";
            Assert.Equal("Mail server credentials are required", Assert.Throws<Exception>(() => configure(settings)).Message);
            // Both refused Configure calls have left the client unconfigured.
            Assert.Throws<Exception>(createNew);

            // OpenRelay lets the same settings through despite the empty password.
            settings.OpenRelay = true;
            configure(settings);
            Assert.NotNull(createNew());
            // A second Configure is refused even with identical settings, which is why each client
            // can go through this sequence only once per process.
            Assert.Equal("Mail client has already been configured", Assert.Throws<Exception>(() => configure(settings)).Message);
        }
    }
}
