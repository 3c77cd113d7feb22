// Stand-in for iTextSharp 5.5.13, which no registry here serves: only the members this project calls.
using System;
using System.Linq;

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float urx, float ury) : this(0, 0, urx, ury)
        {
        }

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Left = llx;
            Bottom = lly;
            Right = urx;
            Top = ury;
        }

        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }
        public float Width => Right - Left;
        public float Height => Top - Bottom;
    }

    public class BaseColor
    {
        public BaseColor(int r, int g, int b)
        {
            R = r;
            G = g;
            B = b;
        }

        public int R { get; }
        public int G { get; }
        public int B { get; }
    }

    public class DocumentException : Exception
    {
        public DocumentException(string message) : base(message)
        {
        }
    }
}

namespace iTextSharp.text.error_messages
{
    public static class MessageLocalization
    {
        // "field.1.already.exists" with "Sig" reads "field Sig already exists".
        public static string GetComposedMessage(string key, params object[] p)
        {
            // Builds the text from the key itself, unlike iTextSharp, which looks the key up in
            // its bundled message table and fills numbered placeholders.
            return string.Join(" ", key.Split('.').Select(w => int.TryParse(w, out int i) && i > 0 && i <= p.Length ? p[i - 1] : w));
        }
    }
}

namespace iTextSharp.text.pdf.intern
{
    public class PdfVersionImp
    {
        public char Version { get; set; }
    }
}
