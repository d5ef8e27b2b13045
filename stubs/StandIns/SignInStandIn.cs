// Stand-in for the sign-in service, reached by MSAL through the caller's proxy setting: an HTTP
// CONNECT proxy on 127.0.0.1 that terminates TLS for the sign-in hosts with a certificate from the
// run's CA and answers instance discovery, user realm and the username/password token request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace StandIns
{
    public sealed class SignInStandIn
    {
        private static readonly string[] Hosts = { "login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net" };
        private readonly StandInSettings _settings;
        private readonly SmtpStandIn _smtp;
        private readonly X509Certificate2 _certificate;
        private int _tokensIssued;

        public SignInStandIn(StandInSettings settings, LocalCa ca, SmtpStandIn smtp)
        {
            _settings = settings;
            _smtp = smtp;
            _certificate = ca.Issue(Hosts);
            Port = Net.Listen(settings.SignInPort, Tunnel);
        }

        public int Port { get; }
        public int TokensIssued => _tokensIssued;

        private void Tunnel(Stream stream)
        {
            var connect = Net.ReadLine(stream).Split(' ');
            while (Net.ReadLine(stream) is { Length: > 0 }) { }
            if (connect[0] != "CONNECT" || !Hosts.Contains(connect[1].Split(':')[0]))
            {
                Net.Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                return;
            }

            Net.Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
            using var tls = new SslStream(stream);
            tls.AuthenticateAsServer(_certificate);
            Net.ServeHttp(tls, Answer);
        }

        private HttpResponse Answer(HttpRequest request)
        {
            var path = request.Path.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
            // User realm always reports a managed account here, whereas the real sign-in service
            // reports for each domain whether its accounts are managed, federated or unknown.
            if (path.Length == 3 && path[1] == "userrealm")
                return Json(200, new { ver = "1.0", account_type = "Managed" });
            if (path.Length != 4 || path[1] != "oauth2" || path[3] != "token" || request.Method != "POST")
                return Json(400, new { error = "invalid_request", error_description = "The stand-in does not serve " + request.Path });

            var form = request.Body.Split('&').Select(p => p.Split('=')).ToDictionary(
                p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
            // Any non-empty client_id is accepted and the tenant in the path goes unchecked,
            // whereas the real sign-in service refuses an application or a tenant that it does not
            // know.
            if (!form.TryGetValue("client_id", out var clientId) || clientId.Length == 0)
                return Json(400, new { error = "invalid_client", error_description = "client_id is required" });
            if (form.GetValueOrDefault("grant_type") != "password" || form.GetValueOrDefault("username") != _settings.User || form.GetValueOrDefault("password") != _settings.Password)
                return Json(400, new { error = "invalid_grant", error_description = "The user name or password is incorrect." });

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _smtp.AcceptToken(_settings.User, token);
            Interlocked.Increment(ref _tokensIssued);
            var clientInfo = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { uid = _settings.User.Split('@')[0], utid = path[0] }))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Json(200, new { token_type = "Bearer", scope = form.GetValueOrDefault("scope"), expires_in = 3600, access_token = token, client_info = clientInfo });
        }

        private static HttpResponse Json(int status, object body)
        {
            return new HttpResponse(status, "application/json", JsonSerializer.Serialize(body));
        }
    }
}
