// Stand-in for iTextSharp 5.5.13, which no registry here serves: only the members this project calls.
// PdfPig reads the file; only the objects that signing touches become this stand-in's own classes.
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly byte[] bytes;
        internal readonly long startxref;
        internal readonly List<PdfIndirectReference> pageRefs = new List<PdfIndirectReference>();
        private readonly PdfDocument document;
        private readonly Dictionary<long, PdfObject> objects = new Dictionary<long, PdfObject>();
        private AcroFields acroFields;

        public PdfReader(byte[] pdfIn)
        {
            bytes = pdfIn;
            document = PdfDocument.Open(pdfIn);
            string tail = System.Text.Encoding.ASCII.GetString(pdfIn, Math.Max(0, pdfIn.Length - 1024), Math.Min(1024, pdfIn.Length));
            // The offset comes only from the text after the last "startxref" in the final 1024
            // bytes, and long.Parse throws if that text is missing or not a number, where
            // iTextSharp falls back to rebuilding the cross-reference table.
            startxref = long.Parse(tail.Substring(tail.LastIndexOf("startxref", StringComparison.Ordinal) + 9).Trim().Split('\n', '\r')[0]);
            var trailer = document.Structure.Trailer;
            // Only Root, Size, Info and ID are carried over, unlike iTextSharp, whose trailer
            // keeps every key of the file's trailer, Encrypt and Prev among them.
            Trailer = new PdfDictionary();
            Trailer.Put(PdfName.ROOT, new PdfIndirectReference(trailer.Root.ObjectNumber, trailer.Root.Generation, this));
            Trailer.Put(PdfName.SIZE, new PdfNumber(trailer.Size));
            Trailer.Put(PdfName.INFO, trailer.Info == null ? null : Convert(trailer.Info));
            if (trailer.Identifier != null && trailer.Identifier.Count > 0)
            {
                PdfArray id = new PdfArray();
                foreach (IToken token in trailer.Identifier)
                {
                    id.Add(Convert(token));
                }
                Trailer.Put(PdfName.ID, id);
            }
            Catalog = (PdfDictionary)GetPdfObjectRelease(Trailer.Get(PdfName.ROOT));
            AddPages(Catalog.Get(PdfName.PAGES));
        }

        public PdfDictionary Trailer { get; }

        public PdfDictionary Catalog { get; }

        public AcroFields AcroFields => acroFields ?? (acroFields = new AcroFields(this));

        internal PdfDictionary GetPageN(int page)
        {
            return (PdfDictionary)GetPdfObjectRelease(pageRefs[page - 1]);
        }

        public static PdfObject GetPdfObjectRelease(PdfObject obj)
        {
            if (obj is PdfIndirectReference r && r.reader != null)
            {
                if (!r.reader.objects.TryGetValue(r.number, out PdfObject value))
                {
                    value = r.reader.Convert(r.reader.document.Structure.GetObject(new IndirectReference(r.number, r.generation)).Data);
                    value.IndRef = r;
                    r.reader.objects[r.number] = value;
                }
                return value;
            }
            return obj;
        }

        private void AddPages(PdfObject node)
        {
            PdfDictionary dic = (PdfDictionary)GetPdfObjectRelease(node);
            PdfArray kids = dic.GetAsArray(PdfName.KIDS);
            if (kids == null)
            {
                pageRefs.Add((PdfIndirectReference)node);
                return;
            }
            foreach (PdfObject kid in kids.items)
            {
                AddPages(kid);
            }
        }

        private PdfObject Convert(IToken token)
        {
            switch (token)
            {
                case NameToken n:
                    return new PdfName(n.Data);
                case NumericToken n:
                    return new PdfNumber(n.Data);
                case StringToken s:
                    return new PdfString(s.GetBytes());
                case HexToken h:
                    return new PdfString(h.Bytes.ToArray()).SetHexWriting(true);
                case BooleanToken b:
                    return new PdfLiteral(b.Data ? "true" : "false");
                case NullToken _:
                    return new PdfLiteral("null");
                case IndirectReferenceToken r:
                    return new PdfIndirectReference(r.Data.ObjectNumber, r.Data.Generation, this);
                case ArrayToken a:
                    PdfArray array = new PdfArray();
                    foreach (IToken item in a.Data)
                    {
                        array.Add(Convert(item));
                    }
                    return array;
                case DictionaryToken d:
                    PdfDictionary dic = new PdfDictionary();
                    foreach (KeyValuePair<string, IToken> entry in d.Data)
                    {
                        dic.Put(new PdfName(entry.Key), Convert(entry.Value));
                    }
                    return dic;
                default:
                    // Stream objects, among other tokens, end here, while iTextSharp reads streams
                    // as PRStream objects.
                    throw new NotSupportedException("The stand-in does not rewrite a " + token.GetType().Name);
            }
        }
    }

    public class AcroFields
    {
        private readonly Dictionary<string, Item> fields = new Dictionary<string, Item>();
        private readonly Dictionary<long, int> annotPages = new Dictionary<long, int>();

        internal AcroFields(PdfReader reader)
        {
            for (int page = 1; page <= reader.pageRefs.Count; page++)
            {
                PdfArray annots = reader.GetPageN(page).GetAsArray(PdfName.ANNOTS);
                foreach (PdfIndirectReference annot in annots?.items.OfType<PdfIndirectReference>() ?? Enumerable.Empty<PdfIndirectReference>())
                {
                    annotPages[annot.number] = page;
                }
            }
            PdfArray list = reader.Catalog.GetAsDict(PdfName.ACROFORM)?.GetAsArray(PdfName.FIELDS);
            foreach (PdfObject field in list?.items ?? new List<PdfObject>())
            {
                AddField(field, "");
            }
        }

        private void AddField(PdfObject obj, string prefix)
        {
            PdfDictionary field = (PdfDictionary)PdfReader.GetPdfObjectRelease(obj);
            string name = prefix + ((PdfString)field.Get(PdfName.T))?.ToUnicodeString();
            List<PdfDictionary> kids = field.GetAsArray(PdfName.KIDS)?.items.Select(k => (PdfDictionary)PdfReader.GetPdfObjectRelease(k)).ToList();
            if (kids != null && kids.Any(k => k.Get(PdfName.T) != null))
            {
                foreach (PdfDictionary kid in kids)
                {
                    AddField(kid.IndRef ?? (PdfObject)kid, name + ".");
                }
                return;
            }
            Item item = new Item(field);
            item.widgets.AddRange(kids ?? new List<PdfDictionary> { field });
            fields[name] = item;
        }

        internal bool HasField(string name)
        {
            return fields.ContainsKey(name);
        }

        // Only a signature field that holds no signature yet.
        public bool DoesSignatureFieldExist(string name)
        {
            return name != null && fields.TryGetValue(name, out Item item) && PdfName.SIG.Equals(item.field.Get(PdfName.FT)) && item.field.Get(PdfName.V) == null;
        }

        public Item GetFieldItem(string name)
        {
            return fields.TryGetValue(name, out Item item) ? item : null;
        }

        internal int GetPage(PdfDictionary widget)
        {
            return widget.IndRef != null && annotPages.TryGetValue(widget.IndRef.number, out int page) ? page : 1;
        }

        public class Item
        {
            internal readonly PdfDictionary field;
            internal readonly List<PdfDictionary> widgets = new List<PdfDictionary>();

            internal Item(PdfDictionary field)
            {
                this.field = field;
            }

            public PdfDictionary GetWidget(int idx)
            {
                return widgets[idx];
            }
        }
    }
}
