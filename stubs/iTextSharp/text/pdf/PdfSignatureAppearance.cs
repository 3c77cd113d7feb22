// Stand-in for iTextSharp 5.5.13, which no registry here serves: only the members this project calls.
// The appearance is blank: no text or image is drawn into it.
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text.error_messages;

namespace iTextSharp.text.pdf
{
    public class PdfSignatureAppearance
    {
        private PdfStamper stamper;
        private PdfStamperImp writer;
        private bool preClosed;
        private Dictionary<PdfName, PdfLiteral> exclusionLocations;
        private PdfDictionary cryptoDictionary;
        private int certificationLevel;
        private long[] range;
        private byte[] bout;
        private ByteBuffer sigout;
        private int boutLen;
        private string tempFile;
        private FileStream raf;
        private string fieldName;
        private Rectangle pageRect;
        private PdfTemplate appearance;

        public PdfSignatureAppearance(PdfStamperImp writer)
        {
            this.writer = writer;
        }

        public string FieldName => fieldName;

        public PdfDictionary FieldLockDict { get; set; }

        public int Page { get; private set; } = 1;

        public Rectangle PageRect => pageRect;

        public PdfDictionary CryptoDictionary
        {
            get { return cryptoDictionary; }
            set { cryptoDictionary = value; }
        }

        public ByteBuffer Sigout
        {
            get { return sigout; }
            set { sigout = value; }
        }

        public Stream Originalout { get; set; }

        public bool IsInvisible()
        {
            return pageRect == null || pageRect.Width == 0 || pageRect.Height == 0;
        }

        // A null name takes the first free name of the form Signature1, Signature2, ...
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            AcroFields af = writer.GetAcroFields();
            // Unlike iTextSharp, this stub does not reject a name that contains a dot, and it
            // keeps the rectangle as given instead of normalizing it.
            if (fieldName != null && af.HasField(fieldName))
            {
                throw new ArgumentException(MessageLocalization.GetComposedMessage("the.field.1.already.exists", fieldName));
            }
            for (int i = 1; fieldName == null; i++)
            {
                fieldName = af.HasField("Signature" + i) ? null : "Signature" + i;
            }
            this.fieldName = fieldName;
            this.pageRect = pageRect;
            Page = page;
        }

        // An existing signature field that holds no signature yet.
        public void SetVisibleSignature(string fieldName)
        {
            AcroFields af = writer.GetAcroFields();
            if (!af.DoesSignatureFieldExist(fieldName))
            {
                throw new ArgumentException(MessageLocalization.GetComposedMessage("the.field.1.does.not.exist.or.is.not.an.empty.signature.field", fieldName));
            }
            PdfDictionary widget = af.GetFieldItem(fieldName).GetWidget(0);
            PdfArray r = widget.GetAsArray(PdfName.RECT);
            float[] v = new float[4];
            for (int i = 0; i < 4 && r != null; i++)
            {
                v[i] = (float)((PdfNumber)r.items[i]).value;
            }
            this.fieldName = fieldName;
            pageRect = new Rectangle(Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3]));
            Page = af.GetPage(widget);
        }

        public PdfTemplate GetAppearance()
        {
            if (appearance == null)
            {
                appearance = new PdfTemplate();
                appearance.Put(PdfName.TYPE, PdfName.XOBJECT);
                appearance.Put(PdfName.SUBTYPE, PdfName.FORM);
                Rectangle r = IsInvisible() ? new Rectangle(0, 0) : pageRect;
                appearance.Put(PdfName.BBOX, new PdfArray(new[] { 0, 0, (int)r.Width, (int)r.Height }));
                writer.AddToBody(appearance);
            }
            return appearance;
        }

        // A FieldMDP reference in the signature dictionary: the lock's Action and Fields are its
        // transform parameters.
        private void AddFieldMDP(PdfDictionary crypto, PdfDictionary fieldLock)
        {
            PdfDictionary param = new PdfDictionary();
            foreach (KeyValuePair<PdfName, PdfObject> entry in fieldLock.hashMap)
            {
                param.Put(entry.Key, entry.Value);
            }
            param.Put(PdfName.TYPE, PdfName.TRANSFORMPARAMS);
            param.Put(PdfName.V, new PdfName("1.2"));
            PdfDictionary fieldmdp = new PdfDictionary();
            fieldmdp.Put(PdfName.TRANSFORMMETHOD, new PdfName("FieldMDP"));
            fieldmdp.Put(PdfName.TYPE, PdfName.SIGREF);
            fieldmdp.Put(PdfName.TRANSFORMPARAMS, param);
            fieldmdp.Put(PdfName.DATA, writer.reader.Trailer.Get(PdfName.ROOT));
            PdfArray types = crypto.GetAsArray(PdfName.REFERENCE);
            if (types == null)
            {
                types = new PdfArray();
                crypto.Put(PdfName.REFERENCE, types);
            }
            types.Add(fieldmdp);
        }

        public virtual void PreClose(Dictionary<PdfName, int> exclusionSizes)
        {
            // In iTextSharp, PreClose reserves space for the excluded entries and lays out the
            // whole document; this stub always throws.
            throw new NotSupportedException("The stand-in prepares a signature only through PdfSignatureAppearanceEx");
        }

        // The bytes that the byte range covers.
        public Stream GetRangeStream()
        {
            MemoryStream ms = new MemoryStream();
            for (int i = 0; i < range.Length; i += 2)
            {
                ms.Write(bout, (int)range[i], (int)range[i + 1]);
            }
            ms.Position = 0;
            return ms;
        }

        // Writes each entry into its reserved place, then the whole document to Originalout.
        public void Close(PdfDictionary update)
        {
            foreach (KeyValuePair<PdfName, PdfObject> entry in update.hashMap)
            {
                PdfLiteral lit = exclusionLocations[entry.Key];
                ByteBuffer bf = new ByteBuffer();
                entry.Value.ToPdf(bf);
                if (bf.Size > lit.PosLength)
                {
                    throw new ArgumentException(MessageLocalization.GetComposedMessage("the.key.1.is.too.big.is.2.reserved.3", entry.Key, bf.Size, lit.PosLength));
                }
                Array.Copy(bf.Buffer, 0, bout, lit.Position, bf.Size);
            }
            if (update.Size != exclusionLocations.Count)
            {
                throw new ArgumentException(MessageLocalization.GetComposedMessage("the.update.dictionary.has.less.keys.than.required"));
            }
            Originalout.Write(bout, 0, boutLen);
        }
    }
}
