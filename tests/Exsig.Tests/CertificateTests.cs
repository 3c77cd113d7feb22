using System;
using System.Collections.Generic;
using System.Linq;
using lib.rssp.exsig;
using Org.BouncyCastle.X509;
using Xunit;

namespace Exsig.Tests
{
    public class CertificateTests
    {
        private static X509Certificate Read(string base64)
        {
            return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(base64));
        }

        [Fact]
        public void ChainPathAndCrlsComeFromTheTrustStoreAndDistributionPoint()
        {
            X509Certificate signer = Read(Signing.Ca.Signer.Chain[0]);
            X509Certificate revoked = Read(Signing.Ca.RevokedSigner.Chain[0]);

            Assert.True(Utils.FindTrustStoreCert(Signing.Ca.Root.RawData));
            Assert.False(Utils.FindTrustStoreCert(signer));
            Assert.Equal(2, Utils.GetCertChain(Signing.Ca.Signer.Chain.Select(Convert.FromBase64String).ToList()).Count);
            List<X509Certificate> path = Utils.GetCertPath(signer.GetEncoded());
            Assert.Equal(new[] { signer, Read(Signing.Ca.Signer.Chain[1]) }, path);

            string cdp = Signing.Ca.TsaUrl.Replace("tsa", "cdp");
            Assert.Equal(Signing.Ca.TsaUrl.Replace("tsa", "crl"), Utils.GetFinalRedirect(cdp));
            X509Crl crl = Assert.Single(Utils.GetCrlFormCerts(path));
            Assert.True(crl.IsRevoked(revoked));
            Assert.False(crl.IsRevoked(signer));

            Assert.Equal(2, Utils.CheckCertificateRevocation(signer).Count);
            Assert.ThrowsAny<Exception>(() => Utils.CheckCertificateRevocation(revoked));
        }
    }
}
