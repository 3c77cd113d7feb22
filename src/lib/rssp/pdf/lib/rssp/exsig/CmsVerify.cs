/*
 * Checks a detached CMS signature over the given content and reports, through a VerifyResult, the
 * signer's serial number, the signature form reached, the signer certificate, the digest OID, the
 * signing time and a validity flag. It verifies the single signer against the first certificate of
 * the embedded chain. It then raises the form from CMS to CAdES-B when unsigned attributes and a
 * signing-certificate attribute exist, to CAdES-T when a timestamp validates, and to CAdES-LT when
 * embedded revocation data passes. Errors raised inside these checks are caught and only change
 * the flag, and a "Complete" exception stops the checks early once LT is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using lib.rssp.exsig;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Asn1OctetString = Org.BouncyCastle.Asn1.Asn1OctetString;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Org.BouncyCastle.Ocsp;

namespace lib.rssp.pdf.lib.rssp.exsig
{
    public class CmsVerify
    {
        [Obsolete]
        public VerifyResult VerifySignature(byte[] originalData, byte[] signedData, bool revocationEnabled)
        {
            // The fields stay null unless the step that sets them is reached, so a failed check
            // still returns whatever was learned before it.
            string signingTime = null;
            string signingForm = null;
            string serialNumber = null;
            string digestAlgorithmOid = null;
            X509Certificate signerCertificate = null;
            bool signatureValid = false;
            // Tick 0 means that no signing time was found; a signingTime string is produced only
            // if this value changes.
            DateTime signingDate = new DateTime(0);
            X509Certificate2 x509Certificate;
            try
            {
                // originalData is the detached content and the parser streams it, so Drain must
                // read it fully before Verify can compare digests.
                var sp = new CmsSignedDataParser(new CmsTypedStream(new MemoryStream(originalData)), signedData);
                sp.GetSignedContent().Drain();

                var certStore = sp.GetCertificates("Collection");
                var signers = sp.GetSignerInfos().GetSigners().GetEnumerator();
                
                // Exactly one signer is accepted; none, or more than one, ends verification with
                // signatureValid false.
                if (!signers.MoveNext())
                    throw new Exception("The message does not contain a signature");
                var certChain = new List<X509Certificate>();
                var signerInformation = (SignerInformation) signers.Current;
                if (signers.MoveNext())
                    throw new Exception("The message does contain multiple signatures, which isn't supported");
                // GetMatches(null) returns all embedded certificates; when there are none,
                // signerCertificate stays null.
                if (certStore != null && certStore.GetMatches(null).Count > 0)
                {
                    var certs = new List<byte[]>();
                    var matches = certStore.GetMatches(new AllSelector()).GetEnumerator();
                    while (matches.MoveNext())
                        certs.Add(((X509Certificate) matches.Current).GetEncoded());
                    var parser = new X509CertificateParser();
                    // The first certificate of the list returned by Utils.GetCertChain is taken as
                    // the signer certificate.
                    foreach (var cert in Utils.GetCertChain(certs))
                        certChain.Add(parser.ReadCertificate(cert));
                    signerCertificate = certChain[0];
                }
                // The serial number is recorded even on failure, so the result can still name the
                // signer.
                if (!signerInformation.Verify(signerCertificate))
                {
                    serialNumber = ((X509CertStoreSelector) signerInformation.SignerID).SerialNumber.ToString();
                    throw new Exception("Invalid sigature");
                }
                // Set before the attribute checks; after this point, only the final revocation
                // step or an error other than "Complete" can clear it.
                signatureValid = true;
                signingForm = "CMS";
                digestAlgorithmOid = signerInformation.DigestAlgOid;
                var signedAttributes = signerInformation.SignedAttributes;
                serialNumber = ((X509CertStoreSelector) signerInformation.SignerID).SerialNumber.ToString();
                // Without signed attributes, the form stays CMS and signatureValid stays true.
                if (signedAttributes != null)
                {
                    var signingTimeAttribute = signedAttributes.Get(CmsAttributes.SigningTime);
                    if (signingTimeAttribute != null)
                        signingDate = Time.GetInstance(signingTimeAttribute.AttrValues[0].ToAsn1Object()).Date;
                    

                    var unsignedAttributes = signerInformation.UnsignedAttributes;
                    // The CAdES checks run only when unsigned attributes exist, so a
                    // signing-certificate attribute on its own leaves the form at CMS.
                    if (unsignedAttributes != null)
                    {
                        if (signedAttributes.Get(PkcsObjectIdentifiers.IdAASigningCertificate) != null)
                            signingForm = "CAdES-B";
                        if (signedAttributes.Get(PkcsObjectIdentifiers.IdAASigningCertificateV2) != null)
                            signingForm = "CAdES-B";
                        var timeStampAttribute =
                            unsignedAttributes.Get(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
                        // The timestamp counts only when a signing-time attribute is also present
                        // and the values form a DER set; the first value is re-encoded and parsed
                        // as the token.
                        if (signingTimeAttribute != null && timeStampAttribute != null && timeStampAttribute.AttrValues is DerSet)
                        {
                            var token =
                                new TimeStampToken(new CmsSignedData(((DerSequence) ((DerSet) timeStampAttribute.AttrValues)[0])
                                    .GetEncoded(Asn1Encodable.Der)));
                            var certificates = token.GetCertificates("Collection");
                            // A token with no embedded certificates is skipped, and the form stays
                            // as it was.
                            if (certificates != null && certificates.GetMatches(null).Count > 0)
                            {
                                var matches = certificates.GetMatches(new AllSelector()).GetEnumerator();
                                var tsCertificates = new List<X509Certificate>();
                                while (matches.MoveNext())
                                    tsCertificates.Add((X509Certificate) matches.Current);
                               Utils.GetCrlFormCerts(tsCertificates);
                                tsCertificates = Utils.GetCertChain(tsCertificates);
                                // Validates the token against the first certificate of the TSA
                                // chain; a failure throws and clears signatureValid.
                                token.Validate(tsCertificates[0]);
                                signingForm = "CAdES-T";
                                // The timestamp's generation time replaces the signing-time
                                // attribute as the reported date.
                                signingDate = token.TimeStampInfo.GenTime;
                                // Embedded revocation data is looked up under this OID among the
                                // signed attributes; without it, the form stays CAdES-T.
                                var revocationAttribute = signedAttributes.Get(new DerObjectIdentifier("1.2.840.113583.1.1.8"));
                                if (revocationAttribute != null)
                                    try
                                    {
                                        // A single self-signed signer certificate that
                                        // Utils.FindTrustStoreCert finds needs no revocation data
                                        // and counts as LT at once.
                                        if (certChain.Count == 1 &&
                                            certChain[0].SubjectDN.ToString()
                                                .Equals(certChain[0].IssuerDN.ToString()) &&
                                            Utils.FindTrustStoreCert(certChain[0]))
                                        {
                                            signingForm = "CAdES-LT";
                                            throw new Exception("Complete");
                                        }
                                        var x509CrlList = new List<X509Crl>();
                                        var revocationValues =
                                            RevocationValues.GetInstance(revocationAttribute.AttrValues[0]);
                                        if (revocationValues != null)
                                        {
                                            // GetCrlVals throws when there are no CRL values, so the
                                            // first element's tag tells whether they are there.
                                            if (((Asn1TaggedObject)Asn1Sequence.GetInstance(revocationValues.ToAsn1Object())[0]).TagNo == 0)
                                            {
                                                foreach (var certificateList in revocationValues.GetCrlVals())
                                                {
                                                    var crls =
                                                        new X509CrlParser().ReadCrls(certificateList.GetEncoded());
                                                    foreach (X509Crl x509Crl in crls)
                                                        x509CrlList.Add(x509Crl);
                                                }

                                                // A non-empty list from
                                                // Utils.CheckCertificateRevocation over the embedded
                                                // CRLs, checked at signingDate, lifts the form to
                                                // LT.
                                                if (Utils.CheckCertificateRevocation(signerCertificate, signingDate,
                                                    certChain, x509CrlList).Count != 0)
                                                {
                                                    signingForm = "CAdES-LT";
                                                    throw new Exception("Complete");
                                                }
                                            }

                                            var ocspVals = revocationValues.GetOcspVals();
                                            // Only the first single response of each OCSP reply is
                                            // checked, and the first Good status ends the search
                                            // at LT.
                                            if (ocspVals != null)
                                                foreach (var basicOcspResponse in ocspVals)
                                                    if (new BasicOcspResp(basicOcspResponse).Responses[0]
                                                        .GetCertStatus() == CertificateStatus.Good)
                                                    {
                                                        signingForm = "CAdES-LT";
                                                        throw new Exception("Complete");
                                                    }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Keeps the same message so that a "Complete" signal still
                                        // reaches the outer handler, which tests the message text.
                                        throw new Exception(ex.Message, ex);
                                    }
                            }
                        }
                    }

                    // Reached only when no "Complete" was thrown: the signature then counts as
                    // valid only if Utils.CheckCertificateRevocation on the signer returns a
                    // non-empty list. After an early LT exit, signatureValid keeps the true value
                    // set earlier.
                    signatureValid = false;
                    if (Utils.CheckCertificateRevocation(signerCertificate).Count != 0)
                        signatureValid = true;
                }
            }
            catch (Exception e)
            {
                // "Complete" ends the checks once embedded revocation data is found; any other
                // error leaves the signature not valid.
                if (!e.Message.Equals("Complete"))
                    signatureValid = false;
            }

            // The signer certificate is rebuilt from its DER encoding as a .NET X509Certificate2,
            // or left null when none was found.
            x509Certificate = null;
            if (signerCertificate != null)
                x509Certificate = new X509Certificate2(signerCertificate.GetEncoded());
            // signingDate is converted through DateTimeOffset to Unix milliseconds for
            // Utils.TimeMilsToString; for example, a UTC date one second after the Unix epoch
            // gives 1000.
            if (!signingDate.Equals(new DateTime(0)))
                signingTime = Utils.TimeMilsToString(new DateTimeOffset(signingDate).ToUnixTimeMilliseconds());
            // The result is returned after both success and failure; a caller tells them apart
            // only by signatureValid and the fields that were filled.
            return new VerifyResult(serialNumber, signingForm, x509Certificate, digestAlgorithmOid, signingTime,
                signatureValid);
        }
    }
}
