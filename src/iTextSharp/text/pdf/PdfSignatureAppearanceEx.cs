/*
 * Prepares a PDF for a signature supplied later: PreClose builds the signature field or fields,
 * reserves space in the signature dictionary, closes the stamper output and then writes the final
 * /ByteRange array into the reserved slot. It extends PdfSignatureAppearance and reaches that
 * class's non-public fields, and the stamper's non-public methods, through reflection, using the
 * private properties at the end and the small wrapper methods near the top. Callers may first call
 * SetSigPosList or SetPagesForInitials, which only take effect when the named field does not exist
 * yet. PreClose runs once per instance, guarded by the base class's preClosed flag.
 */
using iTextSharp.text.error_messages;
using lib.rssp.exsig.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace iTextSharp.text.pdf
{
    internal class PdfSignatureAppearanceEx:PdfSignatureAppearance
    {
        /// <summary>
        /// Extra rectangles, each on its own page, where copies of the new signature field are
        /// placed; starts empty so the loop in PreClose does nothing unless SetSigPosList is
        /// called.
        /// </summary>
        private List<SignaturePosition> sigPosList;
        /// <summary>
        /// When non-null, PreClose adds a single new signature field as an annotation on each of
        /// these pages instead of using sigPosList.
        /// </summary>
        private int[] pagesForInitials;
        public PdfSignatureAppearanceEx(PdfStamperImp writer):base(writer)
        {
            this.sigPosList = new List<SignaturePosition>();
        }
        /// <summary>
        /// Stores pdfStamper in the base class's private stamper field by reflection, so
        /// MergeVerification and the final Close in PreClose work on this stamper rather than on
        /// one the base constructor never received.
        /// </summary>
        public PdfSignatureAppearanceEx(PdfStamperEx pdfStamper, PdfStamperImp writer) : base(writer)
        {
            this.sigPosList = new List<SignaturePosition>();
            typeof(PdfSignatureAppearance).GetField("stamper", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this, pdfStamper);
        }

        /// <summary>
        /// Calls the writer's AddAnnotation by reflection, taking the first instance method with
        /// that name and two parameters, and passes the field and page number through.
        /// </summary>
        private void AddAnnotation(PdfStamperImp writer,PdfFormField field,int page)
        {
            object[] paras = { field, page };
            writer.GetType().GetMethods(BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance).FirstOrDefault(m => m.Name.Equals("AddAnnotation", StringComparison.InvariantCulture) && m.GetParameters().Length == 2).Invoke(writer,paras);
        }
        /// <summary>
        /// Builds the DocMDP signature reference carrying the certification level as /P and points
        /// its /Data at the document catalog taken from the reader's trailer. The result is stored
        /// as a one-element /Reference array in the crypto dictionary.
        /// </summary>
        private void AddDocMDP(PdfDictionary crypto)
        {
            PdfDictionary docmdp = new PdfDictionary();
            PdfDictionary param = new PdfDictionary();
            param.Put(PdfName.P, new PdfNumber(this.certificationLevel));
            param.Put(PdfName.V, new PdfName("1.2"));
            param.Put(PdfName.TYPE, PdfName.TRANSFORMPARAMS);
            docmdp.Put(PdfName.TRANSFORMMETHOD, PdfName.DOCMDP);
            docmdp.Put(PdfName.TYPE, PdfName.SIGREF);
            docmdp.Put(PdfName.TRANSFORMPARAMS, param);
            // For files whose version character is below '6' (before PDF 1.6), the reference also
            // gets /DigestValue, /DigestLocation and /DigestMethod entries.
            if (this.GetPdfVersion(this.writer).Version < '6')
            {
                docmdp.Put(new PdfName("DigestValue"), new PdfString("aa"));
                PdfArray loc = new PdfArray(new int[]
                {
                    0,
                    0
                });
                docmdp.Put(new PdfName("DigestLocation"), loc);
                docmdp.Put(new PdfName("DigestMethod"), new PdfName("MD5"));
            }
            // The stamper's reader is private, so it is read by reflection to get the trailer's
            // /Root reference.
            PdfReader reader = (PdfReader)typeof(PdfStamperImp).GetField("reader", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this.writer);
            docmdp.Put(PdfName.DATA, reader.Trailer.Get(PdfName.ROOT));
            PdfArray array = new PdfArray();
            array.Add(docmdp);
            crypto.Put(PdfName.REFERENCE, array);
        }
        /// <summary>
        /// Delegates to the base class's AddFieldMDP, picked by name only, to add the field-lock
        /// reference for fieldLock.
        /// </summary>
        private void AddFieldMDP(PdfDictionary crypto, PdfDictionary fieldLock)
        {
            object[] paras = { crypto, fieldLock };
            typeof(PdfSignatureAppearance).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name.Equals("AddFieldMDP", StringComparison.InvariantCulture)).Invoke(this, paras);
        }
        /// <summary>
        /// Invokes the writer's Close with the extra info dictionary; this writes the document
        /// body, which fixes the byte positions of the reserved literals.
        /// </summary>
        private void Close(PdfStamperImp writer,IDictionary<string, string> moreInfo)
        {
            object[] paras = { moreInfo };
            writer.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name.Equals("Close", StringComparison.InvariantCulture)).Invoke(writer, paras);
        }

        private AcroFields GetAcroFields(PdfStamperImp writer)
        {
            return (AcroFields)writer.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name.Equals("GetAcroFields", StringComparison.InvariantCulture)).Invoke(writer,null);
        }
        /// <summary>
        /// Finds the writer's version object as the first parameterless instance method whose
        /// return type is PdfVersionImp, then calls it.
        /// </summary>
        private iTextSharp.text.pdf.intern.PdfVersionImp GetPdfVersion(PdfStamperImp writer)
        {
            return writer.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.IgnoreReturn).FirstOrDefault(m => m.ReturnType == typeof(iTextSharp.text.pdf.intern.PdfVersionImp) && m.GetParameters().Length == 0).Invoke(writer, null) as iTextSharp.text.pdf.intern.PdfVersionImp;
        }
        /// <summary>
        /// Runs the stamper's MergeVerification. A failure inside it surfaces as
        /// TargetInvocationException and is rethrown with the real cause as the inner exception.
        /// </summary>
        private void MergeVerification(PdfStamper stamper)
        {
            MethodInfo[] methods = stamper.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            try
            {
                methods.FirstOrDefault(m => m.Name.Equals("MergeVerification", StringComparison.InvariantCulture)).Invoke(stamper, null);

            }
            catch(TargetInvocationException e)
            {
                throw new Exception("Can't merge verification data", e.InnerException);
            }
        }

        /// <summary>
        /// Creates or updates the signature field, fills the crypto dictionary, closes the output
        /// and patches /ByteRange. exclusionSizes maps each key to be left out of the signed bytes
        /// (such as the contents) to the number of bytes to reserve for it.
        /// </summary>
        public override void PreClose(Dictionary<PdfName, int> exclusionSizes)
        {
            if (this.preClosed)
            {
                throw new DocumentException(MessageLocalization.GetComposedMessage("document.already.pre.closed", new object[0]));
            }
            // Verification data is merged before preClosed is set, so if this throws the instance
            // has not been marked as pre-closed.
            MergeVerification(stamper);
            this.preClosed = true;
            AcroFields af = this.GetAcroFields(this.writer);
            string name = this.FieldName;
            PdfIndirectReference refSig = this.writer.PdfIndirectReference;
            // SigFlags 3 sets both AcroForm bits, SignaturesExist and AppendOnly.
            this.writer.SigFlags = 3;
            PdfDictionary fieldLock = null;
            if (af.DoesSignatureFieldExist(name))
            {
                // Reusing an existing field: its first widget is marked as changed and gets the
                // page, the signature value reference and the appearance. An existing /Lock on the
                // widget takes precedence over FieldLockDict.
                PdfDictionary widget = af.GetFieldItem(name).GetWidget(0);
                this.writer.MarkUsed(widget);
                fieldLock = widget.GetAsDict(PdfName.LOCK);
                if (fieldLock == null && this.FieldLockDict != null)
                {
                    widget.Put(PdfName.LOCK, this.writer.AddToBody(this.FieldLockDict).IndirectReference);
                    fieldLock = this.FieldLockDict;
                }
                widget.Put(PdfName.P, this.writer.GetPageReference(this.Page));
                widget.Put(PdfName.V, refSig);
                PdfObject obj = PdfReader.GetPdfObjectRelease(widget.Get(PdfName.F));
                int flags = 0;
                if (obj != null && obj.IsNumber())
                {
                    flags = ((PdfNumber)obj).IntValue;
                }
                // Adds the Locked annotation flag (bit 8) and keeps any flags already present; for
                // example an existing F of 4 (Print) becomes 132.
                flags |= 128;
                widget.Put(PdfName.F, new PdfNumber(flags));
                PdfDictionary ap = new PdfDictionary();
                ap.Put(PdfName.N, this.GetAppearance().IndirectReference);
                widget.Put(PdfName.AP, ap);
            }
            else
            {
                // No field with this name exists, so new fields are created. Flags 132 means Print
                // plus Locked, and an invisible signature gets a zero-size widget.
                if(this.pagesForInitials==null)
                {
                    PdfFormField sigField = PdfFormField.CreateSignature(this.writer);
                    sigField.FieldName = name;
                    sigField.Put(PdfName.V, refSig);
                    sigField.Flags = 132;
                    if (this.FieldLockDict != null)
                    {
                        sigField.Put(PdfName.LOCK, this.writer.AddToBody(this.FieldLockDict).IndirectReference);
                        fieldLock = this.FieldLockDict;
                    }
                    int page = this.Page;
                    if (!this.IsInvisible())
                    {
                        sigField.SetWidget(this.PageRect, null);
                    }
                    else
                    {
                        sigField.SetWidget(new Rectangle(0f, 0f), null);
                    }
                    sigField.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, this.GetAppearance());
                    sigField.Page = page;
                    this.AddAnnotation(this.writer, sigField, page);
                    // Each extra position becomes its own signature field, sharing the same /V,
                    // appearance and lock. Its name joins the base name, an underscore, the page
                    // and the four coordinates with no separators, e.g. "Sig", page 2, rect
                    // (10,20,110,70) gives "Sig_2102011070". Identical entries therefore produce
                    // identical names.
                    foreach(SignaturePosition sigPos in this.sigPosList)
                    {
                        Rectangle pos = sigPos.rectangle;
                        PdfFormField positionField = PdfFormField.CreateSignature(this.writer);
                        positionField.FieldName = name+"_"+sigPos.page+pos.Left+pos.Bottom+pos.Right+pos.Top;
                        positionField.Put(PdfName.V, refSig);
                        positionField.Flags = 132;
                        if (this.FieldLockDict != null)
                        {
                            positionField.Put(PdfName.LOCK, this.writer.AddToBody(this.FieldLockDict).IndirectReference);
                            fieldLock = this.FieldLockDict;
                        }
                        if (!this.IsInvisible())
                        {
                            positionField.SetWidget(sigPos.rectangle, null);
                        }
                        else
                        {
                            positionField.SetWidget(new Rectangle(0f, 0f), null);
                        }
                        positionField.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, this.GetAppearance());
                        positionField.Page = sigPos.page;
                        this.AddAnnotation(this.writer, positionField, sigPos.page);
                    }
                    
                }
                else
                {
                    // One field object is added as an annotation on every listed page, and its /P
                    // is the first listed page. An empty array makes pagesForInitials[0] throw
                    // IndexOutOfRangeException.
                    PdfFormField sigField = PdfFormField.CreateSignature(this.writer);
                    sigField.FieldName = name;
                    sigField.Put(PdfName.V, refSig);
                    sigField.Flags = 132;
                    if (this.FieldLockDict != null)
                    {
                        sigField.Put(PdfName.LOCK, this.writer.AddToBody(this.FieldLockDict).IndirectReference);
                        fieldLock = this.FieldLockDict;
                    }
                    int page = this.Page;
                    if (!this.IsInvisible())
                    {
                        sigField.SetWidget(this.PageRect, null);
                    }
                    else
                    {
                        sigField.SetWidget(new Rectangle(0f, 0f), null);
                    }
                    sigField.SetAppearance(PdfAnnotation.APPEARANCE_NORMAL, this.GetAppearance());
                    sigField.Page = pagesForInitials[0];
                    for (int i = 0; i < pagesForInitials.Length; i++)
                    {
                        this.AddAnnotation(this.writer, sigField, pagesForInitials[i]);
                    }
                }
                
                
            }
            // Each exclusion is a PdfLiteral of fixed byte size put into the crypto dictionary;
            // Close records where it landed so it can be overwritten afterwards. /ByteRange always
            // gets 80 bytes.
            this.exclusionLocations = new Dictionary<PdfName, PdfLiteral>();
            if (this.cryptoDictionary == null)
            {
                throw new DocumentException("No crypto dictionary defined.");
            }
            PdfLiteral lit = new PdfLiteral(80);
            this.exclusionLocations[PdfName.BYTERANGE] = lit;
            this.cryptoDictionary.Put(PdfName.BYTERANGE, lit);
            foreach (KeyValuePair<PdfName, int> entry in exclusionSizes)
            {
                PdfName key = entry.Key;
                lit = new PdfLiteral(entry.Value);
                this.exclusionLocations[key] = lit;
                this.cryptoDictionary.Put(key, lit);
            }
            // Certification (DocMDP) and field locking (FieldMDP) references must be in the crypto
            // dictionary before it is written to the body under refSig.
            if (this.certificationLevel > 0)
            {
                this.AddDocMDP(this.cryptoDictionary);
            }
            if (fieldLock != null)
            {
                this.AddFieldMDP(this.cryptoDictionary, fieldLock);
            }
            this.writer.AddToBody(this.cryptoDictionary, refSig, false);
            if (this.certificationLevel > 0)
            {
                // Certified documents also get /Perms /DocMDP in the catalog pointing at the
                // signature dictionary. The reader is written back into its field after the
                // change.
                PdfDictionary docmdp = new PdfDictionary();
                docmdp.Put(new PdfName("DocMDP"), refSig);
                FieldInfo readerField = typeof(PdfStamperImp).GetField("reader", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField);
                PdfReader reader = (PdfReader)readerField.GetValue(this.writer);
                reader.Catalog.Put(new PdfName("Perms"), docmdp);
                readerField.SetValue(this.writer, reader);
            }
            this.Close(this.writer,this.stamper.MoreInfo);
            // range has two entries per exclusion, including /ByteRange itself: offset 0, then
            // start/end pairs, then a final length. /ByteRange is removed from the map so only the
            // real gaps fill slots 1 to length-2.
            this.range = new long[this.exclusionLocations.Count * 2];
            long byteRangePosition = this.exclusionLocations[PdfName.BYTERANGE].Position;
            this.exclusionLocations.Remove(PdfName.BYTERANGE);
            int idx = 1;
            foreach (PdfLiteral exclusion in this.exclusionLocations.Values)
            {
                long n = exclusion.Position;
                this.range[idx++] = n;
                this.range[idx++] = exclusion.PosLength + n;
            }
            // After sorting the gap boundaries, each odd slot from index 3 becomes a length. For
            // two gaps at a (length la) and b (length lb), range becomes [0, a, a+la, b-a-la,
            // b+lb, total-(b+lb)]. With one gap the loop does nothing.
            Array.Sort<long>(this.range, 1, this.range.Length - 2);
            for (int j = 3; j < this.range.Length - 2; j += 2)
            {
                this.range[j] -= this.range[j - 1];
            }
            // Without a temp file the document is in memory: the last length is computed from the
            // buffer size, and the bracketed text is copied over the reserved /ByteRange literal
            // in bout.
            if (this.tempFile == null)
            {
                this.bout = this.sigout.Buffer;
                this.boutLen = this.sigout.Size;
                this.range[this.range.Length - 1] = this.boutLen - this.range[this.range.Length - 2];
                ByteBuffer bf = new ByteBuffer();
                bf.Append('[');
                for (int k = 0; k < this.range.Length; k++)
                {
                    bf.Append(this.range[k]).Append(' ');
                }
                bf.Append(']');
                Array.Copy(bf.Buffer, 0L, this.bout, byteRangePosition, bf.Size);
                return;
            }
            // With a temp file the same array text is written in place at the /ByteRange position,
            // and the stream is left open in raf.
            try
            {
                this.raf = new FileStream(tempFile, FileMode.Open, FileAccess.ReadWrite);
                long filelength = this.raf.Length;
                this.range[this.range.Length - 1] = filelength - this.range[this.range.Length - 2];
                ByteBuffer bf = new ByteBuffer();
                bf.Append('[');
                for (int l = 0; l < this.range.Length; l++)
                {
                    bf.Append(this.range[l]).Append(' ');
                }
                bf.Append(']');
                this.raf.Seek(byteRangePosition, SeekOrigin.Begin);
                this.raf.Write(bf.Buffer, 0, bf.Size);
            }
            catch (IOException ioe)
            {
                // On an I/O error the stream is closed and the temp file deleted, with any errors
                // from either ignored, before the original exception is rethrown.
                try
                {
                    this.raf.Close();
                }
                catch
                {
                }
                try
                {
                    File.Delete(this.tempFile);
                }
                catch
                {
                }
                throw ioe;
            }
        }
        /// <summary>
        /// Only used by PreClose when the named field does not exist; must be called before
        /// PreClose.
        /// </summary>
        public void SetPagesForInitials(int[] pages)
        {
            this.pagesForInitials = pages;
        }
        /// <summary>
        /// Replaces the list rather than adding to it; passing null makes PreClose's foreach throw
        /// when it creates a new field without pages for initials.
        /// </summary>
        public void SetSigPosList(List<SignaturePosition> sigPosList)
        {
            this.sigPosList = sigPosList;
        }
        /// <summary>
        /// This and the following properties read and write the base class's private fields of the
        /// same name by reflection on each access, so their values are shared with the base class's
        /// own methods.
        /// </summary>
        private bool preClosed
        {
            get
            {
                return (bool)typeof(PdfSignatureAppearance).GetField("preClosed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
            set
            {
                typeof(PdfSignatureAppearance).GetField("preClosed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this, value);
            }
        }
        private PdfStamperImp writer
        {
            get
            {
                return (PdfStamperImp)typeof(PdfSignatureAppearance).GetField("writer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
            set
            {
                typeof(PdfSignatureAppearance).GetField("writer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this, value);
            }
        }
        private PdfStamper stamper
        {
            get
            {
                return (PdfStamper)typeof(PdfSignatureAppearance).GetField("stamper", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
        }
        private Dictionary<PdfName, PdfLiteral> exclusionLocations
        {
            get
            {
                return (Dictionary<PdfName, PdfLiteral>)typeof(PdfSignatureAppearance).GetField("exclusionLocations", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
            set
            {
                typeof(PdfSignatureAppearance).GetField("exclusionLocations", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this, value);
            }
        }
        private PdfDictionary cryptoDictionary
        {
            get
            {
                return (PdfDictionary)typeof(PdfSignatureAppearance).GetField("cryptoDictionary", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
        }
        private int certificationLevel
        {
            get
            {
                return (int)typeof(PdfSignatureAppearance).GetField("certificationLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
        }
        private long[] range
        {
            get
            {
                return (long[])typeof(PdfSignatureAppearance).GetField("range", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
            set
            {
                typeof(PdfSignatureAppearance).GetField("range", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this,value);
            }
        }
        private byte[] bout
        {
            get
            {
                return (byte[])typeof(PdfSignatureAppearance).GetField("bout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
            set
            {
                typeof(PdfSignatureAppearance).GetField("bout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this,value);
            }
        }
        private ByteBuffer sigout
        {
            get
            {
                return (ByteBuffer)typeof(PdfSignatureAppearance).GetField("sigout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
        }
        private int boutLen
        {
            get
            {
                return (int)typeof(PdfSignatureAppearance).GetField("boutLen", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
            set
            {
                typeof(PdfSignatureAppearance).GetField("boutLen", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this,value);
            }
        }
        private string tempFile
        {
            get
            {
                return (string)typeof(PdfSignatureAppearance).GetField("tempFile", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
        }
        private FileStream raf
        {
            get
            {
                return (FileStream)typeof(PdfSignatureAppearance).GetField("raf", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).GetValue(this);
            }
            set
            {
                typeof(PdfSignatureAppearance).GetField("raf", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField).SetValue(this, value);
            }
        }
        
    }
    
}
