// Stand-in certificate authority, CRL distribution point and timestamp authority, for tests and the
// example only. Everything is made fresh on each start and served on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace TestCa
{
    public class TestSigner
    {
        internal TestSigner(X509Certificate2 certificate, RSA privateKey, X509Certificate2 root)
        {
            Certificate = certificate;
            PrivateKey = privateKey;
            Chain = new List<string> { Convert.ToBase64String(certificate.RawData), Convert.ToBase64String(root.RawData) };
        }

        public X509Certificate2 Certificate { get; }

        public RSA PrivateKey { get; }

        // Base64 DER, signer first.
        public List<string> Chain { get; }

        // PKCS#1 v1.5 signature of a hash.
        public byte[] SignHash(byte[] hash, HashAlgorithmName algorithm)
        {
            return PrivateKey.SignHash(hash, algorithm, RSASignaturePadding.Pkcs1);
        }
    }

    public class TestCa : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly RSA tsaKey;
        private readonly X509Certificate2 tsaCertificate;
        private readonly byte[] crl;
        private readonly DateTimeOffset now = DateTimeOffset.UtcNow;

        public TestCa()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            TsaUrl = baseUrl + "tsa";

            var request = new CertificateRequest("CN=Exsig Test Root", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            Root = request.CreateSelfSigned(now.AddHours(-1), now.AddYears(1));

            var cdp = CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { baseUrl + "cdp" });
            Signer = new TestSigner(Issue("CN=Exsig Test Signer", 2, cdp, X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, null, out RSA key), key, Root);
            RevokedSigner = new TestSigner(Issue("CN=Exsig Revoked Signer", 3, cdp, X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, null, out key), key, Root);
            var tsaUsage = new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true);
            tsaCertificate = Issue("CN=Exsig Test TSA", 4, null, X509KeyUsageFlags.DigitalSignature, tsaUsage, out key);
            tsaKey = key;

            var crlBuilder = new CertificateRevocationListBuilder();
            crlBuilder.AddEntry(RevokedSigner.Certificate, now.AddMinutes(-30));
            crl = crlBuilder.Build(Root, 1, now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, now.AddMinutes(-30));

            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        // The root to trust with Utils.AddTrustStore.
        public X509Certificate2 Root { get; }

        public TestSigner Signer { get; }

        // A signer that the CRL lists as revoked.
        public TestSigner RevokedSigner { get; }

        public string TsaUrl { get; }

        private X509Certificate2 Issue(string subject, int serial, X509Extension cdp, X509KeyUsageFlags usage, X509Extension extendedUsage, out RSA key)
        {
            key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Root, true, false));
            foreach (var extension in new[] { cdp, extendedUsage })
            {
                if (extension != null)
                {
                    request.CertificateExtensions.Add(extension);
                }
            }
            return request.Create(Root, now.AddHours(-1), now.AddYears(1), new BigInteger(serial).ToByteArray(true, true));
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var response = context.Response;
                string path = context.Request.Url.AbsolutePath;
                byte[] body = new byte[0];
                if (path == "/cdp")
                {
                    response.StatusCode = 302;
                    response.Headers["Location"] = "/crl";
                }
                else if (path == "/crl")
                {
                    response.ContentType = "application/pkix-crl";
                    body = crl;
                }
                else if (path == "/tsa" && context.Request.HttpMethod == "POST")
                {
                    response.ContentType = "application/timestamp-reply";
                    body = TimeStamp(context.Request.InputStream);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
            }
        }

        private byte[] TimeStamp(Stream input)
        {
            var memory = new MemoryStream();
            input.CopyTo(memory);
            var request = new TimeStampRequest(memory.ToArray());
            var certificate = new X509CertificateParser().ReadCertificate(tsaCertificate.RawData);
            var generator = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(tsaKey).Private, certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            generator.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { certificate })));
            var responseGenerator = new TimeStampResponseGenerator(generator, TspAlgorithms.Allowed);
            return responseGenerator.Generate(request, Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks), DateTime.UtcNow).GetEncoded();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
