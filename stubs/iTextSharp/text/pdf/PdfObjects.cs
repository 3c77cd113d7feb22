// Stand-in for iTextSharp 5.5.13, which no registry here serves: only the members this project calls.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace iTextSharp.text.pdf
{
    public abstract class PdfObject
    {
        // The object's own number when it was read from the document or added to the body.
        internal PdfIndirectReference IndRef;

        public bool IsNumber()
        {
            return this is PdfNumber;
        }

        public abstract void ToPdf(Stream os);

        internal static void Write(Stream os, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            os.Write(b, 0, b.Length);
        }
    }

    public class PdfName : PdfObject
    {
        public static readonly PdfName ACROFORM = new PdfName("AcroForm");
        public static readonly PdfName ADBE_PKCS7_DETACHED = new PdfName("adbe.pkcs7.detached");
        public static readonly PdfName ADOBE_PPKLITE = new PdfName("Adobe.PPKLite");
        public static readonly PdfName ANNOT = new PdfName("Annot");
        public static readonly PdfName ANNOTS = new PdfName("Annots");
        public static readonly PdfName AP = new PdfName("AP");
        public static readonly PdfName BBOX = new PdfName("BBox");
        public static readonly PdfName BYTERANGE = new PdfName("ByteRange");
        public static readonly PdfName CONTENTS = new PdfName("Contents");
        public static readonly PdfName DATA = new PdfName("Data");
        public static readonly PdfName DOCMDP = new PdfName("DocMDP");
        public static readonly PdfName F = new PdfName("F");
        public static readonly PdfName FIELDS = new PdfName("Fields");
        public static readonly PdfName FILTER = new PdfName("Filter");
        public static readonly PdfName FORM = new PdfName("Form");
        public static readonly PdfName FT = new PdfName("FT");
        public static readonly PdfName H = new PdfName("H");
        public static readonly PdfName ID = new PdfName("ID");
        public static readonly PdfName INFO = new PdfName("Info");
        public static readonly PdfName KIDS = new PdfName("Kids");
        public static readonly PdfName LENGTH = new PdfName("Length");
        public static readonly PdfName LOCK = new PdfName("Lock");
        public static readonly PdfName M = new PdfName("M");
        public static readonly PdfName N = new PdfName("N");
        public static readonly PdfName P = new PdfName("P");
        public static readonly PdfName PAGES = new PdfName("Pages");
        public static readonly PdfName PREV = new PdfName("Prev");
        public static readonly PdfName RECT = new PdfName("Rect");
        public static readonly PdfName REFERENCE = new PdfName("Reference");
        public static readonly PdfName ROOT = new PdfName("Root");
        public static readonly PdfName SIG = new PdfName("Sig");
        public static readonly PdfName SIGFLAGS = new PdfName("SigFlags");
        public static readonly PdfName SIGREF = new PdfName("SigRef");
        public static readonly PdfName SIZE = new PdfName("Size");
        public static readonly PdfName SUBFILTER = new PdfName("SubFilter");
        public static readonly PdfName SUBTYPE = new PdfName("Subtype");
        public static readonly PdfName T = new PdfName("T");
        public static readonly PdfName TRANSFORMMETHOD = new PdfName("TransformMethod");
        public static readonly PdfName TRANSFORMPARAMS = new PdfName("TransformParams");
        public static readonly PdfName TYPE = new PdfName("Type");
        public static readonly PdfName V = new PdfName("V");
        public static readonly PdfName WIDGET = new PdfName("Widget");
        public static readonly PdfName XOBJECT = new PdfName("XObject");

        private readonly string name;

        public PdfName(string name)
        {
            this.name = name;
        }

        public override void ToPdf(Stream os)
        {
            var sb = new StringBuilder("/");
            foreach (byte c in Encoding.UTF8.GetBytes(name))
            {
                sb.Append(c < 33 || c > 126 || "#()<>[]{}/%".IndexOf((char)c) >= 0 ? "#" + c.ToString("X2") : ((char)c).ToString());
            }
            Write(os, sb.ToString());
        }

        public override bool Equals(object obj)
        {
            return obj is PdfName other && other.name == name;
        }

        public override int GetHashCode()
        {
            return name.GetHashCode();
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class PdfNumber : PdfObject
    {
        internal readonly double value;

        public PdfNumber(double value)
        {
            this.value = value;
        }

        public int IntValue => (int)value;

        public override void ToPdf(Stream os)
        {
            Write(os, value.ToString("0.######", CultureInfo.InvariantCulture));
        }
    }

    public class PdfString : PdfObject
    {
        private readonly byte[] bytes;
        private bool hexWriting;

        public PdfString(string value)
        {
            bytes = value.Any(c => c > 255) ? new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(value)).ToArray() : Encoding.Latin1.GetBytes(value);
        }

        public PdfString(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public PdfString SetHexWriting(bool hexWriting)
        {
            this.hexWriting = hexWriting;
            return this;
        }

        public string ToUnicodeString()
        {
            // Bytes without the FE FF mark decode as Latin-1 here, while iTextSharp decodes them
            // as PDFDocEncoding, which differs for some control and high codes.
            return bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2) : Encoding.Latin1.GetString(bytes);
        }

        public override void ToPdf(Stream os)
        {
            if (hexWriting)
            {
                Write(os, "<" + System.Convert.ToHexString(bytes) + ">");
                return;
            }
            os.WriteByte((byte)'(');
            foreach (byte b in bytes)
            {
                // Only parentheses, backslash and carriage return are escaped here. iTextSharp's
                // string escaping also turns line feed, tab, backspace and form feed into
                // backslash sequences.
                if (b == '(' || b == ')' || b == '\\' || b == '\r')
                {
                    os.WriteByte((byte)'\\');
                }
                os.WriteByte(b == '\r' ? (byte)'r' : b);
            }
            os.WriteByte((byte)')');
        }
    }

    public class PdfArray : PdfObject
    {
        internal readonly List<PdfObject> items = new List<PdfObject>();

        public PdfArray()
        {
        }

        public PdfArray(int[] values)
        {
            foreach (int v in values)
            {
                items.Add(new PdfNumber(v));
            }
        }

        public bool Add(PdfObject obj)
        {
            items.Add(obj);
            return true;
        }

        public override void ToPdf(Stream os)
        {
            Write(os, "[");
            foreach (PdfObject item in items)
            {
                item.ToPdf(os);
                Write(os, " ");
            }
            Write(os, "]");
        }
    }

    public class PdfDictionary : PdfObject
    {
        internal readonly Dictionary<PdfName, PdfObject> hashMap = new Dictionary<PdfName, PdfObject>();

        public void Put(PdfName key, PdfObject value)
        {
            if (value == null)
            {
                hashMap.Remove(key);
            }
            else
            {
                hashMap[key] = value;
            }
        }

        public PdfObject Get(PdfName key)
        {
            return hashMap.TryGetValue(key, out PdfObject value) ? value : null;
        }

        public PdfDictionary GetAsDict(PdfName key)
        {
            return PdfReader.GetPdfObjectRelease(Get(key)) as PdfDictionary;
        }

        internal PdfArray GetAsArray(PdfName key)
        {
            return PdfReader.GetPdfObjectRelease(Get(key)) as PdfArray;
        }

        public int Size => hashMap.Count;

        public override void ToPdf(Stream os)
        {
            Write(os, "<<");
            foreach (KeyValuePair<PdfName, PdfObject> entry in hashMap)
            {
                entry.Key.ToPdf(os);
                Write(os, " ");
                entry.Value.ToPdf(os);
            }
            Write(os, ">>");
        }
    }

    public class PdfIndirectReference : PdfObject
    {
        internal readonly long number;
        internal readonly int generation;
        // The document that holds the object, or null for an object this update adds.
        internal readonly PdfReader reader;

        internal PdfIndirectReference(long number, int generation, PdfReader reader)
        {
            this.number = number;
            this.generation = generation;
            this.reader = reader;
        }

        public override void ToPdf(Stream os)
        {
            Write(os, number + " " + generation + " R");
        }
    }

    public class PdfIndirectObject
    {
        internal readonly PdfObject obj;

        internal PdfIndirectObject(PdfIndirectReference reference, PdfObject obj)
        {
            IndirectReference = reference;
            this.obj = obj;
        }

        public PdfIndirectReference IndirectReference { get; }
    }

    public class PdfLiteral : PdfObject
    {
        private readonly byte[] bytes;

        public PdfLiteral(string text)
        {
            bytes = Encoding.ASCII.GetBytes(text);
        }

        public PdfLiteral(int size)
        {
            bytes = Enumerable.Repeat((byte)' ', size).ToArray();
        }

        public long Position { get; private set; }

        public int PosLength => bytes.Length;

        public override void ToPdf(Stream os)
        {
            Position = os.Position;
            os.Write(bytes, 0, bytes.Length);
        }
    }

    // A form XObject with an empty content stream.
    public class PdfTemplate : PdfDictionary
    {
        public PdfIndirectReference IndirectReference => IndRef;

        public override void ToPdf(Stream os)
        {
            Put(PdfName.LENGTH, new PdfNumber(0));
            base.ToPdf(os);
            Write(os, "\nstream\n\nendstream");
        }
    }

    public class PdfAnnotation : PdfDictionary
    {
        public static readonly PdfName APPEARANCE_NORMAL = PdfName.N;

        public int Page { get; set; }

        public int Flags
        {
            set { Put(PdfName.F, new PdfNumber(value)); }
        }

        public void SetAppearance(PdfName ap, PdfTemplate template)
        {
            PdfDictionary dic = GetAsDict(PdfName.AP) ?? new PdfDictionary();
            dic.Put(ap, template.IndirectReference);
            Put(PdfName.AP, dic);
        }
    }

    public class PdfFormField : PdfAnnotation
    {
        /// <summary>
        /// The writer argument is ignored in this stub, while iTextSharp builds the field on that
        /// writer.
        /// </summary>
        public static PdfFormField CreateSignature(PdfStamperImp writer)
        {
            PdfFormField field = new PdfFormField();
            field.Put(PdfName.TYPE, PdfName.ANNOT);
            field.Put(PdfName.FT, PdfName.SIG);
            return field;
        }

        public string FieldName
        {
            set { Put(PdfName.T, value == null ? null : new PdfString(value)); }
        }

        public void SetWidget(Rectangle rect, PdfName highlight)
        {
            Put(PdfName.SUBTYPE, PdfName.WIDGET);
            PdfArray r = new PdfArray();
            foreach (float v in new[] { rect.Left, rect.Bottom, rect.Right, rect.Top })
            {
                r.Add(new PdfNumber(v));
            }
            Put(PdfName.RECT, r);
            Put(PdfName.H, highlight);
        }
    }

    public class ByteBuffer : MemoryStream
    {
        public ByteBuffer Append(char c)
        {
            WriteByte((byte)c);
            return this;
        }

        public ByteBuffer Append(long n)
        {
            PdfObject.Write(this, n.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public byte[] Buffer => GetBuffer();

        public int Size => (int)Length;
    }
}
