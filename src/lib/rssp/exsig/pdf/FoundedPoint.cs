/*
 * Pairs two integers, a point and a level, as a small internal holder with no behaviour.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace lib.rssp.exsig.pdf
{
    internal class FoundedPoint
    {
        internal int point;
        internal int level;

        internal FoundedPoint(int point, int level)
        {
            this.point = point;
            this.level = level;
        }
    }
}
