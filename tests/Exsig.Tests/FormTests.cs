/*
 * Tests signing one PDF through PdfProfile in the B, T and LT forms and checks what Signing.Verify
 * reports. SignAndVerify builds a profile with TSA data and a signing time 20 minutes in the past,
 * signs a single document and can alter the signed bytes before they are verified. One test also
 * builds a CMS by hand that carries a good OCSP response and a TSA token, and passes it straight
 * to CmsVerify. The other tests check that a revoked signer, a changed document byte or a changed
 * signature byte makes the result invalid, and that form T fails without TSA data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using lib.rssp.exsig;
using lib.rssp.exsig.pdf;
using lib.rssp.pdf.lib.rssp.exsig;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Xunit;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Exsig.Tests
{
    public class FormTests
    {
        /// <summary>
        /// change receives the signed array itself and alters it in place before verification,
        /// which lets a test tamper with a signature that was valid.
        /// </summary>
        private static VerifyResult SignAndVerify(PdfForm form, TestCa.TestSigner signer, Action<byte[]> change = null)
        {
            PdfProfile profile = new PdfProfile(form, Algorithm.SHA256);
            profile.SetTsaHttpData(Signing.Ca.TsaUrl, "user", "secret");
            // The claimed time is 20 minutes in the past, outside the ±2 minute window asserted
            // for the timestamped form, so that test can tell the TSA time apart from this one.
            profile.SetSigningTime(DateTime.Now.AddMinutes(-20));
            // Sign takes a list of documents and returns one signed array per document, so [0] is
            // the signature of the single PDF passed in.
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
            // signingTimes is a string here, so it is parsed before it is compared with the window
            // around the current time.
            Assert.InRange(DateTimeOffset.Parse(result.signingTimes), DateTimeOffset.Now.AddMinutes(-2), DateTimeOffset.Now.AddMinutes(2));
        }

        [Fact]
        public void LongTermSignatureCarriesItsRevocationData()
        {
            VerifyResult result = SignAndVerify(PdfForm.LT, Signing.Ca.Signer);

            Assert.Equal("CAdES-LT", result.signingForm);
            Assert.True(result.signatureValid);

            // Revocation data that is a good OCSP response, in a CMS made here.
            byte[] data = Signing.Pdf(1);
            X509Certificate signer = new X509CertificateParser().ReadCertificate(Signing.Ca.Signer.Certificate.RawData);
            X509Certificate root = new X509CertificateParser().ReadCertificate(Signing.Ca.Root.RawData);
            var key = DotNetUtilities.GetRsaKeyPair(Signing.Ca.Signer.PrivateKey).Private;
            // The OCSP response is signed with the signer's own key and names the root as issuer
            // of the signer's serial number, with status Good.
            BasicOcspRespGenerator ocsp = new BasicOcspRespGenerator(new RespID(signer.SubjectDN));
            ocsp.AddResponse(new CertificateID(CertificateID.HashSha1, root, signer.SerialNumber), CertificateStatus.Good);
            BasicOcspResponse good = BasicOcspResponse.GetInstance(Asn1Object.FromByteArray(ocsp.Generate("SHA256WithRSA", key, null, DateTime.UtcNow).GetEncoded()));
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            // The revocation values travel as a signed attribute under the given OID, next to the
            // signing time, so they are covered by the signature.
            generator.AddSigner(key, signer, CmsSignedGenerator.DigestSha256, new AttributeTable(new Asn1EncodableVector(
                new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(DateTime.UtcNow))),
                new Attribute(new DerObjectIdentifier("1.2.840.113583.1.1.8"), new DerSet(new RevocationValues(null, new[] { good }, null))))), null);
            generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { signer, root })));
            // Passing false leaves the content out of the CMS, so the data must be supplied again
            // when it is verified.
            CmsSignedData cms = generator.Generate(new CmsProcessableByteArray(data), false);
            SignerInformation signerInformation = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            TimeStampRequestGenerator request = new TimeStampRequestGenerator();
            request.SetCertReq(true);
            // The timestamp request hashes the signer's signature value with SHA-256 and asks for
            // the TSA certificate, then posts the request to the same TSA that the profile uses.
            byte[] reply = new HttpClient().PostAsync(Signing.Ca.TsaUrl, new ByteArrayContent(request.Generate(TspAlgorithms.Sha256, SHA256.HashData(signerInformation.GetSignature())).GetEncoded())).Result.Content.ReadAsByteArrayAsync().Result;
            Attribute token = new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(new TimeStampResponse(reply).TimeStampToken.GetEncoded())));
            // The token becomes the only unsigned attribute, as a signature timestamp, so the CMS
            // now has both a timestamp and revocation values.
            signerInformation = SignerInformation.ReplaceUnsignedAttributes(signerInformation, new AttributeTable(new Asn1EncodableVector(token)));
#pragma warning disable CS0612
            // ReplaceSigners puts the changed signer into a copy of the CMS, and the detached data
            // is passed in separately because it was not encapsulated.
            result = new CmsVerify().VerifySignature(data, CmsSignedData.ReplaceSigners(cms, new SignerInformationStore(new[] { signerInformation })).GetEncoded(), true);
#pragma warning restore CS0612

            Assert.Equal("CAdES-LT", result.signingForm);
            Assert.True(result.signatureValid);
        }

        [Fact]
        public void RevokedSignerOrChangedDocumentIsNotValid()
        {
            Assert.False(SignAndVerify(PdfForm.B, Signing.Ca.RevokedSigner).signatureValid);
            // Byte 12 lies before the Contents gap and inside the signed byte range, so flipping
            // its low bit must break the digest.
            Assert.False(SignAndVerify(PdfForm.B, Signing.Ca.Signer, pdf => pdf[12] ^= 1).signatureValid);
            // The last byte of the CMS ends the TSA's signature in the timestamp token.
            Assert.False(SignAndVerify(PdfForm.T, Signing.Ca.Signer, pdf =>
            {
                int contents = Encoding.ASCII.GetString(pdf).LastIndexOf("/Contents <", StringComparison.Ordinal) + 11;
                // The CMS is DER-encoded as 30 82 LLLL, whose length sits in hex characters 4 to
                // 7, so the whole CMS spans 2*(4+L) hex characters and the last one is at
                // contents+2L+7. For example, L=0x0F00 gives 3844 bytes and the last hex digit at
                // contents+7687.
                int last = contents + 2 * (3 + Convert.ToInt32(Encoding.ASCII.GetString(pdf, contents + 4, 4), 16)) + 1;
                // Any digit other than '0' becomes '0' and '0' becomes '1', so the last hex digit
                // always changes.
                pdf[last] = (byte)(pdf[last] == '0' ? '1' : '0');
            }).signatureValid);
        }

        [Fact]
        public void TimestampWithoutTsaDataFails()
        {
            PdfProfile profile = new PdfProfile(PdfForm.T, Algorithm.SHA256);

            Exception e = Assert.ThrowsAny<Exception>(() => profile.Sign(new Signing.Method(Signing.Ca.Signer), new List<byte[]> { Signing.Pdf(1) }));

            // The outer exception reports that certificates could not be initialised, and the
            // inner one names the missing TSA data as the cause.
            Assert.Equal("Can't init Certificates", e.Message);
            Assert.Equal("Missing TSA data", e.InnerException.Message);
        }
    }
}
