/*
 * Holds an outgoing message: subject, body, sender, recipient lists, attachments and flags.
 * CreateAttachmentsForContentImages turns base64 data-URI images embedded in an HTML body into
 * inline attachments, rewriting each img source to a cid: reference so the body and the attachment
 * list change together.
 */
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Notification.Resource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace ZENMETRA.Notification.Mail.Common
{
    /// <summary>
    /// Send a mail with params
    /// </summary>
    [Serializable()]
    [DataContract(Name = "emailData", Namespace = Namespaces.Mail)]
    public class MailInfo
    {
        [DataMember(Name = "subject")]
        public string Subject { get; set; }
        [DataMember(Name = "text")]
        public string Body { get; set; }
        [DataMember(Name = "from")]
        public string From { get; set; }
        [DataMember(Name = "toRecipients")]
        public List<string> ToRecipients { get; set; }
        [DataMember(Name = "ccRecipients")]
        public List<string> CcRecipients { get; set; }
        [DataMember(Name = "bccRecipients")]
        public List<string> BccRecipients { get; set; }
        [DataMember(Name = "replyToRecipients")]
        public List<string> ReplyToRecipients { get; set; }
        [DataMember(Name = "isHtml")]
        public bool IsHtml { get; set; }
        [DataMember(Name = "attachments")]
        public List<AttachmentInfo> Attachments { get; set; }
        [DataMember(Name = "isDeliveryReceiptRequested")]
        public bool IsDeliveryReceiptRequested { get; set; }        

        /// <summary>
        /// All lists start empty so recipients and attachments can be added directly.
        /// </summary>
        public MailInfo()
        {
            this.ToRecipients = new List<string>();
            this.CcRecipients = new List<string>();
            this.BccRecipients = new List<string>();
            this.ReplyToRecipients = new List<string>();
            this.Attachments = new List<AttachmentInfo>();
        }

        /// <summary>
        /// Captures the src value of each img tag, quoted or not; the value must be followed by a
        /// space or a quote to match.
        /// </summary>
        private static readonly Regex imgSrcRegEx = new Regex("<img[^>]*?src\\s*=\\s*[\"']?([^'\" >]+?)[ '\"][^>]*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        /// <summary>
        /// Body must not be null, because matching runs outside the try block.
        /// </summary>
        public void CreateAttachmentsForContentImages()
        {
            int contentIdCounter = 1;
            // Matches are taken from the body as it is at this point; later rewrites of Body do
            // not change this collection.
            var matches = imgSrcRegEx.Matches(this.Body);
            foreach (Match match in matches)
            {
                try
                {
                    var imgSrc = match.Groups[1].Value;
                    // A repeated image was already rewritten with its first match's content id.
                    if (!this.Body.Contains(imgSrc)) continue;
                    // For data:image/png;base64,AAAA the part after the comma is decoded, and the
                    // extension is png, taken from between the slash and the semicolon; a source
                    // with no comma, such as a plain web address, throws and is logged instead.
                    var imgBytes = Convert.FromBase64String(imgSrc.Split(',')[1]);
                    var ext = imgSrc.Split(',')[0].Split(':')[1].Split('/')[1].Split(';')[0];
                    // Gives CONTENT_ID1.png for the first image; the counter rises only on
                    // success, so the ids stay consecutive.
                    var contentId = "CONTENT_ID" + contentIdCounter + "." + ext;
                    var imgInfo = new AttachmentInfo(contentId, imgBytes);
                    imgInfo.InlineContentId = contentId;
                    imgInfo.IsInline = true;
                    this.Attachments.Add(imgInfo);
                    // Replace swaps every occurrence, so a repeated identical image is rewritten
                    // at its first match and shares its attachment.
                    this.Body = this.Body.Replace(imgSrc, "cid:" + contentId);
                    contentIdCounter++;
                }
                catch (Exception ex)
                {
                    NTrace.Instance().Error(NotificationResources.ErrorWhileParsingMsgBody.Translate(), ex, false);
                }

            }
        }

    }
}
