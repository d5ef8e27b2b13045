using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using MimeKit;
using StandIns;
using Xunit;

namespace ZENMETRA.Notification.Tests
{
    /// <summary>
    /// The stand-ins, started once for the test process on free ports; MSAL reaches the sign-in
    /// stand-in through the process's proxy, as a calling program would set it.
    /// </summary>
    internal static class Servers
    {
        private static readonly Lazy<StandInServers> Instance = new Lazy<StandInServers>(() =>
        {
            var servers = new StandInServers(new StandInSettings
            {
                Folder = Path.Combine(Path.GetTempPath(), "zenmetra-standins-" + Guid.NewGuid()),
                SmtpPort = 0, SignInPort = 0, ExchangePort = 0, CrlPort = 0
            });
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{servers.SignIn.Port}", true);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => servers.Dispose();
            return servers;
        });

        public static StandInServers Started => Instance.Value;

        public static (Delivery Delivery, MimeMessage Message) ReceivedMail(string subject)
        {
            return Started.Smtp.Received.Select(d => (d, MimeMessage.Load(d.File))).Single(m => m.Item2.Subject == subject);
        }

        /// <summary>
        /// The CreateItem and CopyItem requests that the Exchange stand-in stored under a mailbox for
        /// an item with the subject.
        /// </summary>
        public static XElement[] ExchangeRequests(string mailbox, string subject)
        {
            var folder = Path.Combine(Started.Settings.Folder, mailbox);
            return !Directory.Exists(folder) ? new XElement[0] : Directory.GetFiles(folder).Select(XElement.Load)
                .Where(r => r.Descendants(Types + "Subject").Any(s => s.Value == subject)).ToArray();
        }

        public static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }
}
