/*
 * Supplies shared fixtures for the signing tests. There is one test CA whose root is added to the
 * library's trust store when the class is first used, and a signing method that signs base64
 * hashes with the CA's signer key. The class also builds minimal PDFs by hand and verifies the
 * last signature in a PDF. Method either signs at once through Sign, or works in two steps:
 * GenerateTempFile stores the hashes and Pack signs them later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using lib.rssp.exsig;
using lib.rssp.pdf.lib.rssp.exsig;
using lib.rssp.sign;
using Xunit;

// Utils keeps its trust store and CRL cache in static dictionaries.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Exsig.Tests
{
    // One test CA (stubs/TestCa) whose root is trusted, small PDF files, and the check of a signed PDF.
    internal static class Signing
    {
        /// <summary>
        /// Built once; Start registers the root before any test can read Ca.
        /// </summary>
        internal static readonly TestCa.TestCa Ca = Start();

        private static TestCa.TestCa Start()
        {
            TestCa.TestCa ca = new TestCa.TestCa();
            Utils.AddTrustStore(ca.Root.RawData);
            return ca;
        }

        internal class Method : SigningMethodSnyc, SigningMethodAsync
        {
            private readonly TestCa.TestSigner signer;
            internal List<string> hashes;

            internal Method(TestCa.TestSigner signer)
            {
                this.signer = signer;
            }

            public List<string> GetCert()
            {
                return signer.Chain;
            }

            public virtual List<string> Sign(List<string> hashList)
            {
                // The hash name comes from the digest length: a 32-byte hash gives SHA256, 48
                // gives SHA384, 64 gives SHA512.
                return hashList.Select(h => Convert.ToBase64String(signer.SignHash(Convert.FromBase64String(h), new HashAlgorithmName("SHA" + Convert.FromBase64String(h).Length * 8)))).ToList();
            }

            public void GenerateTempFile(List<string> hashList)
            {
                hashes = hashList;
            }

            /// <summary>
            /// Signs whatever GenerateTempFile stored, so it must be called after it; with no
            /// stored hashes, the Select in Sign fails on null.
            /// </summary>
            public List<string> Pack()
            {
                return Sign(hashes);
            }
        }

        // A PDF of blank pages; with emptyField, an unsigned signature field "Approval" on page 1
        // that locks all fields once signed.
        internal static byte[] Pdf(int pages, bool emptyField = false)
        {
            // Objects are numbered from 1 by list position: catalog 1, page tree 2, pages 3 to 2 +
            // pages, and the field widget 3 + pages.
            List<string> objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R" + (emptyField ? " /AcroForm << /Fields [" + (3 + pages) + " 0 R] >>" : "") + " >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(3, pages).Select(n => n + " 0 R")) + "] /Count " + pages + " >>"
            };
            for (int i = 0; i < pages; i++)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792]" + (emptyField && i == 0 ? " /Annots [" + (3 + pages) + " 0 R]" : "") + " >>");
            }
            if (emptyField)
            {
                objects.Add("<< /Type /Annot /Subtype /Widget /FT /Sig /T (Approval) /Rect [300 100 500 160] /P 3 0 R /Lock << /Type /SigFieldLock /Action /All >> >>");
            }
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // One char is one ASCII byte, so the builder length is the object's byte offset
                // for the xref.
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            // Each entry is exactly 20 bytes: a ten-digit offset, generation 00000 and n, as the
            // xref format needs. Object 0 is the free entry written above.
            offsets.ForEach(o => pdf.Append(o.ToString("D10") + " 00000 n \n"));
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        // Verifies the bytes that the last /ByteRange covers against the CMS in its /Contents.
        internal static VerifyResult Verify(byte[] pdf)
        {
            string text = Encoding.ASCII.GetString(pdf);
            int start = text.IndexOf('[', text.LastIndexOf("/ByteRange", StringComparison.Ordinal)) + 1;
            int[] range = text.Substring(start, text.IndexOf(']', start) - start).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            // The first range is taken to start at 0: for [0 100 200 50] the data is bytes 0 to 99
            // and 200 to 249.
            byte[] data = pdf.Take(range[1]).Concat(pdf.Skip(range[2]).Take(range[3])).ToArray();
#pragma warning disable CS0612
            // The hex between the ranges drops the enclosing < and >: for the same example it
            // starts at index 101 and is 98 characters long.
            return new CmsVerify().VerifySignature(data, Convert.FromHexString(text.Substring(range[1] + 1, range[2] - range[1] - 2)), true);
#pragma warning restore CS0612
        }
    }
}
