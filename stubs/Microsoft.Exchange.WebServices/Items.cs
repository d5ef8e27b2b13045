// Replacement of the EWS Managed API's items (Microsoft.Exchange.WebServices.Data): only the members
// that ZENMETRA.Notification calls; each item writes its fields into its CreateItem request. As in
// EWS, an item is created once: creating it again throws, and Copy stores a copy in another folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BodyType { HTML, Text }

    public enum Importance { Low, Normal, High }

    /// <summary>
    /// SendToNone is not defined here, while the EWS enum defines it as well.
    /// </summary>
    public enum SendInvitationsMode { SendOnlyToAll, SendToAllAndSaveCopy }

    /// <summary>
    /// Only Tasks is defined here, while the EWS enum names every well-known folder, such as Inbox
    /// and SentItems.
    /// </summary>
    public enum WellKnownFolderName { Tasks }

    public class MessageBody
    {
        public BodyType BodyType { get; set; }
        public string Text { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress(string address)
        {
            Address = address;
        }

        internal string Address { get; }

        internal XElement ToXml()
        {
            return new XElement(ExchangeService.Types + "Mailbox", new XElement(ExchangeService.Types + "EmailAddress", Address));
        }
    }

    public class Mailbox : EmailAddress
    {
        public Mailbox(string address) : base(address)
        {
        }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        /// <summary>
        /// This method returns nothing here, while the EWS method returns the EmailAddress it adds.
        /// </summary>
        public void Add(string address)
        {
            Add(new EmailAddress(address));
        }

        internal XElement ToXml(string name, string entry = null)
        {
            return Count == 0 ? null : new XElement(ExchangeService.Types + name,
                this.Select(a => entry == null ? a.ToXml() : new XElement(ExchangeService.Types + entry, a.ToXml())));
        }
    }

    public class FolderId
    {
        private readonly WellKnownFolderName _folderName;
        private readonly Mailbox _mailbox;

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            _folderName = folderName;
            _mailbox = mailbox;
        }

        internal XElement ToXml()
        {
            return new XElement(ExchangeService.Types + "DistinguishedFolderId",
                new XAttribute("Id", _folderName.ToString().ToLowerInvariant()), _mailbox.ToXml());
        }
    }

    public class FileAttachment
    {
        public string Name { get; set; }
        public byte[] Content { get; set; }
        public bool IsInline { get; set; }
        public string ContentId { get; set; }
    }

    public class AttachmentCollection : List<FileAttachment>
    {
        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            var attachment = new FileAttachment { Name = name, Content = content };
            Add(attachment);
            return attachment;
        }
    }

    public abstract class Item
    {
        private readonly ExchangeService _service;
        private readonly string _elementName;
        private string _id;

        protected Item(ExchangeService service, string elementName)
        {
            _service = service;
            _elementName = elementName;
        }

        public string Subject { get; set; }
        public MessageBody Body { get; set; }

        protected abstract IEnumerable<object> Fields();

        protected static XElement Field(string name, object value)
        {
            return new XElement(ExchangeService.Types + name, value);
        }

        protected void Create(string messageDisposition, SendInvitationsMode? invitations)
        {
            // A second create throws InvalidOperationException here, where EWS throws its
            // ServiceLocalException.
            if (_id != null) throw new InvalidOperationException("The item has already been created and has an ID; it can't be created again.");
            var item = new XElement(ExchangeService.Types + _elementName, Field("Subject", Subject),
                Body == null ? null : new XElement(ExchangeService.Types + "Body", new XAttribute("BodyType", Body.BodyType), Body.Text ?? ""),
                Fields());
            _id = _service.CreateItem(item, messageDisposition, invitations);
        }

        /// <summary>
        /// This method returns nothing here, unlike EWS, whose Copy returns the new Item.
        /// </summary>
        public void Copy(FolderId destinationFolderId)
        {
            _service.CopyItem(_id, destinationFolderId);
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service, "Message")
        {
        }

        public EmailAddress From { get; set; }
        public bool IsDeliveryReceiptRequested { get; set; }
        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection CcRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection BccRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection ReplyTo { get; } = new EmailAddressCollection();
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        /// <summary>
        /// This posts one CreateItem that carries the attachments inline, while EWS, for a new
        /// message with attachments, saves a draft, adds the attachments and sends it in separate
        /// requests.
        /// </summary>
        public void Send()
        {
            Create("SendOnly", null);
        }

        public void SendAndSaveCopy()
        {
            Create("SendAndSaveCopy", null);
        }

        protected override IEnumerable<object> Fields()
        {
            yield return Attachments.Count == 0 ? null : Field("Attachments", Attachments.Select(a => Field("FileAttachment", new object[]
            {
                Field("Name", a.Name), Field("ContentId", a.ContentId), Field("IsInline", a.IsInline), Field("Content", Convert.ToBase64String(a.Content))
            })));
            yield return ToRecipients.ToXml("ToRecipients");
            yield return CcRecipients.ToXml("CcRecipients");
            yield return BccRecipients.ToXml("BccRecipients");
            yield return Field("IsDeliveryReceiptRequested", IsDeliveryReceiptRequested);
            yield return ReplyTo.ToXml("ReplyTo");
            yield return From == null ? null : Field("From", From.ToXml());
        }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service, "CalendarItem")
        {
        }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public EmailAddressCollection RequiredAttendees { get; } = new EmailAddressCollection();
        public EmailAddressCollection OptionalAttendees { get; } = new EmailAddressCollection();

        public void Save(SendInvitationsMode sendInvitationsMode)
        {
            Create(null, sendInvitationsMode);
        }

        protected override IEnumerable<object> Fields()
        {
            yield return Field("Start", Start);
            yield return Field("End", End);
            yield return Field("Location", Location);
            yield return RequiredAttendees.ToXml("RequiredAttendees", "Attendee");
            yield return OptionalAttendees.ToXml("OptionalAttendees", "Attendee");
        }
    }

    public class Task : Item
    {
        public Task(ExchangeService service) : base(service, "Task")
        {
        }

        /// <summary>
        /// Importance and the reminder properties sit on Task here, while in EWS they belong to
        /// Item, so every item type has them.
        /// </summary>
        public bool IsReminderSet { get; set; }
        public DateTime ReminderDueBy { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public Importance Importance { get; set; }

        public void Save()
        {
            Create(null, null);
        }

        protected override IEnumerable<object> Fields()
        {
            yield return Field("Importance", Importance);
            yield return Field("ReminderDueBy", ReminderDueBy);
            yield return Field("ReminderIsSet", IsReminderSet);
            yield return Field("ReminderMinutesBeforeStart", ReminderMinutesBeforeStart);
            yield return Field("DueDate", DueDate);
            yield return Field("StartDate", StartDate);
        }
    }
}
