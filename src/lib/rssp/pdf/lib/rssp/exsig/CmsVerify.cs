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
            string signingTime = null;
            string profile = null;
            string serialNumber = null;
            string digestAlgorithmOid = null;
            var signerCertificate = (X509Certificate) null;
            bool revocationIssued = false;
            DateTime signingTime2 = new DateTime(0);
            X509Certificate2 x509Certificate;
            try
            {
                var sp = new CmsSignedDataParser(new CmsTypedStream(new MemoryStream(originalData)), signedData);
                sp.GetSignedContent().Drain();

                var certStore = sp.GetCertificates("Collection");
                var signerInformationStore = sp.GetSignerInfos().GetSigners().GetEnumerator();
                
                if (!signerInformationStore.MoveNext())
                    throw new Exception("The message does not contain a signature");
                var certChain = new List<X509Certificate>();
                var signerInformation = (SignerInformation) signerInformationStore.Current;
                if (signerInformationStore.MoveNext())
                    throw new Exception("The message does contain multiple signatures, which isn't supported");
                if (certStore != null && certStore.GetMatches((IX509Selector)null).Count > 0)
                {
                    var certs = new List<byte[]>();
                    var matches = certStore.GetMatches((IX509Selector) new AllSelector()).GetEnumerator();
                    while (matches.MoveNext())
                        certs.Add(((X509Certificate) matches.Current).GetEncoded());
                    var parser = new X509CertificateParser();
                    foreach (var cert in Utils.GetCertChain(certs))
                        certChain.Add(parser.ReadCertificate(cert));
                    signerCertificate = certChain[0];
                }
                var bytes = signerInformation.GetSignature();
                if (!signerInformation.Verify(signerCertificate))
                {
                    serialNumber = ((X509CertStoreSelector) signerInformation.SignerID).SerialNumber.ToString();
                    throw new Exception("Invalid sigature");
                }
                revocationIssued = true;
                profile = "CMS";
                digestAlgorithmOid = signerInformation.DigestAlgOid;
                var signedAttributes = signerInformation.SignedAttributes;
                serialNumber = ((X509CertStoreSelector) signerInformation.SignerID).SerialNumber.ToString();
                if (signedAttributes != null)
                {
                    var attribute1 = signedAttributes.Get(CmsAttributes.SigningTime);
                    if (attribute1 != null)
                        signingTime2 = Time.GetInstance(attribute1.AttrValues[0].ToAsn1Object()).Date;
                    

                    var unsignedAttributes = signerInformation.UnsignedAttributes;
                    if (unsignedAttributes != null)
                    {
                        if (signedAttributes.Get(PkcsObjectIdentifiers.IdAASigningCertificate) != null)
                            profile = "CAdES-B";
                        if (signedAttributes.Get(PkcsObjectIdentifiers.IdAASigningCertificateV2) != null)
                            profile = "CAdES-B";
                        var attribute2 =
                            unsignedAttributes.Get(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
                        if (attribute1 != null && attribute2 != null && attribute2.AttrValues is DerSet)
                        {
                            var token =
                                new TimeStampToken(new CmsSignedData(((DerSequence) ((DerSet) attribute2.AttrValues)[0])
                                    .GetEncoded("DER")));
                            var certificates = token.GetCertificates("Collection");
                            if (certificates != null && certificates.GetMatches((IX509Selector) null).Count > 0)
                            {
                                var matches = certificates.GetMatches((IX509Selector) new AllSelector()).GetEnumerator();
                                var tsCertificates = new List<X509Certificate>();
                                while (matches.MoveNext())
                                    tsCertificates.Add((X509Certificate) matches.Current);
                               Utils.GetCrlFormCerts(tsCertificates);
                                tsCertificates = Utils.GetCertChain(tsCertificates);
                                token.Validate(tsCertificates[0]);
                                profile = "CAdES-T";
                                signingTime2 = token.TimeStampInfo.GenTime;
                                var attribute3 = signedAttributes.Get(new DerObjectIdentifier("1.2.840.113583.1.1.8"));
                                if (attribute3 != null)
                                    try
                                    {
                                        if (certChain.Count == 1 &&
                                            certChain[0].SubjectDN.ToString()
                                                .Equals(certChain[0].IssuerDN.ToString()) &&
                                            Utils.FindTrustStoreCert(certChain[0]))
                                        {
                                            profile = "CAdES-LT";
                                            throw new Exception("Complete");
                                        }
                                        var x509CrlList = new List<X509Crl>();
                                        var revocationValues =
                                            RevocationValues.GetInstance(attribute3.AttrValues[0]);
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

                                                if (Utils.CheckCertificateRevocation(signerCertificate, signingTime2,
                                                    certChain, x509CrlList).Count != 0)
                                                {
                                                    profile = "CAdES-LT";
                                                    throw new Exception("Complete");
                                                }
                                            }

                                            var ocspVals = revocationValues.GetOcspVals();
                                            if (ocspVals != null)
                                                foreach (var basicOcspResponse in ocspVals)
                                                    if (new BasicOcspResp(basicOcspResponse).Responses[0]
                                                        .GetCertStatus() == CertificateStatus.Good)
                                                    {
                                                        profile = "CAdES-LT";
                                                        throw new Exception("Complete");
                                                    }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception(ex.Message, ex);
                                    }
                            }
                        }
                    }

                    revocationIssued = false;
                    if (Utils.CheckCertificateRevocation(signerCertificate).Count != 0)
                        revocationIssued = true;
                }
            }
            catch (Exception e)
            {
                // "Complete" ends the checks once embedded revocation data is found; any other
                // error leaves the signature not valid.
                if (!e.Message.Equals("Complete"))
                    revocationIssued = false;
            }

            x509Certificate = null;
            if (signerCertificate != null)
                x509Certificate = new X509Certificate2(signerCertificate.GetEncoded());
            if (!signingTime2.Equals(new DateTime(0)))
                signingTime = Utils.TimeMilsToString(new DateTimeOffset(signingTime2).ToUnixTimeMilliseconds());
            return new VerifyResult(serialNumber, profile, x509Certificate, digestAlgorithmOid, signingTime,
                revocationIssued);
        }
    }
}
