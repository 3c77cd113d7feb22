using System.IO;

namespace iTextSharp.text.pdf
{
    /// <summary>
    /// A stamper whose signature appearance is a PdfSignatureAppearanceEx, for in-memory signing.
    /// </summary>
    public class PdfStamperEx : PdfStamper
    {
        public PdfStamperEx(PdfReader reader, Stream os, char pdfVersion, bool append) : base(reader, os, pdfVersion, append)
        {
        }

        // The stamper writes to a buffer that becomes the appearance's Sigout; os gets the signed
        // document once the appearance is closed.
        public static PdfStamperEx CreateSignature(PdfReader reader, Stream os, char pdfVersion, bool append)
        {
            ByteBuffer bout = new ByteBuffer();
            PdfStamperEx stp = new PdfStamperEx(reader, bout, pdfVersion, append);
            PdfSignatureAppearanceEx sap = new PdfSignatureAppearanceEx(stp, stp.stamper);
            sap.Sigout = bout;
            sap.Originalout = os;
            stp.sigApp = sap;
            stp.hasSignature = true;
            return stp;
        }
    }
}
