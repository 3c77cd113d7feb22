using System;
using System.Collections.Generic;
using lib.rssp.exsig;
using lib.rssp.exsig.pdf;
using Xunit;

namespace Exsig.Tests
{
    public class FormTests
    {
        private static VerifyResult SignAndVerify(PdfForm form, TestCa.TestSigner signer, Action<byte[]> change = null)
        {
            PdfProfile profile = new PdfProfile(form, Algorithm.SHA256);
            profile.SetTsaHttpData(Signing.Ca.TsaUrl, "user", "secret");
            profile.SetSigningTime(DateTime.Now.AddMinutes(-20));
            byte[] signed = profile.Sign(new Signing.Method(signer), new List<byte[]> { Signing.Pdf(1) })[0];
            change?.Invoke(signed);
            return Signing.Verify(signed);
        }

        [Fact]
        public void TimestampedSignatureTakesTheTsaTime()
        {
            VerifyResult result = SignAndVerify(PdfForm.T, Signing.Ca.Signer);

            Assert.Equal("CAdES-T", result.signingForm);
            Assert.True(result.signatureValid);
            Assert.InRange(DateTimeOffset.Parse(result.signingTimes), DateTimeOffset.Now.AddMinutes(-2), DateTimeOffset.Now.AddMinutes(2));
        }

        [Fact]
        public void LongTermSignatureCarriesItsRevocationData()
        {
            VerifyResult result = SignAndVerify(PdfForm.LT, Signing.Ca.Signer);

            Assert.Equal("CAdES-LT", result.signingForm);
            Assert.True(result.signatureValid);
        }

        [Fact]
        public void RevokedSignerOrChangedDocumentIsNotValid()
        {
            Assert.False(SignAndVerify(PdfForm.B, Signing.Ca.RevokedSigner).signatureValid);
            Assert.False(SignAndVerify(PdfForm.B, Signing.Ca.Signer, pdf => pdf[12] ^= 1).signatureValid);
        }

        [Fact]
        public void TimestampWithoutTsaDataFails()
        {
            PdfProfile profile = new PdfProfile(PdfForm.T, Algorithm.SHA256);

            Exception e = Assert.ThrowsAny<Exception>(() => profile.Sign(new Signing.Method(Signing.Ca.Signer), new List<byte[]> { Signing.Pdf(1) }));

            Assert.Equal("Can't init Certificates", e.Message);
            Assert.Equal("Missing TSA data", e.InnerException.Message);
        }
    }
}
