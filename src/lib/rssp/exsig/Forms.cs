/*
 * Lists the signature levels of each family (PAdES, CAdES, XAdES, OOXML). Each level sets one more
 * of the attribute's three flags: B sets none, T sets the first, LT sets the first two, and no
 * member sets the third. PdfProfile copies the flags through FormAttribute.Load.
 */
namespace lib.rssp.exsig
{
    #region Signature forms
    public enum PdfForm
    {
        [FormAttribute("PAdES", "B", false, false, false)]
        B,
        [FormAttribute("PAdES", "T", true, false, false)]
        T,
        [FormAttribute("PAdES", "LT", true, true, false)]
        LT
    }

    public enum CAdESForm
    {
        [FormAttribute("CAdES", "B", false, false, false)]
        B,
        [FormAttribute("CAdES", "T", true, false, false)]
        T,
        [FormAttribute("CAdES", "LT", true, true, false)]
        LT
    }

    public enum XmlForm
    {
        [FormAttribute("XAdES", "B", false, false, false)]
        B,
        [FormAttribute("XAdES", "T", true, false, false)]
        T,
        [FormAttribute("XAdES", "LT", true, true, false)]
        LT
    }

    public enum OfficeForm
    {
        [FormAttribute("OOXML", "B", false, false, false)]
        B
    }
    #endregion
}
