/*
 * Exercises the mail client end to end against a shared local test server. Each test builds a
 * MailInfo and sends it through a client made from Settings. It then fetches the delivered mail by
 * its unique subject and checks the delivery envelope and the parsed MIME message. Because only
 * the password changes between calls, the same helper serves both the successful sends and the
 * refused login.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using MimeKit;
using Xunit;
using ZENMETRA.Notification.Mail.Clients;
using ZENMETRA.Notification.Mail.Common;

namespace ZENMETRA.Notification.Tests
{
    public class SmtpClientTests
    {
        /// <summary>
        /// Points the client at the local server over SSL with the server's own user name, so a
        /// test can fail the login just by passing another password.
        /// </summary>
        private static MailSettings Settings(string password)
        {
            var servers = Servers.Started;
            return new MailSettings { Server = "127.0.0.1", Port = servers.Smtp.Port, SSL = true, UserName = servers.Settings.User, Password = password };
        }

        [Fact]
        public void SendsHtmlMailWithRecipientsAttachmentAndInlineImage()
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 0, 1, 2, 255 });
            // CreateAttachmentsForContentImages turns the data URI image into a related part and
            // rewrites its src to the cid reference asserted below as CONTENT_ID1.png.
            var mail = new MailInfo { From = Servers.Started.Settings.User, Subject = "smtp " + Guid.NewGuid(), IsHtml = true, Body = "<p>Hello <img src=\"data:image/png;base64,iVBORw0KGgo=\"></p>" };
            mail.ToRecipients.Add("to@example.com");
            mail.CcRecipients.Add("cc@example.com");
            mail.BccRecipients.Add("bcc@example.com");
            mail.ReplyToRecipients.Add("reply@example.com");
            mail.Attachments.Add(new AttachmentInfo(file));
            mail.CreateAttachmentsForContentImages();

            NMail.DefaultMailClient.CreateNew(Settings(Servers.Started.Settings.Password)).SendMail(mail);

            // Each subject carries a fresh Guid, so ReceivedMail picks out exactly this message
            // among others the shared server holds.
            var (delivery, message) = Servers.ReceivedMail(mail.Subject);
            // The envelope lists all three addresses, sorted for a stable comparison, while the
            // headers checked next must leave Bcc out.
            Assert.Equal(new[] { "bcc@example.com", "cc@example.com", "to@example.com" }, delivery.Recipients.OrderBy(r => r));
            Assert.Equal(("to@example.com", "cc@example.com", "reply@example.com"),
                (message.To.Mailboxes.Single().Address, message.Cc.Mailboxes.Single().Address, message.ReplyTo.Mailboxes.Single().Address));
            Assert.Empty(message.Bcc);
            Assert.Equal("<p>Hello <img src=\"cid:CONTENT_ID1.png\"></p>", message.HtmlBody);

            var attachment = (MimePart)message.Attachments.Single();
            var bytes = new MemoryStream();
            // Decodes the transfer encoding so the raw bytes can be compared with those written to
            // the temp file.
            attachment.Content.DecodeTo(bytes);
            Assert.Equal(Path.GetFileName(file), attachment.FileName);
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, bytes.ToArray());

            var parts = new MimeIterator(message);
            MultipartRelated related = null;
            while (parts.MoveNext()) related ??= parts.Current as MultipartRelated;
            Assert.Contains(related, part => part.ContentId == "CONTENT_ID1.png");
            File.Delete(file);

            // Attachments set to null shows a send still succeeds with no attachment list at all.
            var withoutAttachments = new MailInfo { From = Servers.Started.Settings.User, Subject = "smtp " + Guid.NewGuid(), IsHtml = true, Body = "<p>Hello</p>", Attachments = null };
            withoutAttachments.ToRecipients.Add("to@example.com");
            NMail.DefaultMailClient.CreateNew(Settings(Servers.Started.Settings.Password)).SendMail(withoutAttachments);
            // TrimEnd allows for a trailing line break in the received body.
            Assert.Equal("<p>Hello</p>", Servers.ReceivedMail(withoutAttachments.Subject).Message.HtmlBody.TrimEnd());
        }

        [Fact]
        public void PlainTextMailLeavesInlinePartsOutAndAsksForADeliveryReceipt()
        {
            var mail = new MailInfo { From = Servers.Started.Settings.User, Subject = "plain " + Guid.NewGuid(), Body = "plain text", IsDeliveryReceiptRequested = true };
            mail.ToRecipients.Add("to@example.com");
            mail.Attachments.Add(new AttachmentInfo("logo.png", new byte[] { 1 }) { IsInline = true, InlineContentId = "logo" });
            mail.Attachments.Add(new AttachmentInfo("notes.txt", new byte[] { 2 }));

            NMail.DefaultMailClient.CreateNew(Settings(Servers.Started.Settings.Password)).SendMail(mail);

            var message = Servers.ReceivedMail(mail.Subject).Message;
            Assert.Equal("plain text", message.TextBody);
            // A plain-text mail drops the inline logo, so notes.txt is the single non-text body
            // part.
            Assert.Equal("notes.txt", ((MimePart)Assert.Single(message.BodyParts, p => p.ContentType.MediaType != "text")).FileName);
            // Asking for a delivery receipt adds a Return-Receipt-To header addressed to the
            // sender.
            Assert.Equal(Servers.Started.Settings.User, message.Headers["Return-Receipt-To"]);
        }

        [Fact]
        public void RefusedLoginMakesSendMailThrow()
        {
            var mail = new MailInfo { From = Servers.Started.Settings.User, Subject = "refused", Body = "text" };
            mail.ToRecipients.Add("to@example.com");

            // The server refuses the wrong password, and SendMail reports this as an
            // SmtpException.
            Assert.Throws<SmtpException>(() => NMail.DefaultMailClient.CreateNew(Settings("wrong")).SendMail(mail));
        }
    }
}
