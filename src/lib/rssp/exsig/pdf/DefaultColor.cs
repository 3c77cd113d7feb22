/*
 * Named colors whose attribute holds red, green and blue components from 0 to 255.
 */
namespace lib.rssp.exsig.pdf
{
    #region Default colors
    public enum DefaultColor
    {
        [DefaultColorAttr(0, 0, 0)]
        Black,
        [DefaultColorAttr(255, 0, 0)]
        Red,
        [DefaultColorAttr(0, 128, 0)]
        Green,
        [DefaultColorAttr(0, 0, 255)]
        Blue
    }
    #endregion
}
