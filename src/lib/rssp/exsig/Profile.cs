/*
 * Base class for signature profiles that hash data, obtain signatures over the hashes and embed
 * them; subclasses supply GenerateHash and AppendSignautre. In the one-step path,
 * Sign(SigningMethodSnyc, ...) runs InitCerts, GenerateHash, the signing method's Sign and
 * AppendSignautre, in that order. In the two-step path, CreateTemporalBuffers runs InitCerts and
 * GenerateHash, passes the hashes to the signing method and serializes the whole profile to JSON
 * bytes; the static Sign<T> later rebuilds a T from those bytes and appends the signatures
 * returned by Pack. The JSON-marked fields are therefore the only state carried from the first
 * step to the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lib.rssp.sign;
using Newtonsoft.Json;
using Org.BouncyCastle.X509;

namespace lib.rssp.exsig
{
    #region PKCS Profile Class 
    public abstract class Profile
    {
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string description;
        /// <summary>
        /// Defaults to DateTime.Now.Ticks, which counts 100-nanosecond ticks rather than
        /// milliseconds. SetSigningTime(DateTime) also stores ticks, while SetSigningTime(long)
        /// stores its argument unchanged.
        /// </summary>
        [JsonProperty]
        public long timeMillis = DateTime.Now.Ticks;
        [JsonProperty]
        public List<byte[]> tempDataList = new List<byte[]>();
        /// <summary>
        /// Filled by the subclass's GenerateHash and passed as is to the signing method; Sign
        /// refuses to continue when it is null or empty.
        /// </summary>
        [JsonProperty]
        public List<string> hashList = new List<string>();
        [JsonProperty]
        public List<byte[]> otherList = new List<byte[]>();
        [JsonProperty]
        public bool tsa;
        [JsonProperty]
        public bool revocation;
        [JsonProperty]
        public bool lta;

        /// <summary>
        /// Grows by the encoded length of each CRL that InitCerts collects; for example, two CRLs
        /// of 1200 and 800 bytes add 2000.
        /// </summary>
        [JsonProperty]
        public int ltvSize = 0;

        /// <summary>
        /// Set to 8192 by InitCerts when tsa is true and the certificate list is non-empty;
        /// otherwise it stays 0.
        /// </summary>
        [JsonProperty]
        public int tsaSize = 0;

        /// <summary>
        /// DER certificates from the signing method; these are replaced by the built path when only
        /// one certificate is given and a chain is required.
        /// </summary>
        [JsonProperty]
        public List<byte[]> certificates;

        [JsonProperty]
        public List<string> passwordList;

        /// <summary>
        /// URL, username and password, in that order, set by SetTsaHttpData; InitCerts rejects a
        /// tsa profile that has none.
        /// </summary>
        [JsonProperty]
        public string[] tsaData;

        [JsonProperty]
        public string signatureId;

        [JsonProperty]
        public string timeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Encoded CRLs gathered for the chain when revocation is true; each InitCerts call that
        /// reaches that step starts a new list.
        /// </summary>
        [JsonProperty]
        public List<byte[]> crls;

        [JsonProperty]
        public byte[] ocsp;

        [JsonProperty]
        public AlgorithmAttr algorithmAttr;

        



        

        /// <summary>
        /// When true, InitCerts builds or parses the certificate chain even if revocation is false.
        /// </summary>
        [JsonProperty]
        public bool addRootCertificate = false;

        /// <summary>
        /// Resolves the algorithm descriptor from its enum attribute; this is the only constructor,
        /// so every subclass passes an Algorithm through it.
        /// </summary>
        protected Profile(Algorithm algorithm)
        {
            algorithmAttr = AlgorithmAttr.Load(algorithm);
        }

        public void AddRootCertificate(bool addRootCertificate)
        {
            this.addRootCertificate = addRootCertificate;
        }

        /// <summary>
        /// Subclasses embed the base64 signatures into the prepared output and return the resulting
        /// byte arrays; both signing paths call this last.
        /// </summary>
        public abstract List<byte[]> AppendSignautre(List<string> signatureList);

        /// <summary>
        /// The tsa, revocation, addRootCertificate and tsaData settings must be in place before
        /// this call, because InitCerts reads them. Only an IOException during serialization is
        /// rewrapped here; failures from InitCerts or GenerateHash propagate as thrown.
        /// </summary>
        public virtual byte[] CreateTemporalBuffers(SigningMethodAsync signingMethod, List<byte[]> dataToBeSign)
        {
            if (signingMethod == null)
            {
                throw new Exception("Signing Method can't be null");
            }

            if (dataToBeSign == null)
            {
                throw new Exception("Data to be sign can't be null");
            }
            InitCerts(signingMethod.GetCert());


            GenerateHash(dataToBeSign);

            // The hashes go to the signing method here, and the JSON returned below is what
            // Sign<T> needs later, together with the signatures.
            signingMethod.GenerateTempFile(hashList);
            try
            {

                return Utils.StringToByteArray(JsonConvert.SerializeObject(this, Formatting.Indented,
                    new JsonSerializerSettings()));
            }
            catch (IOException e)
            {
                throw new Exception("Can't create temp file :", e);
            }
        }

        public List<string> getHashList()
        {
            return hashList;
        }

        /// <summary>
        /// Decodes each base64 certificate and then, if the list is non-empty, checks the TSA data
        /// and gathers the chain and CRLs as the flags require. Every failure, including a
        /// missing-TSA error, leaves as an exception with the message "Can't init Certificates",
        /// with the cause as its inner exception.
        /// </summary>
        public void InitCerts(List<string> base64Certs)
        {
            try
            {
                certificates = new List<byte[]>();
                foreach (string base64Cert in base64Certs)
                {
                    certificates.Add(Utils.ParseBase64String(base64Cert));
                }
                // With no certificates, the TSA check, tsaSize, crls and ltvSize are all skipped.
                if (certificates.Count != 0)
                {
                    // A chain is built when addRootCertificate or revocation is set; tsa alone
                    // does not need one.
                    bool chainValidationRequired = this.addRootCertificate;
                    if (this.tsa)
                    {
                        if (tsaData == null)
                        {
                            throw new Exception("Missing TSA data");
                        }

                        tsaSize = 8192;
                    }

                    if (revocation)
                    {
                        chainValidationRequired = true;
                    }

                    try
                    {
                        if (chainValidationRequired)
                        {
                            List<X509Certificate> chain = new List<X509Certificate>();
                            // A single certificate is expanded to its path by Utils.GetCertPath,
                            // and the certificates list is replaced with that path. Several
                            // certificates are parsed as the chain, in the order given.
                            if (certificates.Count == 1)
                            {
                                chain = Utils.GetCertPath(certificates[0]);
                                certificates = new List<byte[]>();
                                foreach (X509Certificate chaincert in chain)
                                {
                                    certificates.Add(chaincert.GetEncoded());
                                }
                            }
                            else
                            {
                                X509CertificateParser xcp = new X509CertificateParser();
                                foreach (byte[] cert in certificates)
                                {
                                    chain.Add(xcp.ReadCertificate(cert));
                                }
                            }
                            if (this.revocation)
                            {
                                crls = new List<byte[]>();
                                // A CRL whose encoding is null is skipped and adds nothing to
                                // ltvSize.
                                foreach (X509Crl crl in Utils.GetCrlFormCerts(chain))
                                {
                                    byte[] data = crl.GetEncoded();
                                    if (data != null)
                                    {
                                        ltvSize += data.Length;
                                        crls.Add(data);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any chain or CRL error is replaced by this message, and the original
                        // exception is not attached.
                        throw new Exception("Can't load revocation data");
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Can't init Certificates", e);
            }
        }
        public void SetSigningTime(DateTime date)
        {
            timeMillis = date.Ticks;
        }

        public void SetSigningTime(long timeInMillis)
        {
            this.timeMillis = timeInMillis;
        }

        /// <summary>
        /// Sets only the URL; the username and password slots stay null.
        /// </summary>
        public void SetTsaHttpData(string tsaURL)
        {
            this.tsaData = new[] { tsaURL, null, null };
        }

        public void SetTsaHttpData( string tsaURL, string tsaUsername, string tsaPassword)
        {
            this.tsaData = new[] { tsaURL, tsaUsername, tsaPassword };
        }

        /// <summary>
        /// Second step of the two-step path: temp must be the bytes CreateTemporalBuffers produced
        /// from a profile of type T, because the JSON is read back as T. Any failure, including a
        /// null or empty signature list from Pack, is rethrown as "Can't append signautre :" with
        /// the cause inside.
        /// </summary>
        public static List<byte[]> Sign<T>(SigningMethodAsync signingMethod, byte[] temp) where T : Profile
        {
            List<byte[]> output;
            try
            {
                List<String> base64Signatures = signingMethod.Pack();
                if (base64Signatures == null)
                {
                    throw new Exception("signatureBase64 is null");
                }

                if (base64Signatures.Count == 0)
                {
                    throw new Exception("signatureBase64 is empty");
                }
                var profile = JsonConvert.DeserializeObject<T>(Utils.ByteArrayToString(temp), new JsonSerializerSettings());
                output = profile.AppendSignautre(base64Signatures);
            }
            catch (Exception e)
            {
                throw new Exception("Can't append signautre :", e);
            }


            return output;
        }

        /// <summary>
        /// One-step path that checks each input and each intermediate list for null or empty before
        /// going on, so the exception message names the step that failed. InitCerts and
        /// GenerateHash both run before the signing method sees hashList.
        /// </summary>
        public List<byte[]> Sign(SigningMethodSnyc signingMethod, List<byte[]> dataToBeSign)
        {
            if (signingMethod == null)
            {
                throw new Exception("SigningMethod is null");
            }

            if (dataToBeSign == null)
            {
                throw new Exception("dataToBeSign is null");
            }

            if (dataToBeSign.Count == 0)
            {
                throw new Exception("dataToBeSign is empty");
            }

            List<String> base64CertList = signingMethod.GetCert();
            if(base64CertList == null)
            {
                throw new Exception("certBase64List is null");
            }

            if(base64CertList.Count == 0)
            {
                throw new Exception("certBase64List is empty");
            }

            InitCerts(base64CertList);

            GenerateHash(dataToBeSign);
            
            if(hashList == null)
            {
                throw new Exception("hashList is null");
            }

            if(hashList.Count == 0)
            {
                throw new Exception("hashList is empty");
            }

            List<String> base64Signatures = signingMethod.Sign(hashList);
            if(base64Signatures == null)
            {
                throw new Exception("signatureBase64 is null");
            }

            if(base64Signatures.Count == 0)
            {
                throw new Exception("signatureBase64 is empty");
            }
            return AppendSignautre(base64Signatures);
        }

       /// <summary>
       /// Must fill hashList. Both signing paths call this after InitCerts, so certificates and
       /// CRLs are already set when it runs.
       /// </summary>
       public abstract void GenerateHash(List<byte[]> dataToBeSign);
    }



    #endregion
}
