/*
 * Describes one mail attachment as a display name plus raw bytes, optionally marked inline with a
 * content id. Constructors either take the bytes directly or read them from a file path through
 * SetAttachmentContent, which LoadContent also uses for deferred reading.
 */
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Notification.Resource;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace ZENMETRA.Notification.Mail.Common
{
    [Serializable()]
    [DataContract(Name = "attachment", Namespace = Namespaces.Mail)]
    public sealed class AttachmentInfo
    {
        private string _fileName;

        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "content")]
        public byte[] Content { get; set; }
        [DataMember(Name = "isInline")]
        public bool IsInline { get; set; }
        [DataMember(Name = "inlineContentId")]
        public string InlineContentId { get; set; }

        /// <summary>
        /// Not a data member, so the path is not carried when the object is serialized; only the
        /// name, bytes and inline fields travel.
        /// </summary>
        [IgnoreDataMember]
        public string FileName 
        { 
            get { return this._fileName; } 
            set { this._fileName = value; } 
        }

        public AttachmentInfo()
        {
        }

        public AttachmentInfo(string fileName)
        {
            this.FileName = fileName;

            //Attachment name
            this.SetAttachmentContent(fileName);
        }

        /// <summary>
        /// With loadContent false nothing is read, so Name and Content stay unset until LoadContent
        /// is called.
        /// </summary>
        public AttachmentInfo(string fileName, bool loadContent)
        {
            this.FileName = fileName;

            //Attachment content
            if (loadContent)
                SetAttachmentContent(fileName);
        }

        public AttachmentInfo(string name, string fileName)
        {
            Name = name;
            this.FileName = fileName;
            //Attachment content
            this.SetAttachmentContent(fileName);
        }


        /// <summary>
        /// Hazır olan veriyi attach ederek email gönder
        /// </summary>
        /// <param name="name"></param>
        /// <param name="content"></param>
        public AttachmentInfo(string name, byte[] content)
        {
            Name = name;
            this.Content = content;
        }
   
        /// <summary>
        /// Takes the name from the path only when Name is not assigned, so a name given to the
        /// constructor wins; for example, a path ending in report.pdf gives report.pdf. File read
        /// errors propagate to the caller.
        /// </summary>
        private void SetAttachmentContent(string fileName)
        {
            //Attachment name
            if(this.Name.NotAssigned())
                this.Name = Path.GetFileName(fileName);

            //Attachment content
            this.Content = File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// Reads the file for an instance built without its content, and throws when FileName is
        /// not assigned.
        /// </summary>
        public void LoadContent()
        {
            if (this.FileName.NotAssigned())
                throw new Exception(NotificationResources.FilenameNotAssigned.Translate());

            this.SetAttachmentContent(this.FileName);
        }
    }
}
