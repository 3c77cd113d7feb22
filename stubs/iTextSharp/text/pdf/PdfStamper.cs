// Stand-in for iTextSharp 5.5.13, which no registry here serves: only the members this project calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace iTextSharp.text.pdf
{
    public class PdfStamper
    {
        protected PdfStamperImp stamper;
        protected PdfSignatureAppearance sigApp;
        protected internal bool hasSignature;

        // Always an incremental update: the original bytes stay as they are.
        public PdfStamper(PdfReader reader, Stream os, char pdfVersion, bool append)
        {
            // pdfVersion and append are not used, whereas iTextSharp with append set to false
            // writes a complete new file instead of appending to the old one.
            stamper = new PdfStamperImp(reader, os);
        }

        public PdfSignatureAppearance SignatureAppearance => sigApp;

        public IDictionary<string, string> MoreInfo { get; set; }

        // This stand-in keeps no LTV data, so there is nothing to merge.
        internal void MergeVerification()
        {
        }
    }

    public class PdfStamperImp
    {
        internal PdfReader reader;
        private readonly Stream os;
        private readonly List<PdfIndirectObject> body = new List<PdfIndirectObject>();
        private long nextNumber;

        internal PdfStamperImp(PdfReader reader, Stream os)
        {
            this.reader = reader;
            this.os = os;
            nextNumber = ((PdfNumber)reader.Trailer.Get(PdfName.SIZE)).IntValue;
        }

        public int SigFlags { get; set; }

        public PdfIndirectReference PdfIndirectReference => new PdfIndirectReference(nextNumber++, 0, null);

        public PdfIndirectObject AddToBody(PdfObject obj)
        {
            return AddToBody(obj, PdfIndirectReference, false);
        }

        public PdfIndirectObject AddToBody(PdfObject obj, PdfIndirectReference reference, bool inObjStm)
        {
            obj.IndRef = reference;
            PdfIndirectObject iobj = new PdfIndirectObject(reference, obj);
            body.Add(iobj);
            return iobj;
        }

        // An object read from the document is written again under its own number; a direct
        // object is written with the object that holds it.
        public void MarkUsed(PdfObject obj)
        {
            if (obj.IndRef != null && !body.Any(b => b.obj == obj))
            {
                body.Add(new PdfIndirectObject(obj.IndRef, obj));
            }
        }

        public PdfIndirectReference GetPageReference(int page)
        {
            return reader.pageRefs[page - 1];
        }

        public AcroFields GetAcroFields()
        {
            return reader.AcroFields;
        }

        public void AddAnnotation(PdfAnnotation annot, int page)
        {
            if (annot.IndRef == null)
            {
                AddToBody(annot);
            }
            if (annot.Get(PdfName.P) == null)
            {
                annot.Put(PdfName.P, GetPageReference(page));
            }
            PdfDictionary pageDic = reader.GetPageN(page);
            AddToArray(pageDic, PdfName.ANNOTS, annot.IndRef);
            if (annot is PdfFormField)
            {
                AddToArray(GetAcroForm(), PdfName.FIELDS, annot.IndRef);
            }
        }

        private PdfDictionary GetAcroForm()
        {
            PdfDictionary acroForm = reader.Catalog.GetAsDict(PdfName.ACROFORM);
            if (acroForm == null)
            {
                acroForm = new PdfDictionary();
                acroForm.Put(PdfName.FIELDS, new PdfArray());
                reader.Catalog.Put(PdfName.ACROFORM, acroForm);
            }
            MarkUsed(acroForm.IndRef == null ? reader.Catalog : acroForm);
            return acroForm;
        }

        // Adds ref to the array under key once, and marks what must be written again.
        private void AddToArray(PdfDictionary dic, PdfName key, PdfIndirectReference reference)
        {
            PdfArray array = dic.GetAsArray(key);
            if (array == null)
            {
                array = new PdfArray();
                dic.Put(key, array);
            }
            if (!array.items.OfType<PdfIndirectReference>().Any(r => r.number == reference.number))
            {
                array.Add(reference);
            }
            MarkUsed(array.IndRef == null ? dic : array);
        }

        /// <summary>
        /// moreInfo is ignored here, while iTextSharp merges it into the Info dictionary.
        /// </summary>
        public void Close(IDictionary<string, string> moreInfo)
        {
            if (SigFlags != 0)
            {
                GetAcroForm().Put(PdfName.SIGFLAGS, new PdfNumber(SigFlags));
            }
            ByteBuffer bf = new ByteBuffer();
            bf.Write(reader.bytes, 0, reader.bytes.Length);
            PdfObject.Write(bf, "\n");
            SortedDictionary<long, string> xref = new SortedDictionary<long, string>();
            foreach (PdfIndirectObject iobj in body)
            {
                PdfIndirectReference r = iobj.IndirectReference;
                xref[r.number] = bf.Position.ToString("D10") + " " + r.generation.ToString("D5") + " n \n";
                PdfObject.Write(bf, r.number + " " + r.generation + " obj\n");
                iobj.obj.ToPdf(bf);
                PdfObject.Write(bf, "\nendobj\n");
            }
            long start = bf.Position;
            PdfObject.Write(bf, "xref\n");
            foreach (KeyValuePair<long, string> entry in xref)
            {
                PdfObject.Write(bf, entry.Key + " 1\n" + entry.Value);
            }
            PdfDictionary trailer = new PdfDictionary();
            foreach (KeyValuePair<PdfName, PdfObject> entry in reader.Trailer.hashMap)
            {
                trailer.Put(entry.Key, entry.Value);
            }
            trailer.Put(PdfName.SIZE, new PdfNumber(nextNumber));
            trailer.Put(PdfName.PREV, new PdfNumber(reader.startxref));
            PdfObject.Write(bf, "trailer\n");
            trailer.ToPdf(bf);
            PdfObject.Write(bf, "\nstartxref\n" + start + "\n%%EOF\n");
            bf.WriteTo(os);
        }
    }
}
