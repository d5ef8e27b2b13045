/*
 * Unit checks of the mail data types, with no servers involved. They cover turning data-URI images
 * in an HTML body into inline attachments and loading attachment content from a file. They also
 * cover the process-wide token cache, resource translation with and without its error code, the
 * data-contract round trip of MailInfo and the type-keeping Clone of the settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using Xunit;
using ZENMETRA.Notification.Mail.CacheHelper;
using ZENMETRA.Notification.Mail.Common;
using ZENMETRA.Notification.Resource;

namespace ZENMETRA.Notification.Tests
{
    public class MailTypesTests
    {
        private const string Png1 = "iVBORw0KGgo=";
        private const string Png2 = "R0lGODlhAQABAAAAACw=";

        [Fact]
        public void ContentImagesBecomeInlineAttachmentsAndABadSourceIsTracedAndSkipped()
        {
            // Trace.Listeners is global, so the listener is removed in the finally block even if
            // the conversion throws.
            var listener = new StringWriter();
            var traceListener = new TextWriterTraceListener(listener);
            Trace.Listeners.Add(traceListener);
            var mail = new MailInfo
            {
                IsHtml = true,
                Body = $"<p><img src=\"data:image/png;base64,{Png1}\" /><img src='http://example.invalid/a.png'><img alt=x src=\"data:image/gif;base64,{Png2}\"></p>"
            };

            try
            {
                mail.CreateAttachmentsForContentImages();
            }
            finally
            {
                Trace.Listeners.Remove(traceListener);
            }

            // Content ids are numbered from 1 in the order of the data images, with the extension
            // taken from the image type. The http image is skipped without using a number, so the
            // third img gets CONTENT_ID2.
            Assert.Equal(new[] { "CONTENT_ID1.png", "CONTENT_ID2.gif" }, mail.Attachments.ConvertAll(a => a.InlineContentId));
            Assert.Equal(Convert.FromBase64String(Png2), mail.Attachments[1].Content);
            Assert.All(mail.Attachments, a => Assert.True(a.IsInline));
            // Only the data sources are replaced with cid references, whether quoted with double
            // quotes or preceded by another attribute. The rest of the markup, including the http
            // image, is left as it was.
            Assert.Equal("<p><img src=\"cid:CONTENT_ID1.png\" /><img src='http://example.invalid/a.png'><img alt=x src=\"cid:CONTENT_ID2.gif\"></p>", mail.Body);
            // The image that cannot be converted shows up in the trace output as the parsing-error
            // resource.
            Assert.Contains(NotificationResources.ErrorWhileParsingMsgBody.Translate(), listener.ToString());
        }

        [Fact]
        public void AttachmentReadsItsFileAndLoadContentNeedsAFileName()
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });

                // The path-only constructor reads the bytes at once and takes the name from the
                // file's name.
                var fromFile = new AttachmentInfo(file);
                Assert.Equal(Path.GetFileName(file), fromFile.Name);
                Assert.Equal(new byte[] { 1, 2, 3 }, fromFile.Content);

                var named = new AttachmentInfo("report.pdf", file);
                // The file is rewritten before LoadContent, so the single byte 4 expected below
                // proves that the content is read at that call, not when the attachment is
                // constructed.
                File.WriteAllBytes(file, new byte[] { 4 });
                named.LoadContent();
                Assert.Equal("report.pdf", named.Name);
                Assert.Equal(new byte[] { 4 }, named.Content);

                // Passing false leaves Content null.
                Assert.Null(new AttachmentInfo(file, false).Content);
            }
            finally
            {
                File.Delete(file);
            }

            // An attachment built from bytes has no file name, so LoadContent throws the
            // FilenameNotAssigned text.
            var error = Assert.Throws<Exception>(() => new AttachmentInfo("a.txt", new byte[] { 1 }).LoadContent());
            Assert.Equal(NotificationResources.FilenameNotAssigned.Translate(), error.Message);
        }

        [Fact]
        public void TokenCacheKeepsOneTokenPerKey()
        {
            var cache = MSALCacheHelper.Instance();
            // Instance returns the same cache object on every call.
            Assert.Same(cache, MSALCacheHelper.Instance());

            cache.InsertOrUpdate("cache-test-user", "first");
            cache.InsertOrUpdate("cache-test-user", "second");
            // Empty and null values do not overwrite the stored token, which stays "second".
            cache.InsertOrUpdate("cache-test-user", "");
            cache.InsertOrUpdate("cache-test-user", null);
            Assert.Equal("second", cache.Get("cache-test-user"));

            cache.Remove("cache-test-user");
            // Removing a key that is already gone does not throw.
            cache.Remove("cache-test-user");
            Assert.Null(cache.Get("cache-test-user"));
        }

        [Fact]
        public void TranslatorGivesTheTextWithOrWithoutTheErrorCode()
        {
            Assert.Equal("The attachment has no file name assigned.", NotificationResources.FilenameNotAssigned.Translate(false));
            // Translate with no argument prefixes the error code, as in "NTF-2: ", and false gives
            // the text alone.
            Assert.Equal("NTF-2: The attachment has no file name assigned.", NotificationResources.FilenameNotAssigned.Translate());
        }

        [Fact]
        public void MailInfoWithAttachmentsRoundTripsAsADataContractAndSettingsCloneTheirType()
        {
            var settings = new Oauth2SmtpClientSettings { Server = "smtp.example.com", ClientId = "client" };
            ((MailSettings)settings).TenantId = "tenant";
            // Clone must return the derived type and copy the values. Changing Server afterwards
            // leaves the clone's value unchanged, and the TenantId set through the base type comes
            // back through the clone.
            var clone = Assert.IsType<Oauth2SmtpClientSettings>(settings.Clone());
            settings.Server = "changed";
            Assert.Equal(("smtp.example.com", "client", "tenant"), (clone.Server, ((MailSettings)clone).ClientId, clone.TenantId));

            var mail = new MailInfo { Subject = "s", Body = "b", From = "a@example.com", IsHtml = true };
            mail.ToRecipients.Add("to@example.com");
            // FileName is set here but expected as null after the round trip, so it is not part of
            // the data contract, while Content is.
            mail.Attachments.Add(new AttachmentInfo("a.txt", new byte[] { 7 }) { FileName = "/tmp/a.txt", IsInline = true, InlineContentId = "id1" });
            var serializer = new DataContractSerializer(typeof(MailInfo));
            var stream = new MemoryStream();

            serializer.WriteObject(stream, mail);
            stream.Position = 0;
            var copy = (MailInfo)serializer.ReadObject(stream);

            Assert.Equal(("s", "b", "a@example.com", true), (copy.Subject, copy.Body, copy.From, copy.IsHtml));
            Assert.Equal(mail.ToRecipients, copy.ToRecipients);
            var attachment = Assert.Single(copy.Attachments);
            Assert.Equal(("a.txt", "id1", true, (string)null), (attachment.Name, attachment.InlineContentId, attachment.IsInline, attachment.FileName));
            Assert.Equal(new byte[] { 7 }, attachment.Content);
        }
    }
}
