// Stand-in SMTP server on 127.0.0.1: STARTTLS, AUTH PLAIN and LOGIN against its account, XOAUTH2
// against the tokens that the sign-in stand-in issued; each accepted message is written byte for
// byte as an .eml file to its folder, and its delivery records whether the client ended with QUIT.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace StandIns
{
    public record Delivery(string From, List<string> Recipients, string File)
    {
        public bool Quit { get; set; }
    }

    public sealed class SmtpStandIn
    {
        private readonly StandInSettings _settings;
        private readonly X509Certificate2 _certificate;
        private readonly ConcurrentDictionary<string, string> _userByToken = new ConcurrentDictionary<string, string>();

        public SmtpStandIn(StandInSettings settings, X509Certificate2 certificate)
        {
            _settings = settings;
            _certificate = certificate;
            Port = Net.Listen(settings.SmtpPort, Session);
        }

        public int Port { get; }
        public ConcurrentQueue<Delivery> Received { get; } = new ConcurrentQueue<Delivery>();

        public void AcceptToken(string user, string token)
        {
            _userByToken[token] = user;
        }

        private void Session(Stream stream)
        {
            var secure = false;
            string user = null, from = null;
            var recipients = new List<string>();
            var delivered = new List<Delivery>();
            Net.Write(stream, "220 localhost stand-in SMTP ready\r\n");
            for (var line = Net.ReadLine(stream); line != null; line = Net.ReadLine(stream))
            {
                var words = line.Split(' ');
                switch (words[0].ToUpperInvariant())
                {
                    case "EHLO":
                        Net.Write(stream, "250-localhost\r\n" + (secure ? "" : "250-STARTTLS\r\n") + "250 AUTH PLAIN LOGIN XOAUTH2\r\n");
                        break;
                    case "STARTTLS":
                        Net.Write(stream, "220 Ready to start TLS\r\n");
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(_certificate);
                        // Authentication and envelope state carry over the TLS upgrade here,
                        // whereas RFC 3207 has a server discard what it learned before STARTTLS.
                        stream = tls;
                        secure = true;
                        break;
                    case "AUTH":
                        user = Authenticate(stream, words[1].ToUpperInvariant(), words.Length > 2 ? words[2] : null);
                        Net.Write(stream, user != null ? "235 2.7.0 Authentication successful\r\n" : "535 5.7.8 Authentication credentials invalid\r\n");
                        break;
                    case "MAIL":
                        from = Address(line);
                        recipients.Clear();
                        // The sender is stored even when this answers 530, and RCPT and DATA below
                        // are accepted in any order, whereas an SMTP server that follows RFC 5321
                        // answers 503 to commands given out of sequence.
                        Net.Write(stream, user == null ? "530 5.7.0 Authentication required\r\n" : "250 OK\r\n");
                        break;
                    case "RCPT":
                        recipients.Add(Address(line));
                        Net.Write(stream, "250 OK\r\n");
                        break;
                    case "DATA":
                        Net.Write(stream, "354 End data with <CR><LF>.<CR><LF>\r\n");
                        var message = new StringBuilder();
                        for (var data = Net.ReadLine(stream); data != "."; data = Net.ReadLine(stream))
                            message.Append(data.StartsWith('.') ? data.Substring(1) : data).Append("\r\n");
                        var file = Path.Combine(_settings.Folder, Guid.NewGuid() + ".eml");
                        File.WriteAllBytes(file, Encoding.Latin1.GetBytes(message.ToString()));
                        delivered.Add(new Delivery(from, new List<string>(recipients), file));
                        Received.Enqueue(delivered[^1]);
                        Net.Write(stream, "250 OK queued\r\n");
                        break;
                    case "QUIT":
                        delivered.ForEach(d => d.Quit = true);
                        Net.Write(stream, "221 Bye\r\n");
                        return;
                    default:
                        Net.Write(stream, words[0].ToUpperInvariant() is "RSET" or "NOOP" or "HELO" ? "250 OK\r\n" : "502 Command not implemented\r\n");
                        break;
                }
            }
        }

        /// <summary>
        /// The signed-in user, or null when the mechanism or its credentials are refused.
        /// </summary>
        private string Authenticate(Stream stream, string mechanism, string initialResponse)
        {
            string Ask(string challenge)
            {
                Net.Write(stream, "334 " + challenge + "\r\n");
                return Decode(Net.ReadLine(stream));
            }

            string FirstResponse(string challenge) => initialResponse != null ? Decode(initialResponse) : Ask(challenge);

            switch (mechanism)
            {
                case "PLAIN":
                    var plain = FirstResponse("").Split('\0');
                    return Account(plain[1], plain[2]);
                case "LOGIN":
                    var user = FirstResponse("VXNlcm5hbWU6");
                    return Account(user, Ask("UGFzc3dvcmQ6"));
                case "XOAUTH2":
                    var fields = FirstResponse("").Split('\x01');
                    var name = fields[0].Substring("user=".Length);
                    var token = fields[1].Substring("auth=Bearer ".Length);
                    return _userByToken.TryGetValue(token, out var owner) && owner == name ? name : null;
                default:
                    return null;
            }
        }

        private string Account(string user, string password)
        {
            return user == _settings.User && password == _settings.Password ? user : null;
        }

        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        private static string Address(string line)
        {
            return line.Substring(line.IndexOf('<') + 1, line.IndexOf('>') - line.IndexOf('<') - 1);
        }
    }
}
