// Settings of the stand-ins: ports (0 picks a free one), the account and the folder that received
// items are written to.
using System;
using System.IO;

namespace StandIns
{
    public sealed class StandInSettings
    {
        public string Folder { get; set; }
        public int SmtpPort { get; set; } = 2525;
        public int SignInPort { get; set; } = 3128;
        public int ExchangePort { get; set; } = 8080;
        public int CrlPort { get; set; } = 8079;
        public string User { get; set; } = "sender@example.com";
        public string Password { get; set; } = "stand-in-password";
    }

    /// <summary>
    /// All the stand-ins of one run, started together and sharing the run's CA.
    /// </summary>
    public sealed class StandInServers : IDisposable
    {
        public StandInServers(StandInSettings settings)
        {
            Directory.CreateDirectory(settings.Folder);
            Settings = settings;
            Ca = new LocalCa(settings.CrlPort);
            Smtp = new SmtpStandIn(settings, Ca.Issue("localhost"));
            SignIn = new SignInStandIn(settings, Ca, Smtp);
            Exchange = new ExchangeStandIn(settings);
        }

        public StandInSettings Settings { get; }
        public LocalCa Ca { get; }
        public SmtpStandIn Smtp { get; }
        public SignInStandIn SignIn { get; }
        public ExchangeStandIn Exchange { get; }

        public void Dispose()
        {
            Ca.Dispose();
        }
    }
}
