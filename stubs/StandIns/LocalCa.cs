// Stand-in certificate authority: made at start, trusted for the run in the CurrentUser Root store
// and removed at Dispose; issues the servers' certificates and serves its empty CRL on 127.0.0.1.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIns
{
    public sealed class LocalCa : IDisposable
    {
        private const string Subject = "CN=ZENMETRA Notification stand-in CA";
        private readonly X509Certificate2 _ca;
        private readonly string _crlUrl;

        public LocalCa(int crlPort)
        {
            RemoveFromRootStore();
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(Subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            _ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

            // The revocation list has number 1, lists no certificate and is built once, then
            // served unchanged for the whole run.
            var crl = new CertificateRevocationListBuilder().Build(_ca, 1, DateTimeOffset.UtcNow.AddDays(30), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            CrlPort = Net.Listen(crlPort, stream => Net.ServeHttp(stream, _ => new HttpResponse(200, "application/pkix-crl", crl)));
            _crlUrl = $"http://127.0.0.1:{CrlPort}/ca.crl";

            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(_ca.RawData));
        }

        public int CrlPort { get; }

        /// <summary>
        /// A server certificate for the names and 127.0.0.1, naming the CRL, valid as long as the CA.
        /// </summary>
        public X509Certificate2 Issue(params string[] dnsNames)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + dnsNames[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var name in dnsNames) names.AddDnsName(name);
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
            request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { _crlUrl }));
            // Each certificate gets a random 8-byte serial number and the CA's own validity
            // window.
            using var certificate = request.Create(_ca, _ca.NotBefore, _ca.NotAfter, RandomNumberGenerator.GetBytes(8));
            return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
        }

        public void Dispose()
        {
            RemoveFromRootStore();
        }

        private static void RemoveFromRootStore()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Subject, false));
        }
    }
}
