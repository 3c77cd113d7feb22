/*
 * Carries the outcome of verifying one signature: an id, the signing form, the signer
 * certificate's subject, issuer and serial number, the algorithm, the signing times text and
 * whether the signature was valid.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace lib.rssp.exsig
{
    public class VerifyResult
    {
        public readonly string id;
        /// <summary>
        /// signingForm is the only field that stays writable after construction.
        /// </summary>
        public string signingForm;
        public readonly string certificateSubject;
        public readonly string certificateIssue;
        public readonly string certificateSN;
        public readonly string algorithm;
        public readonly string signingTimes;
        public readonly bool signatureValid;

        public VerifyResult(String id, String signingForm, X509Certificate2 signingCertificate, String algorithm,
            String signingTimes, bool SignatureValid)
        {
            this.id = id;
            this.signingForm = signingForm;
            // Without a certificate, the three certificate fields stay null.
            if (signingCertificate != null)
            {
                certificateSubject = signingCertificate.Subject;
                certificateIssue = signingCertificate.Issuer;
                certificateSN = signingCertificate.SerialNumber;
            }

            this.algorithm = algorithm;
            this.signingTimes = signingTimes;
            this.signatureValid = SignatureValid;
        }
    }
}
