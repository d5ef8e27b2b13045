/*
 * Sends mail, calendar appointments and tasks through Exchange Web Services. Configure checks the
 * settings and stores one shared clone for the parameterless CreateNew. Each instance creates one
 * ExchangeService lazily and reuses it for mail and appointments. Mail is first checked by
 * ValidateEmailMessage and then mapped to an EmailMessage. A task is saved through a separate
 * service that impersonates the first assignee, then copied into each assignee's Tasks folder. The
 * static constructor changes process-wide ServicePointManager settings on first use of the type.
 */
#region

using System;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Notification.Mail.Base;
using ZENMETRA.Notification.Mail.Common;


#endregion
namespace ZENMETRA.Notification.Mail.Clients
{
    public partial class NMail
    {
        /// <summary>
        /// Sends mail, appointments and tasks through Exchange Web Services. One ExchangeService is
        /// reused per instance; each task is sent through a new one that impersonates its assignee.
        /// </summary>
        public class ExchangeClient : IMailSender
        {
            /// <summary>
            /// Runs once per process before the type is first used, and its settings apply to every
            /// connection in the process.
            /// </summary>
            static ExchangeClient()
            {
                System.Net.ServicePointManager.Expect100Continue = true; //default true, but set anyway
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                                  System.Net.SecurityProtocolType.Tls11 |
                                                                  System.Net.SecurityProtocolType.Tls12;
            }

            private ExchangeClient(ExchangeSettings settings)
            {
                _instanceSettings = settings;
            }
            #region configure and initialize
             public static ExchangeClient CreateNew()
            {
                // Throws when Configure has not run and there are no shared settings.
                if (_commonSettings.NotAssigned()) throw new Exception("Mail client has not been configured");

                return new ExchangeClient(_commonSettings);
            }

            /// <summary>
            /// Ceate new ExchangeClient instance providing ExchangeSettings instance
            /// </summary>
            /// <param name="settings"></param>
            /// <returns></returns>
            public static ExchangeClient CreateNew(ExchangeSettings settings)
            {
                // No checks are made on these settings, and the caller's object is kept as is.
                return new ExchangeClient(settings);
            }
            private static ExchangeSettings _commonSettings;
             private static bool _configured;
             public static bool Configured => _configured;

            /// <summary>
            /// Created on first use by GetExchangeClient and then reused for the rest of the
            /// instance's life. SendTask never changes it.
            /// </summary>
            private ExchangeService _service;
            private ExchangeSettings _instanceSettings;
            /// <summary>
            /// This lock is static, so all instances share it even though each one guards only its
            /// own service.
            /// </summary>
            private static object mutex = new object();
            /// <summary>
            /// Configure default Exchange client
            /// </summary>
            /// <remarks>
            /// One time operation for settings common .
            /// </remarks>
            /// <param name="settings"></param>
            /// <exception cref="Exception"></exception>
            public static void Configure(MailSettings settings)
            {
                // Configure can run only once; a second call throws whatever settings it gets.
                if (_configured) throw new Exception("Mail client has already been configured");

                if (settings.NotAssigned()) throw new ArgumentNullException(nameof(settings));

                if (settings.Server.NotAssigned()) throw new Exception("Mail server address is required");

                // Credentials are required unless the server is marked as an open relay.
                if (settings.OpenRelay == false)
                {
                    if (settings.UserName.NotAssigned() || settings.Password.NotAssigned()) throw new Exception("Mail server credentials are required");
                }

                // The settings passed in must clone to an ExchangeSettings, or this cast throws.
                // The clone is stored, not the caller's object.
                _commonSettings = (ExchangeSettings)settings.Clone();
                _configured = true;
            }
            #endregion

            #region send mail
            /// <summary>
            /// Sends mail
            /// </summary>
            /// <param name="message"></param>
            public void SendMail(MailInfo message)
            {
                // A message that fails validation throws before any service is created.
                ValidateEmailMessage(message);
                var service = GetExchangeClient();
                var email = MapToExchangeMessage(service, message);

                // SendAndSaveCopy also keeps the sent message in the sender's Sent Items folder,
                // while Send keeps no copy.
                if (_instanceSettings.SaveCopyOfSentMails)
                {
                    email.SendAndSaveCopy();
                }
                else
                {
                    email.Send();
                }
            }
            #endregion

            #region send calendar appointment
            public void SendAppointment(AppointmentInfo appointment)
            {
                // Uses the instance's shared service, so the appointment is saved in the calendar
                // of the authenticated account.
                var calendarMail = new Appointment(GetExchangeClient());
                calendarMail.Subject = appointment.Subject;

                //Set the properties on the calendar
                calendarMail.Body = new MessageBody();
                calendarMail.Body.BodyType = appointment.IsHtml ? BodyType.HTML : BodyType.Text;
                calendarMail.Body.Text = appointment.Body;
                calendarMail.Start = appointment.Start;
                calendarMail.End = appointment.End;
                calendarMail.Location = appointment.Location;
                // Null attendee lists are skipped, and each entry is added as an address string.
                if (appointment.RequiredAttendees.Assigned())
                {
                    appointment.RequiredAttendees.ForEach(r =>
                    {
                        calendarMail.RequiredAttendees.Add(r);
                    });
                }

                if (appointment.OptionalAttendees.Assigned())
                {
                    appointment.OptionalAttendees.ForEach(o =>
                    {
                        calendarMail.OptionalAttendees.Add(o);
                    });
                }
                // Save stores the appointment and sends invitations to all attendees. With
                // SaveCopy, a copy of the invitation is also kept in Sent Items.
                if (appointment.SaveCopy)
                {
                    calendarMail.Save(SendInvitationsMode.SendToAllAndSaveCopy);
                }
                else
                {
                    calendarMail.Save(SendInvitationsMode.SendOnlyToAll);
                }
            }
            #endregion

            #region send task
            public void SendTask(Notification.Mail.Common.TaskInfo taskInfo)
            {
                //this service must user super account. to create task in others mailbox
                var sharedService = GetExchangeClient();
                // The task gets a service of its own, so the shared one is not left impersonating.
                var service = new ExchangeService(sharedService.RequestedServerVersion) { Url = sharedService.Url, Credentials = sharedService.Credentials };
                //change folder to any user to who task to support impersonation.
                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, taskInfo.AssignTo[0]);
                // AssignTo must hold at least one address, because its first element is read for
                // impersonation above.
                var task = new Task(service);
                task.Subject = taskInfo.Subject;
                task.Body = new MessageBody();
                task.Body.BodyType = taskInfo.IsHtml ? BodyType.HTML : BodyType.Text;
                task.Body.Text = taskInfo.Body;
                task.IsReminderSet = taskInfo.IsReminderSet;
                task.ReminderDueBy = taskInfo.RemindeDueBy;
                task.StartDate = taskInfo.StartDate;
                task.DueDate = taskInfo.DueDate;
                task.ReminderMinutesBeforeStart = taskInfo.RemindeMinutesBeforeStart;
                // Priority is cast by its number, so its values must line up with those of
                // Importance.
                task.Importance = (Importance)taskInfo.Priority;
                // Saved without a folder, so the task goes to the default Tasks folder of the
                // impersonated first assignee.
                task.Save();

                // A saved item can't be saved again, so Copy stores a copy in each user's Tasks
                // folder. The first user ends up with a second copy.
                foreach (var user in taskInfo.AssignTo)
                {
                    // Points at the Tasks folder of the mailbox with that SMTP address. The copy
                    // goes through the impersonating service.
                    var folderId = new FolderId(WellKnownFolderName.Tasks, new Mailbox(user));
                    task.Copy(folderId);
                }
            }
            #endregion

            #region helpers
            /// <summary>
            /// Uses double-checked creation. The outer check skips the lock once the service
            /// exists, and the inner check makes sure two threads racing on the same instance
            /// create only one service.
            /// </summary>
            private ExchangeService GetExchangeClient()
            {
                if (_service.NotAssigned())
                {
                    lock (mutex)
                    {
                        if (_service.NotAssigned())
                        {
                            // Version is cast to ExchangeVersion by its number. Server must be an
                            // absolute URI, because new Uri throws on a relative one.
                            _service = new ExchangeService((ExchangeVersion)_instanceSettings.Version)
                            {
                                Url = new Uri(_instanceSettings.Server),
                                Credentials = new WebCredentials(_instanceSettings.UserName, _instanceSettings.Password)
                            };
                         }

                    }
                }

                return _service;
            }


            private void ValidateEmailMessage(MailInfo message)
            {
                // At least one of To, Cc or Bcc must be non-empty; Reply-To alone does not count
                // as a recipient.
                if (message.ToRecipients.IsNullOrEmpty() && message.CcRecipients.IsNullOrEmpty() && message.BccRecipients.IsNullOrEmpty()) throw new System.Exception("At least one recipient (to, cc or bcc) is required");
                // An empty body or subject is rejected only when the instance settings disallow
                // it.
                if (_instanceSettings.AllowMessagesWithoutText == false && message.Body.NotAssigned()) throw new System.Exception("Your mail settings do not allow mails with empy message");
                if (_instanceSettings.AllowMessagesWithoutSubject == false && message.Subject.NotAssigned()) throw new System.Exception("Your mail settings do not allow mails with empy subhect");
            }


            /// <summary>
            /// Builds an unsent EmailMessage bound to the given service. Null or empty recipient
            /// lists are skipped, and each address is wrapped as an EmailAddress.
            /// </summary>
            private EmailMessage MapToExchangeMessage(ExchangeService service, MailInfo message)
            {
                var email = new EmailMessage(service);
                email.Subject = message.Subject;
                email.Body = new MessageBody()
                {
                    BodyType = message.IsHtml ? BodyType.HTML : BodyType.Text,
                    Text = message.Body
                };

                email.From = new EmailAddress(message.From);
                email.IsDeliveryReceiptRequested = message.IsDeliveryReceiptRequested;
                if (!message.ToRecipients.IsNullOrEmpty())
                {

                    email.ToRecipients.AddRange(
                        message.ToRecipients.Select(
                            to => new EmailAddress(to)
                        ));
                }

                if (!message.CcRecipients.IsNullOrEmpty())
                {
                    email.CcRecipients.AddRange(
                        message.CcRecipients.Select(
                            cc => new EmailAddress(cc)
                        ));
                }

                if (!message.BccRecipients.IsNullOrEmpty())
                {
                    email.BccRecipients.AddRange(
                        message.BccRecipients.Select(
                            bcc => new EmailAddress(bcc)
                        ));
                }

                if (!message.ReplyToRecipients.IsNullOrEmpty())
                {
                    email.ReplyTo.AddRange(
                        message.ReplyToRecipients.Select(
                            rep => new EmailAddress(rep)
                        ));
                }

                if (!message.Attachments.IsNullOrEmpty())
                {
                    foreach (var attachmentInfo in message.Attachments)
                    {
                        var attachment = email.Attachments.AddFileAttachment(attachmentInfo.Name, attachmentInfo.Content);
                        // IsInline is left unset when the requested server version is
                        // Exchange2007_SP1.
                        if (service.RequestedServerVersion != ExchangeVersion.Exchange2007_SP1)
                        {
                            attachment.IsInline = attachmentInfo.IsInline;
                        }

                        // ContentId is set on every attachment, whether it is inline or not.
                        attachment.ContentId = attachmentInfo.InlineContentId;
                    }
                }
                return email;
            }
            #endregion
        }
    }
}
