/*
 * Sends mail over SMTP with MailKit, authenticating with an OAuth2 access token that MSAL obtains
 * by the username and password flow. Configure stores one shared clone of the settings for the
 * parameterless CreateNew. Each send takes a token from MSALCacheHelper or from MSAL, then
 * connects with STARTTLS, authenticates, maps MailInfo to a MimeMessage, sends and disconnects. If
 * the server rejects authentication with 535, the cached token is dropped and the connection is
 * tried once more. The static constructor changes process-wide ServicePointManager settings on
 * first use of the type.
 */
#region

using System;
using System.Collections.Generic;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Identity.Client;
using MimeKit;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Notification.Mail.Base;
using ZENMETRA.Notification.Mail.CacheHelper;
using ZENMETRA.Notification.Mail.Common;
using ZENMETRA.Notification.Resource;

#endregion

namespace ZENMETRA.Notification.Mail.Clients
{
    /// <summary>
    /// Client to send emails based on MailKit and MailMessage
    /// </summary>
    public partial class NMail
    {
        public class Ouath2SmtpClient : IMailSender
        {
            /// <summary>
            /// Runs once per process before the type is first used. The ServicePointManager values
            /// it sets hold for the whole process.
            /// </summary>
            static Ouath2SmtpClient()
            {
                System.Net.ServicePointManager.Expect100Continue = true; //default true, but set anyway
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                                  System.Net.SecurityProtocolType.Tls11 |
                                                                  System.Net.SecurityProtocolType.Tls12;

            }

            private Ouath2SmtpClient(Oauth2SmtpClientSettings settings)
            {
                _instanceSettings = settings;
            }

            #region settings,config related
            private static Oauth2SmtpClientSettings _commonSettings;
            private static bool _configured;
             public static bool Configured => _configured;
            private Oauth2SmtpClientSettings _instanceSettings;

            public static Ouath2SmtpClient CreateNew()
            {
                // Throws a translated message when Configure has not run.
                if (_commonSettings.NotAssigned()) throw new Exception(Translator.Translate(NotificationResources.MailClientMisconfiguredOrMissing, true));
                return new Ouath2SmtpClient(_commonSettings);
            }

            public static Ouath2SmtpClient CreateNew(Oauth2SmtpClientSettings settings)
            {
                // No checks are made on these settings, and the caller's object is kept as is.
                return new Ouath2SmtpClient(settings);
            }
            /// <summary>
            /// Configure default Smtp
            /// </summary>
            /// <param name="settings"></param>
            public static void Configure(MailSettings settings)
            {
                // Configure can run only once; a second call throws.
                if (Configured) throw new Exception("Mail client has already been configured");

                if (settings.NotAssigned()) throw new ArgumentNullException(nameof(settings));
                if (settings.Server.NotAssigned()) throw new Exception("Mail server address is required");
                if (settings.OpenRelay == false)
                {
                    if (settings.UserName.NotAssigned() || settings.Password.NotAssigned()) throw new Exception("Mail server credentials are required");
                }

                // The settings passed in must clone to an Oauth2SmtpClientSettings, or this cast
                // throws.
                _commonSettings = (Oauth2SmtpClientSettings)settings.Clone();
                _configured = true;
            }
            #endregion
            #region common for all smtp modes
      
            /// <summary>
            /// Returns a client that is connected and authenticated, or throws. On any failure the
            /// client is disposed, so the caller owns it only on success. The token is looked up
            /// for the instance UserName, which is the same account that CreateSmtpClient passes as
            /// userName.
            /// </summary>
            private SmtpClient ConnectAndAuthenticateSmtpServer(string server, int port, string userName, bool reTryAgain = false)
            {
                var client = new MailKit.Net.Smtp.SmtpClient();
                try
                {
                    // The token is fetched before connecting, so a token failure opens no
                    // connection.
                    var accessToken = GetMsalToken(_instanceSettings.ClientId, _instanceSettings.TenantId);

                    // STARTTLS is used whatever the port. For example, on port 587 the connection
                    // starts in plain text and is then upgraded.
                    client.Connect(server, port, SecureSocketOptions.StartTls);
                    var oauth2 = new SaslMechanismOAuth2(userName, accessToken);
                    client.Authenticate(oauth2);
                    return client;
                }
                catch (Exception exp)
                {
                    client.Dispose();
                    //Error while process retrieve token from catch or smtp operation
                    if (exp is AuthenticationException && exp.Message.Contains("535") && reTryAgain == false)
                    {
                        //Invalid auth !
                        MSALCacheHelper.Instance().Remove(userName);
                        NTrace.Instance().Verbose($"ConnectAndAuthenticateSmtpServer | Ouath2 Authentication exception, Retrying authentication. Account : {userName}", exp, false);
                        return ConnectAndAuthenticateSmtpServer(server, port, userName, true);
                    }

                    NTrace.Instance().Error($"ConnectAndAuthenticateSmtpServer | Oauth2 Connection Exception", exp, false);
                    throw exp;
                }
            }
            private SmtpClient CreateSmtpClient()
            {
                try
                {
                     // A failure is logged here as well as inside ConnectAndAuthenticateSmtpServer
                     // before it is rethrown.
                     return ConnectAndAuthenticateSmtpServer(_instanceSettings.Server, _instanceSettings.Port, _instanceSettings.UserName);
                }
                catch (Exception exp)
                {
                    NTrace.Instance().Error("Failed to create Oauth2 Smtp Client", exp, false);
                    throw exp;
                }
            }




            #endregion
            #region send message



            /// <summary>
            /// Sends mail
            /// </summary>
            /// <param name="message"></param>
            public void SendMail(MailInfo message)
            {
                try
                {

                    // A connected, authenticated client is made for each send, then disconnected
                    // and disposed.
                    using var smtpClient = CreateSmtpClient();

                    var smtpMailMessage = MapToMailKitSmtpMessage(message);
                    smtpClient.Send(smtpMailMessage);
                    // Disconnect(true) sends QUIT before the using block disposes the client.
                    smtpClient.Disconnect(true);
                }
                catch (Exception exp)
                {
                    // Failures from connecting, mapping or sending are all logged under this
                    // message and rethrown, so a connection failure is logged three times in
                    // total.
                    NTrace.Instance().Error("Failed to create Oauth2 Smtp Client", exp, false);
                    throw exp;
                }
            }
            #endregion
            #region mapping via smtp
            /// <summary>
            /// Builds a MimeMessage whose final body comes from a BodyBuilder. Null or empty
            /// recipient lists are skipped.
            /// </summary>
            private MimeMessage MapToMailKitSmtpMessage(MailInfo email)
            {

                //http://www.mimekit.net/docs/html/T_MimeKit_TextPart.htm
                //to send plain text use                MimeKit.Text.TextFormat.Plain
                //to send html                          MimeKit.Text.TextFormat.Html

                var message = new MimeMessage();
                message.Subject = email.Subject;
                // From must parse as a single mailbox; Parse throws on a malformed address.
                message.From.Add(MimeKit.MailboxAddress.Parse(email.From));
                message.Body = new TextPart(email.IsHtml ? MimeKit.Text.TextFormat.Html : MimeKit.Text.TextFormat.Plain)
                {
                    Text = email.Body
                };


                // The builder holds the text or the HTML body, as chosen by IsHtml, together with
                // the attachments.
                var builder = new BodyBuilder();

                if (email.IsHtml)
                {
                    builder.HtmlBody = email.Body;
                }
                else
                {
                    builder.TextBody = email.Body;
                }

                if (!email.Attachments.IsNullOrEmpty())
                {
                    foreach (var attachmentInfo in email.Attachments)
                    {

                        // Every attachment, inline or not, is added as a regular attachment by its
                        // name and content. IsInline and InlineContentId are not used in this
                        // mapping.
                        builder.Attachments.Add(attachmentInfo.Name, attachmentInfo.Content);
                    }
                }

                if (!email.ToRecipients.IsNullOrEmpty())
                {
                    // InternetAddress.Parse throws on malformed text, so one bad recipient fails
                    // the whole send.
                    email.ToRecipients.ForEach(
                        to => { message.To.Add(MimeKit.InternetAddress.Parse(to)); });
                }

                if (!email.CcRecipients.IsNullOrEmpty())
                {
                    email.CcRecipients.ForEach(
                        cc => { message.Cc.Add(MimeKit.InternetAddress.Parse(cc)); });
                }

                if (!email.BccRecipients.IsNullOrEmpty())
                {
                    email.BccRecipients.ForEach(
                        cc => { message.Bcc.Add(MimeKit.InternetAddress.Parse(cc)); });
                }

                if (!email.ReplyToRecipients.IsNullOrEmpty())
                {
                    email.ReplyToRecipients.ForEach(
                        rep => { message.ReplyTo.Add(MimeKit.InternetAddress.Parse(rep)); });
                }


                // Replaces the TextPart set above with the builder's body, which carries the same
                // text plus the attachments.
                message.Body = builder.ToMessageBody();

                return message;
            }

            #endregion
            #region Advanced Security : Wrap email sender account inside Msal client application
            /// <summary>
            /// Get Msal imap token for user
            /// </summary>
            /// <param name="clientID"></param>
            /// <param name="tenantId"></param>
            /// <returns></returns>
            /// <exception cref="MsalUiRequiredException"></exception>
            private string GetMsalToken(string clientID, string tenantId)
            {
                var result = string.Empty;
                //Try to fetch the token from cache
                var cachedAccessToken = MSALCacheHelper.Instance().Get(_instanceSettings.UserName);
                if (cachedAccessToken.NotAssigned())
                {
                    //public client application , acquire token interactive does not work so use User+Password flow to retrieve token  
                    var scopes = new string[] { "email", "offline_access", "https://outlook.office.com/IMAP.AccessAsUser.All", "https://outlook.office.com/SMTP.Send" };//Scopes required to read and send emails using msal

                    var options = new PublicClientApplicationOptions { ClientId = clientID, TenantId = tenantId };
                    // A new public client application is built on every cache miss.
                    var app = PublicClientApplicationBuilder.CreateWithApplicationOptions(options).Build();

                    // ExecuteAsync is waited on synchronously, so the sending thread blocks until
                    // MSAL answers. A new token is cached under UserName before it is returned.
                    try
                    {
                        // interactive flow doesnot support Public client application so User Password flow used instead !
                        result = app.AcquireTokenByUsernamePassword(scopes, _instanceSettings.UserName, _instanceSettings.Password).ExecuteAsync().GetAwaiter().GetResult().AccessToken;

                        //Acquire the token and put it in the cache
                        
                        MSALCacheHelper.Instance().InsertOrUpdate(_instanceSettings.UserName, result);
                        NTrace.Instance().Verbose($"Ouath2SmtpClient.GetMsalTokenAsync > New access token received. Account : {_instanceSettings.UserName}", false);
                    }
                    catch (MsalUiRequiredException ex) when (ex.ErrorCode == "invalid_grant")
                    {
                        // Only MsalUiRequiredException with the invalid_grant code is logged here
                        // before being rethrown. Other MSAL errors leave this method without being
                        // logged.
                        NTrace.Instance().Error($"Ouath2SmtpClient.GetMsalTokenAsync > An error occurred while retrieving msal token. Account : {_instanceSettings.UserName}", ex, false);
                        throw ex;
                    }
                }
                else
                {
                    result = cachedAccessToken;
                    NTrace.Instance().Verbose($"Ouath2SmtpClient.GetMsalTokenAsync > Token is using from cache. Account : {_instanceSettings.UserName}", false);
                }
                return result;
            }

            #endregion
        }
    }
}
