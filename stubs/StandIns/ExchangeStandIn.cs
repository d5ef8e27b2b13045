// Stand-in for an Exchange server: HTTP on 127.0.0.1 at /EWS/Exchange.asmx with Basic credentials
// checked against its account; each CreateItem request is written as a file to its folder, under
// the mailbox it targets (the folder's mailbox, else the impersonated user, else the account).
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

            string error = null;
            try
            {
                var createItem = XDocument.Parse(request.Body).Descendants(Messages + "CreateItem").Single();
                var mailbox = (string)createItem.Element(Messages + "SavedItemFolderId")?.Descendants(Types + "EmailAddress").FirstOrDefault()
                              ?? (string)createItem.Document.Descendants(Types + "SmtpAddress").FirstOrDefault()
                              ?? _settings.User;
                var folder = Directory.CreateDirectory(Path.Combine(_settings.Folder, Path.GetFileName(mailbox))).FullName;
                File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + ".xml"), request.Body);
            }
            catch (Exception e) when (e is System.Xml.XmlException or InvalidOperationException)
            {
                error = "The request is invalid: " + e.Message;
            }

            var message = new XElement(Messages + "CreateItemResponseMessage", new XAttribute("ResponseClass", error == null ? "Success" : "Error"),
                error == null ? null : new XElement(Messages + "MessageText", error),
                new XElement(Messages + "ResponseCode", error == null ? "NoError" : "ErrorInvalidRequest"));
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Messages + "CreateItemResponse", new XElement(Messages + "ResponseMessages", message))));
            return new HttpResponse(200, "text/xml; charset=utf-8", envelope.ToString());
        }
    }
}
