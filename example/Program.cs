/*
 * Runs one complete signing and then checks the result. It checks the arguments, starts the test
 * CA, trusts its root, builds a PdfProfile for the chosen form with SHA-256 and the CA's timestamp
 * URL, signs the input through TestSigningMethod and writes the output file. It then cuts the
 * signed bytes and the hex CMS back out of the output through the last /ByteRange and prints what
 * CmsVerify reports. All of this runs inside the using block, so the CA and its listener stay up
 * until verification ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using lib.rssp.exsig;
using lib.rssp.exsig.pdf;
using lib.rssp.pdf.lib.rssp.exsig;
using lib.rssp.sign;

// Signs in.pdf in one call with a signer of the test CA (stubs/TestCa), then verifies the result.
public class Program
{
    private class TestSigningMethod : SigningMethodSnyc
    {
        private readonly TestCa.TestSigner signer;

        public TestSigningMethod(TestCa.TestSigner signer)
        {
            this.signer = signer;
        }

        public List<string> GetCert()
        {
            return signer.Chain;
        }

        public List<string> Sign(List<string> hashList)
        {
            // Each Base64 hash is decoded, signed and re-encoded, so the output keeps the input's
            // order and length. The hash is always labelled SHA-256, which matches the profile
            // built in Main.
            return hashList.Select(h => Convert.ToBase64String(signer.SignHash(Convert.FromBase64String(h), HashAlgorithmName.SHA256))).ToList();
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length < 2 || !File.Exists(args[0]))
        {
            Console.WriteLine("usage: dotnet run --project example -- in.pdf out.pdf [B|T|LT] (in.pdf must exist)");
            return 1;
        }
        // With no third argument the form defaults to B. IsDefined rejects numeric strings such as
        // "7", which TryParse accepts but which name no PdfForm member.
        if (!Enum.TryParse(args.Length > 2 ? args[2] : "B", out PdfForm form) || !Enum.IsDefined(form))
        {
            // This branch is reached only with a third argument, because the default "B" always
            // parses.
            Console.WriteLine("unknown form " + args[2] + ": use B, T or LT");
            return 1;
        }
        using (var ca = new TestCa.TestCa())
        {
            Utils.AddTrustStore(ca.Root.RawData);
            var profile = new PdfProfile(form, Algorithm.SHA256);
            profile.SetTsaHttpData(ca.TsaUrl);
            byte[] signed = profile.Sign(new TestSigningMethod(ca.Signer), new List<byte[]> { File.ReadAllBytes(args[0]) })[0];
            File.WriteAllBytes(args[1], signed);

            // The signed bytes are those that /ByteRange covers; /Contents holds the CMS in hex.
            string text = Encoding.ASCII.GetString(signed);
            // Reads the four integers between the brackets that follow the last /ByteRange.
            int start = text.IndexOf('[', text.LastIndexOf("/ByteRange", StringComparison.Ordinal)) + 1;
            int[] range = text.Substring(start, text.IndexOf(']', start) - start).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            // Keeps the first range[1] bytes, then range[3] bytes from offset range[2]. For
            // example, [0 1000 17386 500] keeps bytes 0 to 999 and 17386 to 17885.
            byte[] data = signed.Take(range[1]).Concat(signed.Skip(range[2]).Take(range[3])).ToArray();
            // Skips the '<' at range[1] and the '>' just before range[2], so a gap of 16386 bytes
            // yields 16384 hex digits.
            byte[] cms = Convert.FromHexString(text.Substring(range[1] + 1, range[2] - range[1] - 2));
#pragma warning disable CS0612
            // CS0612 is the compiler warning for using a member marked Obsolete that has no
            // message.
            VerifyResult result = new CmsVerify().VerifySignature(data, cms, true);
#pragma warning restore CS0612
            Console.WriteLine("serial:    " + result.id);
            Console.WriteLine("form:      " + result.signingForm);
            Console.WriteLine("subject:   " + result.certificateSubject);
            Console.WriteLine("issuer:    " + result.certificateIssue);
            Console.WriteLine("algorithm: " + result.algorithm);
            Console.WriteLine("time:      " + result.signingTimes);
            Console.WriteLine("valid:     " + result.signatureValid);
        }
        return 0;
    }
}
