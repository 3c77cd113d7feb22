/*
 * Runs one test against the test CA in Signing.Ca that checks several Utils methods. It checks the
 * trust-store lookup, chain and path building, following the CRL distribution point through a
 * redirect, and parsing CRLs, including a certificate that lists two distribution points. It then
 * checks the revocation result for a good signer and a revoked one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using lib.rssp.exsig;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Xunit;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace Exsig.Tests
{
    public class CertificateTests
    {
        /// <summary>
        /// Parses base64 DER into a BouncyCastle certificate, so that certificates from the CA's
        /// Chain arrays can be compared with the ones Utils returns.
        /// </summary>
        private static X509Certificate Read(string base64)
        {
            return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(base64));
        }

        [Fact]
        public void ChainPathAndCrlsComeFromTheTrustStoreAndDistributionPoint()
        {
            X509Certificate signer = Read(Signing.Ca.Signer.Chain[0]);
            X509Certificate revoked = Read(Signing.Ca.RevokedSigner.Chain[0]);

            // The root's raw bytes are found in the trust store and the signer's leaf certificate
            // is not, so the path must be built up to an issuer that the store holds.
            Assert.True(Utils.FindTrustStoreCert(Signing.Ca.Root.RawData));
            Assert.False(Utils.FindTrustStoreCert(signer));
            Assert.Equal(2, Utils.GetCertChain(Signing.Ca.Signer.Chain.Select(Convert.FromBase64String).ToList()).Count);
            List<X509Certificate> path = Utils.GetCertPath(signer.GetEncoded());
            // Assert.Equal compares the sequences in order, so the path must list the signer first
            // and then Chain[1].
            Assert.Equal(new[] { signer, Read(Signing.Ca.Signer.Chain[1]) }, path);

            // Replace swaps every "tsa" in the URL, so for example a URL ending in /tsa gives
            // /cdp, and that URL must redirect to the one ending in /crl.
            string cdp = Signing.Ca.TsaUrl.Replace("tsa", "cdp");
            Assert.Equal(Signing.Ca.TsaUrl.Replace("tsa", "crl"), Utils.GetFinalRedirect(cdp));
            // Assert.Single both requires exactly one CRL for the whole two-certificate path and
            // returns it.
            X509Crl crl = Assert.Single(Utils.GetCrlFormCerts(path));
            Assert.True(crl.IsRevoked(revoked));
            Assert.False(crl.IsRevoked(signer));

            // Two separate distribution points, each URL read by its own length.
            DistributionPoint point = new DistributionPoint(new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, cdp))), null, null);
            CertificateRequest request = new CertificateRequest("CN=Two Points", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509Extension("2.5.29.31", new CrlDistPoint(new[] { point, point }).GetEncoded(), false));
            // Two CRLs are expected for the two identical points, so GetCrlFormCerts fetches each
            // point without merging duplicate URLs.
            Assert.Equal(2, Utils.GetCrlFormCerts(new List<X509Certificate> { Read(Convert.ToBase64String(request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).RawData)) }).Count);

            // The good signer gives two results, while the revoked signer makes the check throw
            // rather than return a result.
            Assert.Equal(2, Utils.CheckCertificateRevocation(signer).Count);
            Assert.ThrowsAny<Exception>(() => Utils.CheckCertificateRevocation(revoked));
        }
    }
}
