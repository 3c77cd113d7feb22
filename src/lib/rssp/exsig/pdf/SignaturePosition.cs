/*
 * Pairs a page number with a rectangle on that page. PdfProfile hands lists of these to the
 * signature appearance.
 */
using iTextSharp.text;

namespace lib.rssp.exsig.pdf
{
    #region Signature position
    public class SignaturePosition
    {
        public int page;
        public Rectangle rectangle;

        public SignaturePosition(int page, Rectangle rectangle)
        {
            this.page = page;
            this.rectangle = rectangle;
        }
    }
    #endregion
}
