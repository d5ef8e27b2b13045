using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZENMETRA.Common.Types.Mail;
using ZENMETRA.Notification.Mail.Clients;
using ZENMETRA.Notification.Mail.Common;
using static ZENMETRA.Notification.Tests.Servers;

namespace ZENMETRA.Notification.Tests
{
    public class ExchangeClientTests
    {
        private static NMail.ExchangeClient Client(string password = null, bool saveCopy = false)
        {
            return NMail.ExchangeClient.CreateNew(new ExchangeSettings
            {
                Server = Started.Exchange.Url, UserName = Started.Settings.User, Password = password ?? Started.Settings.Password,
                Version = ExchangeServerVersion.Exchange2013, SaveCopyOfSentMails = saveCopy, AllowMessagesWithoutSubject = false
            });
        }

        private static MailInfo Mail()
        {
            // The body points at cid:logo, which matches the InlineContentId of the attachment
            // added below.
            var mail = new MailInfo { From = Started.Settings.User, Subject = "exchange " + Guid.NewGuid(), IsHtml = true, Body = "<img src=\"cid:logo\">" };
            mail.ToRecipients.Add("to@example.com");
            mail.BccRecipients.Add("bcc@example.com");
            // The two bytes 1 and 2 encode as "AQI=" in base64, the content asserted further down.
            mail.Attachments.Add(new AttachmentInfo("logo.png", new byte[] { 1, 2 }) { IsInline = true, InlineContentId = "logo" });
            return mail;
        }

        [Theory]
        [InlineData(true, "SendAndSaveCopy")]
        [InlineData(false, "SendOnly")]
        public void SendMailPostsTheMessageWithItsDisposition(bool saveCopy, string disposition)
        {
            var mail = Mail();

            Client(saveCopy: saveCopy).SendMail(mail);

            // Assert.Single proves that exactly one request with this subject was stored under the
            // sender's mailbox.
            var request = Assert.Single(ExchangeRequests(Started.Settings.User, mail.Subject));
            // CreateItem is matched by local name only, so its namespace is left unasserted.
            Assert.Equal(disposition, request.Descendants().Single(e => e.Name.LocalName == "CreateItem").Attribute("MessageDisposition").Value);
            Assert.Equal("Exchange2013", request.Descendants(Types + "RequestServerVersion").Single().Attribute("Version").Value);
            var message = request.Descendants(Types + "Message").Single();
            Assert.Equal("HTML", message.Element(Types + "Body").Attribute("BodyType").Value);
            Assert.Equal(mail.Body, message.Element(Types + "Body").Value);
            Assert.Equal("to@example.com", message.Element(Types + "ToRecipients").Value);
            Assert.Equal("bcc@example.com", message.Element(Types + "BccRecipients").Value);
            var attachment = message.Descendants(Types + "FileAttachment").Single();
            // Comparing tuples checks name, content id, inline flag and base64 content in one
            // assert that reports all four on failure.
            Assert.Equal(("logo.png", "logo", "true", "AQI="), ((string)attachment.Element(Types + "Name"), (string)attachment.Element(Types + "ContentId"),
                (string)attachment.Element(Types + "IsInline"), (string)attachment.Element(Types + "Content")));
        }

        [Fact]
        public void SendMailRefusesAMessageWithoutRecipientOrWithoutAllowedSubject()
        {
            var noRecipient = Mail();
            noRecipient.ToRecipients.Clear();
            noRecipient.BccRecipients.Clear();
            noRecipient.ReplyToRecipients.Add("reply@example.com");
            // A Reply-To address alone does not count as a recipient.
            Assert.Equal("At least one recipient (to, cc or bcc) is required", Assert.Throws<Exception>(() => Client().SendMail(noRecipient)).Message);
            Assert.Empty(ExchangeRequests(Started.Settings.User, noRecipient.Subject));

            var noSubject = Mail();
            noSubject.Subject = "";
            Assert.Equal("Your mail settings do not allow mails with empy subhect", Assert.Throws<Exception>(() => Client().SendMail(noSubject)).Message);
        }

        [Theory]
        [InlineData(true, "SendToAllAndSaveCopy")]
        [InlineData(false, "SendOnlyToAll")]
        public void SendAppointmentInvitesTheAttendees(bool saveCopy, string mode)
        {
            // Start and End have an unspecified DateTime kind, and Start is expected back below
            // exactly as given, with no offset.
            var appointment = new AppointmentInfo { Subject = "meeting " + Guid.NewGuid(), Body = "agenda", Location = "room 1", SaveCopy = saveCopy, Start = new DateTime(2027, 1, 4, 9, 0, 0), End = new DateTime(2027, 1, 4, 10, 0, 0) };
            appointment.RequiredAttendees.Add("required@example.com");
            appointment.OptionalAttendees.Add("optional@example.com");

            Client().SendAppointment(appointment);

            var request = Assert.Single(ExchangeRequests(Started.Settings.User, appointment.Subject));
            // The SaveCopy flag picks between SendToAllAndSaveCopy and SendOnlyToAll.
            Assert.Equal(mode, request.Descendants().Single(e => e.Name.LocalName == "CreateItem").Attribute("SendMeetingInvitations").Value);
            var item = request.Descendants(Types + "CalendarItem").Single();
            Assert.Equal(("required@example.com", "optional@example.com", "room 1", "2027-01-04T09:00:00"),
                (item.Element(Types + "RequiredAttendees").Value, item.Element(Types + "OptionalAttendees").Value, item.Element(Types + "Location").Value, item.Element(Types + "Start").Value));
        }

        [Fact]
        public void SendTaskCopiesItToEachAssigneesTasksFolderAsTheFirstAssigneeAndLaterMailIsNotImpersonated()
        {
            // Two assignees make the copy to a second mailbox observable.
            var task = new TaskInfo { Subject = "task " + Guid.NewGuid(), Body = "do it", Priority = TaskPriority.High, DueDate = new DateTime(2027, 1, 8) };
            task.AssignTo.AddRange(new[] { "first@example.com", "second@example.com" });
            var client = Client();

            client.SendTask(task);

            // Under the first assignee's mailbox two requests carry this subject, and under the
            // second assignee's mailbox exactly one does.
            var first = ExchangeRequests("first@example.com", task.Subject);
            var second = Assert.Single(ExchangeRequests("second@example.com", task.Subject));
            Assert.Equal(2, first.Length);
            // Every one of the three requests names the first assignee as its only SmtpAddress and
            // carries the High priority as Importance.
            Assert.All(first.Append(second), request =>
            {
                Assert.Equal("first@example.com", request.Descendants(Types + "SmtpAddress").Single().Value);
                Assert.Equal("High", request.Descendants(Types + "Importance").Single().Value);
            });
            // The second assignee's copy goes to the distinguished tasks folder.
            Assert.Equal("tasks", second.Descendants(Types + "DistinguishedFolderId").Single().Attribute("Id").Value);

            var mail = Mail();
            client.SendMail(mail);
            // A mail sent afterwards by the same client carries no SmtpAddress, so the assignee's
            // identity is not left on the client.
            Assert.Empty(Assert.Single(ExchangeRequests(Started.Settings.User, mail.Subject)).Descendants(Types + "SmtpAddress"));
        }

        [Fact]
        public void WrongPasswordMakesTheSendThrow()
        {
            var mail = Mail();

            // The wrong password surfaces as an exception whose message contains the HTTP 401
            // status.
            Assert.Contains("401", Assert.Throws<Exception>(() => Client("wrong").SendMail(mail)).Message);
            Assert.Empty(ExchangeRequests(Started.Settings.User, mail.Subject));
        }
    }
}
