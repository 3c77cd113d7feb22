/*
 * Runs PDF signing end to end against the test CA in Signing. The cases are a one-call Sign with
 * visible fields on several pages, a two-step hash-then-sign flow, one field with a widget on each
 * of several pages, signing into an existing empty field, and the errors for empty input. Each
 * signed result is opened with PdfPig to read its form fields and annotations. Signing.Verify then
 * checks it against the CMS signature it carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text;
using lib.rssp.exsig;
using lib.rssp.exsig.pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.AcroForms.Fields;
using Xunit;

namespace Exsig.Tests
{
    public class PdfSigningTests
    {
        /// <summary>
        /// Opens the bytes with PdfPig and fails the test if there is no AcroForm; the document is
        /// handed back so callers can also read page annotations.
        /// </summary>
        private static AcroForm Form(byte[] pdf, out PdfDocument document)
        {
            document = PdfDocument.Open(pdf);
            Assert.True(document.TryGetForm(out AcroForm form));
            return form;
        }

        [Fact]
        public void OneCallPutsEachFieldOnItsPageAndVerifies()
        {
            PdfProfile profile = new PdfProfile(PdfForm.B, Algorithm.SHA256);
            profile.SetVisibleSignature(1, new Rectangle(50, 50, 250, 110));
            profile.SetSigPosList(new List<SignaturePosition> { new SignaturePosition(2, new Rectangle(60, 60, 160, 90)), new SignaturePosition(3, new Rectangle(70, 70, 170, 100)) });
            DateTime signingTime = DateTime.Now.AddMinutes(-5);
            profile.SetSigningTime(signingTime);
            byte[] original = Signing.Pdf(3);

            byte[] signed = profile.Sign(new Signing.Method(Signing.Ca.Signer), new List<byte[]> { original })[0];

            // The unsigned file must be a byte-for-byte prefix of the result, so signing only
            // appends an incremental update.
            Assert.Equal(original, signed.Take(original.Length).ToArray());
            AcroForm form = Form(signed, out PdfDocument document);
            // Fields are sorted ordinally, so the check does not depend on their order in the
            // form. The extra fields' names append page and rectangle numbers to the first name:
            // page 2 with 60, 60, 160, 90 gives Signature1_2606016090.
            Assert.Equal(new[] { "Signature1:1:50", "Signature1_2606016090:2:60", "Signature1_37070170100:3:70" },
                form.Fields.Select(f => f.Information.PartialName + ":" + f.PageNumber + ":" + f.Bounds.Value.Left).OrderBy(s => s, StringComparer.Ordinal));
            VerifyResult result = Signing.Verify(signed);
            Assert.True(result.signatureValid);
            Assert.Equal("CN=Exsig Test Signer", result.certificateSubject);
            // Only the seconds-precision UTC prefix is compared, so fractions or a zone suffix in
            // signingTimes don't matter.
            Assert.StartsWith(signingTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"), result.signingTimes);
        }

        [Fact]
        public void TwoStepsThroughJsonAppendTheCallersSignatures()
        {
            Signing.Method method = new Signing.Method(Signing.Ca.Signer);
            // Creating the buffers hands one hash per document to GenerateTempFile, which keeps
            // them in method.hashes.
            byte[] temp = new PdfProfile(PdfForm.B, Algorithm.SHA512).CreateTemporalBuffers(method, new List<byte[]> { Signing.Pdf(1), Signing.Pdf(2) });
            Assert.Equal(2, method.hashes.Count);

            // The second step gets signatures for the stored hashes and embeds them into the
            // documents described by temp.
            List<byte[]> signed = Profile.Sign<PdfProfile>(method, temp);

            Assert.Equal(2, signed.Count);
            Assert.All(signed, pdf => Assert.True(Signing.Verify(pdf).signatureValid));
            // The SHA-512 OID, matching the profile's algorithm.
            Assert.Equal("2.16.840.1.101.3.4.2.3", Signing.Verify(signed[0]).algorithm);
        }

        [Fact]
        public void InitialsPutOneFieldWithItsWidgetOnEachPage()
        {
            PdfProfile profile = new PdfProfile(PdfForm.B, Algorithm.SHA256);
            profile.SetVisibleSignature(1, new Rectangle(20, 20, 80, 50));
            profile.SetPagesForInitials(new[] { 1, 2, 3 });

            byte[] signed = profile.Sign(new Signing.Method(Signing.Ca.Signer), new List<byte[]> { Signing.Pdf(3) })[0];

            // Initials make a single field, yet each of the three pages holds exactly one
            // annotation.
            Assert.Single(Form(signed, out PdfDocument document).Fields);
            Assert.All(Enumerable.Range(1, 3), p => Assert.Single(document.GetPage(p).GetAnnotations()));
            Assert.True(Signing.Verify(signed).signatureValid);
        }

        [Fact]
        public void AnExistingEmptyFieldIsSignedInPlace()
        {
            PdfProfile profile = new PdfProfile(PdfForm.B, Algorithm.SHA256);
            profile.SetFieldName("Approval");

            byte[] signed = profile.Sign(new Signing.Method(Signing.Ca.Signer), new List<byte[]> { Signing.Pdf(2, true) })[0];

            AcroSignatureField field = Assert.IsType<AcroSignatureField>(Assert.Single(Form(signed, out PdfDocument document).Fields));
            Assert.Equal("Approval", field.Information.PartialName);
            Assert.Single(document.GetPage(1).GetAnnotations());
            // The /Lock on the prepared field shows up as a FieldMDP transform in the signed file.
            Assert.Contains("/TransformMethod /FieldMDP", System.Text.Encoding.ASCII.GetString(signed));
            Assert.True(Signing.Verify(signed).signatureValid);
            // Once signed, the field is no longer empty, so a second signature into it is refused.
            profile = new PdfProfile(PdfForm.B, Algorithm.SHA256);
            profile.SetFieldName("Approval");
            Assert.ThrowsAny<Exception>(() => profile.Sign(new Signing.Method(Signing.Ca.Signer), new List<byte[]> { signed }));
        }

        /// <summary>
        /// A signer that returns no signatures at all, to reach the empty-signature check.
        /// </summary>
        private class NoSignature : Signing.Method
        {
            internal NoSignature() : base(Signing.Ca.Signer)
            {
            }

            public override List<string> Sign(List<string> hashList)
            {
                return new List<string>();
            }
        }

        [Fact]
        public void SignRefusesNoDocumentsAndNoSignatures()
        {
            PdfProfile profile = new PdfProfile(PdfForm.B, Algorithm.SHA256);
            // The two failures are told apart by their exact messages: one for an empty document
            // list, one for a signer that returned nothing.
            Assert.Equal("dataToBeSign is empty", Assert.ThrowsAny<Exception>(() => profile.Sign(new Signing.Method(Signing.Ca.Signer), new List<byte[]>())).Message);
            Assert.Equal("signatureBase64 is empty", Assert.ThrowsAny<Exception>(() => profile.Sign(new NoSignature(), new List<byte[]> { Signing.Pdf(1) })).Message);
        }
    }
}
