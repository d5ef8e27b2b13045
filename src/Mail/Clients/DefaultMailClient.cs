/*
 * Sends mail over plain SMTP with System.Net.Mail. Configure checks the settings and stores one
 * shared clone of them. The parameterless CreateNew builds clients on that shared clone, while the
 * other CreateNew takes its own settings with no checks. SendMail maps a MailInfo to a
 * MailMessage, builds an SmtpClient from the instance settings, sends synchronously and then
 * disposes both. The static constructor changes process-wide ServicePointManager settings the
 * first time the type is used.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Notification.Mail.Base;
using ZENMETRA.Notification.Mail.Common;
using ZENMETRA.Notification.Resource;


#endregion
namespace ZENMETRA.Notification.Mail.Clients
{
    public partial class NMail
    {

        public class DefaultMailClient : IMailSender
        {
            /// <summary>
            /// Runs once per process before the type is first used. The settings it applies hold
            /// for every connection in the process, not only for this client.
            /// </summary>
            static DefaultMailClient()
            {
                System.Net.ServicePointManager.Expect100Continue = true; //default true, but set anyway
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                                  System.Net.SecurityProtocolType.Tls11 |
                                                                  System.Net.SecurityProtocolType.Tls12;

            }

            private DefaultMailClient(MailSettings settings)
            {
                _instanceSettings = settings;
            }

            #region settings,config related
            /// <summary>
            /// Used by every client made through the parameterless CreateNew. It stays null until
            /// Configure succeeds.
            /// </summary>
            private static MailSettings _commonSettings;
            private static bool _configured;
             public static bool Configured => _configured;
            /// <summary>
            /// The settings this instance sends with, fixed at construction.
            /// </summary>
            private MailSettings _instanceSettings;

            public static DefaultMailClient CreateNew()
            {
                // Throws a translated message when Configure has not run, because there are then
                // no shared settings to build on.
                if (_commonSettings.NotAssigned()) throw new Exception(Translator.Translate(NotificationResources.MailClientMisconfiguredOrMissing, true));
                    return new DefaultMailClient(_commonSettings);
            }

            public static DefaultMailClient CreateNew(MailSettings settings)
            {
                // Takes the given settings as they are. None of the checks in Configure are made,
                // and the instance keeps the caller's object rather than a clone.
                return new DefaultMailClient(settings);
            }
            /// <summary>
            /// Initializes default smtp client
            /// </summary>
            /// <param name="settings"></param>
            public static void Configure(MailSettings settings)
            {
                // Configure can run only once. A second call throws even with different settings,
                // so the shared settings can't be replaced once set.
                if (Configured) throw new Exception("Mail client has already been configured");

                if (settings.NotAssigned()) throw new ArgumentNullException(nameof(settings));
                if (settings.Server.NotAssigned()) throw new Exception("Mail server address is required");
                // Credentials are required unless the server is marked as an open relay. For
                // example, OpenRelay false with an empty Password throws here.
                if (settings.OpenRelay == false)
                {
                    if (settings.UserName.NotAssigned() || settings.Password.NotAssigned()) throw new Exception("Mail server credentials are required");
                }

                // A clone is stored rather than the caller's object. Clone must return a
                // MailSettings for the cast to succeed.
                _commonSettings = (MailSettings)settings.Clone();
                _configured = true;
            }
            #endregion
            #region send message

            /// <summary>
            /// Sends mail
            /// </summary>
            /// <param name="message"></param>
            public void SendMail(MailInfo message)
            {
                // A new SmtpClient is built for each send. It and the message, with its attachment
                // streams, are disposed after it.
                using var smtpClient = CreateSmtpClient();

                using var smtpMailMessage = MapToSmtpMailMessage(message);
                smtpClient.Send(smtpMailMessage);
            }

            #endregion
            #region mapping via smtp

            /// <summary>
            /// In HTML mode the body goes only into an AlternateView, and in text mode into Body.
            /// Null or empty recipient lists are skipped. MailAddress parses each address and
            /// throws on a malformed one.
            /// </summary>
            private MailMessage MapToSmtpMailMessage(MailInfo mailInfo)
            {
                var mailMessage = new MailMessage();
                mailMessage.Subject = mailInfo.Subject;
                mailMessage.IsBodyHtml = mailInfo.IsHtml;
                mailMessage.From = new MailAddress(mailInfo.From);
                if (mailInfo.IsDeliveryReceiptRequested)
                {
                    // Asks the server for delivery status notifications on success, failure and
                    // delay. It also adds a Return-Receipt-To header that points back at the
                    // sender address.
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess |
                                                              DeliveryNotificationOptions.OnFailure |
                                                              DeliveryNotificationOptions.Delay;
                    mailMessage.Headers.Add("Return-Receipt-To", mailInfo.From);
                }

                if (mailMessage.IsBodyHtml)
                {
                    //From https://msdn.microsoft.com/en-us/library/system.net.mail.mailmessage.isbodyhtml%28v=vs.110%29.aspx
                    //When using this property to send HTML-formatted mail, you should set the media type of the Body property to text/html using an AlternateView because many e-mail clients do not interpret e-mail as HTML by default.
                    var mainBody = AlternateView.CreateAlternateViewFromString(mailInfo.Body, null, System.Net.Mime.MediaTypeNames.Text.Html);
                    // Null Attachments count as none, as in the plain-text branch.
                    foreach (var attachmentInfo in mailInfo.Attachments ?? Enumerable.Empty<AttachmentInfo>())
                    {
                        if (attachmentInfo.IsInline)
                        {
                            // Each inline item becomes a linked resource of the HTML view,
                            // carrying the ContentId by which the HTML refers to it.
                            var inline = new LinkedResource(new MemoryStream(attachmentInfo.Content))
                            {
                                ContentId = attachmentInfo.InlineContentId
                            };
                            mainBody.LinkedResources.Add(inline);
                        }
                        else
                        {
                            var attachment = new Attachment(new MemoryStream(attachmentInfo.Content), attachmentInfo.Name);
                            mailMessage.Attachments.Add(attachment);
                        }
                    }

                    // The view is added after the loop, so it already holds all linked resources
                    // by then.
                    mailMessage.AlternateViews.Add(mainBody);
                }
                else
                {
                    if (!mailInfo.Attachments.IsNullOrEmpty())
                    {
                        foreach (var attachmentInfo in mailInfo.Attachments)
                        {
                            // In plain-text mode only non-inline attachments are added; inline
                            // ones are left out of the message.
                            if (!attachmentInfo.IsInline)
                            {
                                var attachment = new Attachment(new MemoryStream(attachmentInfo.Content), attachmentInfo.Name);
                                mailMessage.Attachments.Add(attachment);
                            }
                        }
                    }
                    mailMessage.Body = mailInfo.Body;
                }

                if (!mailInfo.ToRecipients.IsNullOrEmpty())
                {
                    mailInfo.ToRecipients.ForEach(
                        to => { mailMessage.To.Add(new MailAddress(to)); });
                }

                if (!mailInfo.CcRecipients.IsNullOrEmpty())
                {
                    mailInfo.CcRecipients.ForEach(
                        cc => { mailMessage.CC.Add(new MailAddress(cc)); });
                }

                if (!mailInfo.BccRecipients.IsNullOrEmpty())
                {
                    mailInfo.BccRecipients.ForEach(
                        bcc => { mailMessage.Bcc.Add(new MailAddress(bcc)); });
                }

                if (!mailInfo.ReplyToRecipients.IsNullOrEmpty())
                {
                    mailInfo.ReplyToRecipients.ForEach(
                        rep => { mailMessage.ReplyToList.Add(new MailAddress(rep)); });
                }
                return mailMessage;
            }

            /// <summary>
            /// A new client is built for each send from the instance settings. UserName and
            /// Password are set as credentials even when the settings mark an open relay.
            /// </summary>
            private SmtpClient CreateSmtpClient()
            {
                var smtpClient = new SmtpClient();
                smtpClient.Host = _instanceSettings.Server;
                smtpClient.Port = _instanceSettings.Port;
                smtpClient.EnableSsl = _instanceSettings.SSL;
                smtpClient.Credentials = new System.Net.NetworkCredential(_instanceSettings.UserName, _instanceSettings.Password);
                return smtpClient;
            }
        }
        #endregion
    }
}
