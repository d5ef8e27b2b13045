// Replacement of the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no package
// registry serves: only the members that ZENMETRA.Notification calls. Each Send, SendAndSaveCopy and
// Save posts one EWS-style CreateItem SOAP request, and each Copy one CopyItem request, to
// ExchangeService.Url with Basic credentials.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }

    public enum ConnectingIdType { SmtpAddress }

    public class WebCredentials
    {
        public WebCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        internal string UserName { get; }
        internal string Password { get; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            IdType = idType;
            Id = id;
        }

        internal ConnectingIdType IdType { get; }
        internal string Id { get; }
    }

    public class ExchangeService
    {
        internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        internal static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        internal static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly HttpClient Http = new HttpClient();

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; }
        public Uri Url { get; set; }
        public WebCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>
        /// Posts one CreateItem request for the item and returns the new item's ID.
        /// </summary>
        internal string CreateItem(XElement item, string messageDisposition, SendInvitationsMode? invitations)
        {
            var createItem = new XElement(Messages + "CreateItem",
                new XAttribute("MessageDisposition", messageDisposition ?? "SaveOnly"),
                new XElement(Messages + "Items", item));
            if (invitations != null) createItem.SetAttributeValue("SendMeetingInvitations", invitations);
            return Post(createItem);
        }

        /// <summary>
        /// Posts one CopyItem request that copies the item to the folder and returns the copy's ID.
        /// </summary>
        internal string CopyItem(string itemId, FolderId toFolderId)
        {
            return Post(new XElement(Messages + "CopyItem", new XElement(Messages + "ToFolderId", toFolderId.ToXml()),
                new XElement(Messages + "ItemIds", new XElement(Types + "ItemId", new XAttribute("Id", itemId ?? "")))));
        }

        /// <summary>
        /// Posts the operation and throws on an HTTP error or an Error response, with the server's
        /// text; returns the ID of the item in the response.
        /// </summary>
        private string Post(XElement operation)
        {
            var header = new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", RequestedServerVersion)));
            if (ImpersonatedUserId != null)
                header.Add(new XElement(Types + "ExchangeImpersonation",
                    new XElement(Types + "ConnectingSID", new XElement(Types + ImpersonatedUserId.IdType.ToString(), ImpersonatedUserId.Id))));

            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "t", Types), new XAttribute(XNamespace.Xmlns + "m", Messages),
                header, new XElement(Soap + "Body", operation));

            using var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Credentials.UserName + ":" + Credentials.Password)));
            using var response = Http.Send(request);
            var text = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"The request failed. ({(int)response.StatusCode}) {response.ReasonPhrase} {text}");

            var message = XDocument.Parse(text).Descendants(Messages + operation.Name.LocalName + "ResponseMessage").Single();
            if ((string)message.Attribute("ResponseClass") == "Error")
                throw new Exception((string)message.Element(Messages + "MessageText"));
            return (string)message.Descendants(Types + "ItemId").Single().Attribute("Id");
        }
    }
}
