/*
 * Prepares and completes detached PDF signatures in two passes. GenerateHash opens each document
 * with a signing stamper, reserves a hex /Contents gap and builds CMS signed attributes over the
 * digest of the byte range. It stores, in parallel lists, the prepared PDF, the encoded attributes
 * and the Base64 digest of those attributes for an external signer. AppendSignautre takes the
 * signatures in the same order, wraps each one in a SignedData, with a timestamp token when tsa is
 * set, and writes its hex into the reserved gap of a copy of each prepared document. GenerateHash
 * must therefore run, with certificates already set, before AppendSignautre.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Time = Org.BouncyCastle.Asn1.Cms.Time;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace lib.rssp.exsig.pdf
{
    #region PDF Profile Class
    public class PdfProfile : Profile
    {
        public int page = 1;
        [JsonIgnore]
        public Rectangle rectangle;
        public string fieldName;
        [JsonIgnore]
        public List<SignaturePosition> sigPosList;
        public int[] pagesForInitials;

        public PdfProfile(PdfForm form, Algorithm algorithm) : base(algorithm)
        {
            // Copies the name and flags of the form's attribute onto the base profile. Later, tsa
            // decides whether a timestamp token is requested and revocation decides whether CRLs
            // are embedded.
            FormAttribute attribute = FormAttribute.Load(form);
            name = attribute.name;
            tsa = attribute.tsa;
            revocation = attribute.revocation;
            lta = attribute.lta;
        }

        // Without a visible signature the signature is invisible.
        public void SetVisibleSignature(int page, Rectangle rectangle)
        {
            this.page = page;
            this.rectangle = rectangle;
        }

        // When the document already has an empty signature field of this name, the signature goes into it.
        public void SetFieldName(string fieldName)
        {
            this.fieldName = fieldName;
        }

        public void SetSigPosList(List<SignaturePosition> sigPosList)
        {
            this.sigPosList = sigPosList;
        }

        public void SetPagesForInitials(int[] pagesForInitials)
        {
            this.pagesForInitials = pagesForInitials;
        }

        public override void GenerateHash(List<byte[]> dataToBeSign)
        {
            try
            {
                // Only the first certificate is parsed here. It must be the signer, because its
                // hash goes into the signing-certificate attribute.
                X509Certificate signer = new X509CertificateParser().ReadCertificate(certificates[0]);
                // new DateTime reads the value as ticks and gives it an unspecified kind, so
                // ToUniversalTime converts it as local time. The same value feeds both /M and the
                // signing-time attribute, so the two always agree.
                DateTime signingTime = new DateTime(timeMillis).ToUniversalTime();
                foreach (byte[] data in dataToBeSign)
                {
                    PdfReader reader = new PdfReader(data);
                    MemoryStream os = new MemoryStream();
                    // os is read only after appearance.Close, when it holds the finished document.
                    PdfStamperEx stamper = PdfStamperEx.CreateSignature(reader, os, '\0', true);
                    PdfSignatureAppearanceEx appearance = (PdfSignatureAppearanceEx)stamper.SignatureAppearance;
                    // An existing empty field with this name is reused. Otherwise a new field is
                    // placed on page; a null rectangle becomes the zero-size Rectangle(0, 0).
                    if (fieldName != null && reader.AcroFields.DoesSignatureFieldExist(fieldName))
                    {
                        appearance.SetVisibleSignature(fieldName);
                    }
                    else
                    {
                        appearance.SetVisibleSignature(rectangle ?? new Rectangle(0, 0), page, fieldName);
                    }
                    if (sigPosList != null)
                    {
                        appearance.SetSigPosList(sigPosList);
                    }
                    appearance.SetPagesForInitials(pagesForInitials);

                    PdfDictionary dic = new PdfDictionary();
                    dic.Put(PdfName.TYPE, PdfName.SIG);
                    dic.Put(PdfName.FILTER, PdfName.ADOBE_PPKLITE);
                    dic.Put(PdfName.SUBFILTER, PdfName.ADBE_PKCS7_DETACHED);
                    dic.Put(PdfName.M, new PdfString(signingTime.ToString("'D:'yyyyMMddHHmmss'Z'")));
                    appearance.CryptoDictionary = dic;
                    // Reserves 8192 bytes for the CMS plus tsaSize and ltvSize of headroom.
                    // /Contents takes two hex digits per byte plus the angle brackets, so with no
                    // headroom the reservation is 16386 bytes.
                    int size = 8192 + tsaSize + ltvSize;
                    // PreClose fixes the /ByteRange around the gap, so the range stream hashed
                    // below already leaves /Contents out.
                    appearance.PreClose(new Dictionary<PdfName, int> { { PdfName.CONTENTS, size * 2 + 2 } });

                    // The signing-certificate-v2 entry holds a SHA-256 hash of the signer
                    // certificate whatever algorithm is set, since an EssCertIDv2 built from a
                    // hash alone defaults to SHA-256.
                    Asn1EncodableVector attributes = new Asn1EncodableVector(
                        new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                        new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(Digest().ComputeHash(appearance.GetRangeStream())))),
                        new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(signingTime))),
                        new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(new[] { new EssCertIDv2(SHA256.HashData(signer.GetEncoded())) }))));
                    if (revocation)
                    {
                        // Each entry of crls must be a DER CertificateList. A malformed one
                        // throws, and the catch below wraps the error.
                        CertificateList[] crlValues = crls.Select(c => CertificateList.GetInstance(Asn1Object.FromByteArray(c))).ToArray();
                        attributes.Add(new Attribute(new DerObjectIdentifier("1.2.840.113583.1.1.8"), new DerSet(new RevocationValues(crlValues, null, null))));
                    }
                    // These exact DER bytes are hashed and signed. They are kept in otherList so
                    // AppendSignautre reuses them rather than re-encoding, which could change the
                    // signed bytes.
                    byte[] signedAttributes = new DerSet(attributes).GetEncoded(Asn1Encodable.Der);
                    // The external signer receives the digest of the signed attributes, not the
                    // digest of the document.
                    hashList.Add(Utils.ToBase64String(Digest().ComputeHash(signedAttributes)));

                    PdfDictionary update = new PdfDictionary();
                    // This exactly fills the reservation: size zero bytes print as 2*size hex
                    // digits plus '<' and '>'.
                    update.Put(PdfName.CONTENTS, new PdfString(new byte[size]).SetHexWriting(true));
                    appearance.Close(update);
                    // hashList, tempDataList and otherList each grow by one entry per document, so
                    // index i refers to the same document in all three.
                    tempDataList.Add(os.ToArray());
                    otherList.Add(signedAttributes);
                }
            }
            catch (Exception e)
            {
                // A failure on any document becomes one wrapped exception. Entries already added
                // for earlier documents stay in the lists.
                throw new Exception("Can't prepare PDF document", e);
            }
        }

        public override List<byte[]> AppendSignautre(List<string> signatureList)
        {
            X509CertificateParser parser = new X509CertificateParser();
            // certificates[0] is the signer. The whole list goes into the SignedData certificate
            // set in the given order.
            List<X509Certificate> chain = certificates.Select(c => parser.ReadCertificate(c)).ToList();
            AlgorithmIdentifier digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(algorithmAttr.oid), DerNull.Instance);
            List<byte[]> output = new List<byte[]>();
            // The loop runs over tempDataList, so signatureList needs at least that many entries,
            // in the same order. Extra signatures are ignored.
            for (int i = 0; i < tempDataList.Count; i++)
            {
                byte[] signature = Utils.ParseBase64String(signatureList[i]);
                // The signature algorithm is fixed to rsaEncryption, so each signature must be RSA
                // PKCS#1. Unsigned attributes hold only the timestamp token, and are null when tsa
                // is off.
                SignerInfo signerInfo = new SignerInfo(
                    new SignerIdentifier(new IssuerAndSerialNumber(chain[0].IssuerDN, chain[0].SerialNumber)),
                    digestAlgorithm, (Asn1Set)Asn1Object.FromByteArray(otherList[i]),
                    new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                    new DerOctetString(signature), tsa ? new DerSet(GetTimeStampToken(signature)) : null);
                // The content is detached: the ContentInfo has type data but no content, and no
                // CRL set is attached.
                SignedData signedData = new SignedData(new DerSet(digestAlgorithm), new ContentInfo(CmsObjectIdentifiers.Data, null),
                    new DerSet(chain.Select(c => (Asn1Encodable)c.CertificateStructure).ToArray()), null, new DerSet(signerInfo));
                string cms = Convert.ToHexString(new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der));

                // The reserved /Contents is the gap between the first and second part of /ByteRange.
                byte[] pdf = (byte[])tempDataList[i].Clone();
                // Working on a clone leaves tempDataList zero-filled, so a later call starts from
                // the same empty gap.
                string text = Encoding.ASCII.GetString(pdf);
                int start = text.IndexOf('[', text.LastIndexOf("/ByteRange", StringComparison.Ordinal)) + 1;
                long[] range = text.Substring(start, text.IndexOf(']', start) - start).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
                // The gap is range[2] minus range[1] bytes, less the two brackets. With size 8192
                // that leaves 16384 hex digits, so a CMS longer than 8192 bytes fails here instead
                // of overwriting the second signed part.
                if (cms.Length > range[2] - range[1] - 2)
                {
                    throw new Exception("Not enough space reserved for the signature");
                }
                // Writes just after the '<'; the zero hex digits left over act as padding.
                Encoding.ASCII.GetBytes(cms).CopyTo(pdf, range[1] + 1);
                output.Add(pdf);
            }
            return output;
        }

        // An RFC 3161 token over the signature value, from the TSA at tsaData[0].
        private Attribute GetTimeStampToken(byte[] signature)
        {
            try
            {
                TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
                // Asks the TSA to include its certificate in the token.
                generator.SetCertReq(true);
                // The imprint is the digest of the signature value under the profile's algorithm,
                // and the nonce is the current local tick count.
                TimeStampRequest request = generator.Generate(algorithmAttr.oid, Digest().ComputeHash(signature), BigInteger.ValueOf(DateTime.Now.Ticks));
                byte[] response;
                using (MyWebClient client = new MyWebClient())
                {
                    client.Headers.Add("Content-Type", "application/timestamp-query");
                    // Basic authentication is sent only when tsaData[1] is not null, built from
                    // tsaData[1] and tsaData[2] joined by a colon.
                    if (tsaData[1] != null)
                    {
                        client.Headers.Add("Authorization", "Basic " + Utils.Base64Encode(tsaData[1] + ":" + tsaData[2]));
                    }
                    response = client.UploadData(tsaData[0], request.GetEncoded());
                }
                TimeStampResponse timeStampResponse = new TimeStampResponse(response);
                // Validate checks that the returned token matches this request, for example its
                // imprint and nonce. A refused request yields no token, which is reported with its
                // status text below.
                timeStampResponse.Validate(request);
                if (timeStampResponse.TimeStampToken == null)
                {
                    throw new Exception("No token: " + timeStampResponse.GetStatusString());
                }
                return new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(timeStampResponse.TimeStampToken.GetEncoded())));
            }
            catch (Exception e)
            {
                throw new Exception("Can't get timestamp token", e);
            }
        }

        private HashAlgorithm Digest()
        {
            // Utils.OIDMap turns the attribute's OID into the name passed to HashAlgorithm.Create.
            // A new instance is made on every call.
            return HashAlgorithm.Create(Utils.OIDMap[algorithmAttr.oid]);
        }
    }
    #endregion
}
