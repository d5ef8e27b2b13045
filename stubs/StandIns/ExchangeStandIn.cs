// Stand-in for an Exchange server: HTTP on 127.0.0.1 at /EWS/Exchange.asmx with Basic credentials
// checked against its account; each CreateItem request is written as a file named by the new item's
// ID to its folder, under the impersonated user's mailbox, else the account's; a CopyItem request is
// written the same way under its target folder's mailbox, with the copied item's Items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace StandIns
{
    public sealed class ExchangeStandIn
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private readonly StandInSettings _settings;

        public ExchangeStandIn(StandInSettings settings)
        {
            _settings = settings;
            Port = Net.Listen(settings.ExchangePort, stream => Net.ServeHttp(stream, Answer));
        }

        public int Port { get; }
        public string Url => $"http://127.0.0.1:{Port}/EWS/Exchange.asmx";

        private HttpResponse Answer(HttpRequest request)
        {
            if (request.Path != "/EWS/Exchange.asmx")
                return new HttpResponse(404, "text/plain", "Not found");
            var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_settings.User + ":" + _settings.Password));
            if (request.Headers.GetValueOrDefault("Authorization") != basic)
                return new HttpResponse(401, "text/plain", "Unauthorized");

            string error = null, id = Guid.NewGuid().ToString(), operation = "CreateItem";
            try
            {
                var call = XDocument.Parse(request.Body).Descendants().Single(e => e.Name == Messages + "CreateItem" || e.Name == Messages + "CopyItem");
                operation = call.Name.LocalName;
                var mailbox = (string)call.Element(Messages + "ToFolderId")?.Descendants(Types + "EmailAddress").FirstOrDefault()
                              ?? (string)call.Document.Descendants(Types + "SmtpAddress").FirstOrDefault()
                              ?? _settings.User;
                if (operation == "CopyItem")
                    call.Add(XDocument.Load(Directory.GetFiles(_settings.Folder, Path.GetFileName((string)call.Descendants(Types + "ItemId").Single().Attribute("Id")) + ".xml",
                        SearchOption.AllDirectories).Single()).Descendants(Messages + "Items").Single());
                var folder = Directory.CreateDirectory(Path.Combine(_settings.Folder, Path.GetFileName(mailbox))).FullName;
                // Nothing is sent or delivered: the request is only written to a file, and each
                // answer carries a freshly made ID, while Exchange stores items in mailboxes and
                // delivers messages.
                File.WriteAllText(Path.Combine(folder, id + ".xml"), call.Document.ToString());
            }
            catch (Exception e) when (e is System.Xml.XmlException or InvalidOperationException)
            {
                error = "The request is invalid: " + e.Message;
            }

            // The only error this gives is ErrorInvalidRequest, for unreadable XML or a copied
            // item that has no single file, while Exchange reports many specific response codes.
            var message = new XElement(Messages + operation + "ResponseMessage", new XAttribute("ResponseClass", error == null ? "Success" : "Error"),
                error == null ? null : new XElement(Messages + "MessageText", error),
                new XElement(Messages + "ResponseCode", error == null ? "NoError" : "ErrorInvalidRequest"),
                error == null ? new XElement(Messages + "Items", new XElement(Types + "Item", new XElement(Types + "ItemId", new XAttribute("Id", id)))) : null);
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Messages + operation + "Response", new XElement(Messages + "ResponseMessages", message))));
            return new HttpResponse(200, "text/xml; charset=utf-8", envelope.ToString());
        }
    }
}
