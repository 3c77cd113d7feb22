/*
 * Keeps a process-wide trust store of certificates keyed by the SHA-256 of their DER bytes, seeded
 * once from the bundled certStore resource, and uses it to build and check certificate paths with
 * BouncyCastle's PKIX builder. CheckCertificateRevocation(byte[]) first builds a path without
 * revocation and then gathers CRLs for every certificate on it through GetCrlFormCerts. That
 * method reads distribution-point URLs from the raw extension, follows HTTP redirects and caches
 * the parsed CRLs per URL. The path is then rebuilt with revocation checking on. The static
 * constructor also sets process-wide ServicePointManager options that those downloads use, and
 * encoding and Base64 helpers round out the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace lib.rssp.exsig
{
    public static class Utils
    {
        /// <summary>
        /// Trust store that maps the Base64 of a certificate's SHA-256 over its DER encoding to
        /// that encoding. AddTrustStore fills it, and GetCertPath falls back to it for anchors.
        /// </summary>
        private static readonly Dictionary<String, byte[]> certMap = new Dictionary<String, byte[]>();

        /// <summary>
        /// Maps CMS digest algorithm OIDs to short hash names and is filled only in the static
        /// constructor.
        /// </summary>
        public static readonly Dictionary<String, String> OIDMap = new Dictionary<String, String>();

        /// <summary>
        /// CRL cache keyed by the Base64 of the distribution-point URL's bytes. Each entry holds
        /// every CRL parsed from one download of that URL.
        /// </summary>
        private static readonly Dictionary<String, List<Org.BouncyCastle.X509.X509Crl>> crlMap = new Dictionary<String, List<Org.BouncyCastle.X509.X509Crl>>();

        static Utils()
        {
            OIDMap.Add(CmsSignedGenerator.DigestMD5, "MD5");
            OIDMap.Add(CmsSignedGenerator.DigestSha1, "SHA1");
            OIDMap.Add(CmsSignedGenerator.DigestSha256, "SHA256");
            OIDMap.Add(CmsSignedGenerator.DigestSha384, "SHA384");
            OIDMap.Add(CmsSignedGenerator.DigestSha512, "SHA512");
         
            // ServicePointManager settings are process-wide, so they apply to every HttpWebRequest
            // in the process, including the HEAD probes and CRL downloads below. TLS 1.2 is the
            // only protocol enabled, and a server certificate is accepted only when the platform
            // reports no policy errors.
            ServicePointManager.CheckCertificateRevocationList = false;
            ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) => d == SslPolicyErrors.None;
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 9999;

            // Seeds the trust store. Any failure is swallowed so type initialization still
            // succeeds, and the store may simply stay empty.
            try
            {
                GetCertList();
            }
            catch (Exception)
            {
                
            }
        }

        public static bool FindTrustStoreCert(byte[] certBytes)
        {
            return FindTrustStoreCert(new X509CertificateParser().ReadCertificate(certBytes));
        }
        
        /// <summary>
        /// Matches only a byte-identical certificate, because the key is the same SHA-256/Base64
        /// digest that AddTrustStore stores. A different certificate with the same subject is not
        /// found.
        /// </summary>
        public static bool FindTrustStoreCert(X509Certificate cert)
        {
            var key = ToBase64String(HashAlgorithm.Create("SHA256").ComputeHash(cert.GetEncoded()));
            return certMap.ContainsKey(key);
        }

        public static string TimeMilsToString(long timeMils)
        {
            // FromUnixTimeMilliseconds yields a zero offset, so zzz prints +00:00. For example, 0
            // becomes 1970-01-01T00:00:00+00:00.
            return DateTimeOffset.FromUnixTimeMilliseconds(timeMils).ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        /// <summary>
        /// Builds a platform X509Chain with revocation checks off and wrong key usage ignored, with
        /// every input certificate placed in the extra store. It returns the chain's certificates
        /// as DER bytes in chain-element order.
        /// </summary>
        public static List<Byte[]> GetCertChain(List<byte[]> x509Certificate)
        {
            try
            {
                var x509Chain = new X509Chain();
                x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;
                
                foreach (var p in x509Certificate)
                {
                    x509Chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(p));
                }

                var number = 0;
                X509ChainElementCollection result = null;
                
                // Tries each certificate that is not self-issued as the chain end. It keeps the
                // elements of the last one that builds and has more than zero elements, and
                // self-issued certificates are never tried as the end.
                foreach (var certificate in x509Certificate)
                {
                    var x509 = new X509Certificate2(certificate);
                    if (x509.Issuer.Equals(x509.Subject)) continue;
                    if (!x509Chain.Build(x509)) continue;
                    if (x509Chain.ChainElements.Count <= number) continue;
                    result = x509Chain.ChainElements;
                }

                // When no certificate qualified, the elements the chain holds at this point are
                // returned instead of throwing.
                if (result == null)
                {
                    result = x509Chain.ChainElements;
                }
                
                var certificates = new List<byte[]>();
                for (int i = 0; i < result.Count; i++)
                {
                    certificates.Add(result[i].Certificate.RawData);
                }

                return certificates;
            }
            catch (Exception e)
            {
                // Any failure, such as bytes that are not a certificate, is rethrown with the
                // cause attached.
                throw new Exception("Can't get signing certificate", e);
            }
        }
        
        /// <summary>
        /// Round-trips through DER: encodes each input, builds the chain with the byte overload and
        /// parses the result back into BouncyCastle certificates in the same order.
        /// </summary>
        public static List<X509Certificate> GetCertChain(List<X509Certificate> x509Certificates)
        {
            List<byte[]> x509Certificate = new List<byte[]>();
            foreach (var cert in x509Certificates) x509Certificate.Add(cert.GetEncoded());
            var certList = new List<X509Certificate>();
            var x509Parser = new X509CertificateParser();
            foreach (var certBytes in GetCertChain(x509Certificate)) certList.Add(x509Parser.ReadCertificate(certBytes));
            return certList;
        }
        
        public static void AddTrustStore(X509Certificate cert)
        {
            var key = ToBase64String(HashAlgorithm.Create("SHA256").ComputeHash(cert.GetEncoded()));
            // Duplicates are ignored, so adding the same certificate twice keeps one entry.
            if (certMap.ContainsKey(key)) return;
            certMap.Add(key, cert.GetEncoded());
        }
        
        public static void AddTrustStore(byte[] certBytes)
        {
            AddTrustStore(new X509CertificateParser().ReadCertificate(certBytes));
        }

        /// <summary>
        /// Expects Base64 of the certificate bytes. Text that is not valid Base64 throws a
        /// FormatException from Convert.
        /// </summary>
        public static void AddTrustStore(String base64)
        {
            AddTrustStore(new X509CertificateParser().ReadCertificate(ParseBase64String(base64)));
        }

        /// <summary>
        /// Imports the bundled password-protected collection into the trust store only while the
        /// store is empty, so later calls just return a fresh list of the stored DER encodings. A
        /// failed import is swallowed and retried on the next call.
        /// </summary>
        private static List<byte[]> GetCertList()
        {
            try
            {
                if (certMap.Count == 0)
                {
                    var certColl = new X509Certificate2Collection();
                    certColl.Import(Exsig.lib.rssp.exsig.ResourceContainer.certStore, "password",
                        X509KeyStorageFlags.PersistKeySet);
                    var coll = certColl.GetEnumerator();
                    while (coll.MoveNext())
                    {
                        AddTrustStore(coll.Current.RawData);
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return certMap.Values.ToList();
        }

        /// <summary>
        /// A URL seen before is served from crlMap unless any cached CRL's NextUpdate is earlier
        /// than now. In that case the URL is downloaded again and its whole cached list is
        /// replaced. A new URL is downloaded and cached, and certificates without the extension
        /// contribute nothing.
        /// </summary>
        public static List<X509Crl> GetCrlFormCerts(List<X509Certificate> x509certificates)
        {
            try
            {
                var x509Crls = new List<X509Crl>();
                foreach (var x509Certificate in x509certificates)
                {
                    var crlStrings = GetCrlDistributionPoints(new X509Certificate2(x509Certificate.GetEncoded()));
                    
                    if (crlStrings == null) continue;
                    
                    foreach (var crl in crlStrings)
                    {
                        var crlKey = Convert.ToBase64String(Encoding.Default.GetBytes(crl));
                        if (crlMap.ContainsKey(crlKey))
                        {
                            foreach (var xcrl in crlMap[crlKey])
                            {
                                var nextTime = xcrl.NextUpdate.Value.Ticks;
                                var nowTime = DateTime.Now.Ticks;
                                if (nextTime < nowTime)
                                {
                                    var updateCrl = new X509CrlParser().ReadCrls(DownloadCrl(crl)).Cast<X509Crl>().ToList();
                                    crlMap[crlKey] = updateCrl;
                                    break;
                                }
                            }
                            x509Crls.AddRange(crlMap[crlKey]);
                        }
                        else
                        {
                            var x509Crl = new X509CrlParser().ReadCrls(DownloadCrl(crl)).Cast<X509Crl>().ToList();
                            crlMap.Add(crlKey, x509Crl);
                            x509Crls.AddRange(x509Crl);
                        }
                    }
                }
                return x509Crls;
            }
            catch (Exception e)
            {
                // The cause is folded into the message text instead of being attached as an inner
                // exception.
                throw new Exception("Can't load crl " + e);
            }
        }

        /// <summary>
        /// Builds a path at the current time without revocation checking, offering the certificate
        /// itself plus every trust store entry. Self-issued entries become the anchors.
        /// </summary>
        public static List<X509Certificate> GetCertPath(byte[] primaryCert)
        {
            List<byte[]> X509CertificateList = new List<byte[]>();
            X509CertificateList.Add(primaryCert);
            X509CertificateList.AddRange(GetCertList());

            return GetCertPath(primaryCert, false, DateTime.Now, X509CertificateList, null);
        }

        /// <summary>
        /// GetCertPath throws when no path builds, so this returns true or raises an exception.
        /// </summary>
        public static bool CheckCertificateRevocation(byte[] primaryCert, DateTime validateTime,
            List<byte[]> certList, List<byte[]> crlList)
        {
            return GetCertPath(primaryCert, true, validateTime, certList, crlList) != null;
        }

        public static List<X509Certificate> CheckCertificateRevocation(X509Certificate primaryCert, DateTime validateTime,
            List<X509Certificate> certList, List<X509Crl> crlList)
        {
            return GetCertPath(primaryCert, true, validateTime, certList, crlList);
        }

        /// <summary>
        /// Works in two passes. The first path, built without revocation, tells which certificates
        /// need CRLs. The second build uses that path as its certificate list, together with the
        /// downloaded CRLs, with revocation enabled. Because the first path ends with its anchor,
        /// the second build finds a self-issued certificate in its list and does not fall back to
        /// the trust store.
        /// </summary>
        public static List<X509Certificate> CheckCertificateRevocation(byte[] primaryCert)
        {
            var cert = GetCertPath(primaryCert);
            var crls = GetCrlFormCerts(cert);
            var chainBytes = new List<byte[]>();
            var crlBytes = new List<byte[]>();
            foreach (var x509Certificate in cert) chainBytes.Add(x509Certificate.GetEncoded());
            foreach (var crl in crls) crlBytes.Add(crl.GetEncoded());
            return GetCertPath(primaryCert, true, DateTime.Now, chainBytes, crlBytes);
        }
        
        public static List<X509Certificate> CheckCertificateRevocation(X509Certificate primaryCert)
        {
            return CheckCertificateRevocation(primaryCert.GetEncoded());
        }
        
        /// <summary>
        /// Builds a PKIX path from primaryCert to a self-issued anchor. Certificates in certList
        /// whose issuer and subject DNs are equivalent become anchors, and the rest go into the
        /// intermediate store. The result lists the built path's certificates followed by the
        /// anchor certificate. Any failure, including no path found, is rethrown wrapped.
        /// </summary>
        public static List<X509Certificate> GetCertPath(X509Certificate primaryCert, bool isRevocationEnabled,
            DateTime validateTime, List<X509Certificate> certList, List<X509Crl> crlList)
        {
            try
            {
                // Utc values pass through unchanged. Local or Unspecified values are taken as
                // local time and shifted to UTC before they become the validation date.
                validateTime = TimeZone.CurrentTimeZone.ToUniversalTime(validateTime);

                //Create PKIX build Path
                var builder = new PkixCertPathBuilder();
                var filterCertificates = new List<X509Certificate>();
                var anchors = new HashSet();
                foreach (var cert in certList)
                {
                    if (cert.IssuerDN.Equivalent(cert.SubjectDN))
                    {
                        anchors.Add(new TrustAnchor(cert, null));
                    }
                    else
                    {
                        filterCertificates.Add(cert);
                    }
                }

                // With no self-issued certificate supplied, every trust store entry is added,
                // roots as anchors and the rest as intermediates.
                if (anchors.IsEmpty)
                {
                    var x509Parser = new X509CertificateParser();

                    foreach (var str in certMap.Keys)
                    {
                        var bytes = certMap[str];
                        var cert = x509Parser.ReadCertificate(bytes);
                        if (cert.IssuerDN.Equivalent(cert.SubjectDN))
                        {
                            anchors.Add(new TrustAnchor(cert, null));
                        }
                        else
                        {
                            filterCertificates.Add(cert);
                        }
                    }
                }

                var target = new X509CertStoreSelector();
                target.Certificate = primaryCert;
                
                // The target goes into the same collection store so the builder's selector can
                // match it there.
                filterCertificates.Add(target.Certificate);

                var paramsPkix = new PkixBuilderParameters(anchors, target);


                paramsPkix.IsRevocationEnabled = isRevocationEnabled;
                // Caps the length of path the builder will accept between target and anchor.
                paramsPkix.MaxPathLength = 4;
                paramsPkix.Date = new Org.BouncyCastle.Utilities.Date.DateTimeObject(validateTime);

                if (filterCertificates.Count == 0)
                {
                    throw new Exception("Cert list can't be null");
                }

                var certStoreParams =
                    new X509CollectionStoreParameters(filterCertificates);
                paramsPkix.AddStore(X509StoreFactory.Create("Certificate/Collection", certStoreParams));


                // CRLs are offered to the builder only when revocation checking is on.
                if (isRevocationEnabled && crlList != null)
                {
                    var crlStoreParams =
                        new X509CollectionStoreParameters(crlList);
                    paramsPkix.AddStore(X509StoreFactory.Create("CRL/Collection", crlStoreParams));
                }

                var result = builder.Build(paramsPkix);

                var x509Certificates = new List<X509Certificate>();
                // The builder's path excludes the anchor, so its certificate is appended last.
                x509Certificates.AddRange(result.CertPath.Certificates.Cast<X509Certificate>().ToList());
                x509Certificates.Add(result.TrustAnchor.TrustedCert);
                return x509Certificates;
            }
            catch (Exception e)
            {
                throw new Exception("Can't build certificate path", e);
            }
        }

        /// <summary>
        /// Parses the DER inputs and delegates. crlList is read only when revocation is enabled, so
        /// it may be null otherwise. A null crlList with revocation on throws inside the try and
        /// comes back wrapped.
        /// </summary>
        public static List<X509Certificate> GetCertPath(byte[] primaryCert, bool isRevocationEnabled,
            DateTime validateTime, List<byte[]> certList, List<byte[]> crlList)
        {
            try
            {
                var x509Certificates = new List<X509Certificate>();
                var x509Crls = new List<X509Crl>();
                var x509Parser = new X509CertificateParser();
                var x509CrlParser = new X509CrlParser();
                foreach (var x509Certificate in certList) x509Certificates.Add(x509Parser.ReadCertificate(x509Certificate));
                if (isRevocationEnabled)
                {
                    foreach (var x509Crl in crlList) x509Crls.Add(x509CrlParser.ReadCrl(x509Crl));
                }
                return GetCertPath(x509Parser.ReadCertificate(primaryCert), isRevocationEnabled, validateTime, x509Certificates,
                    x509Crls);
            }
            catch (Exception e)
            {
                throw new Exception("GetCertPath", e);
            }
        }
        
        /// <summary>
        /// Resolves redirects with HEAD requests first, then fetches the bytes from the final URL.
        /// </summary>
        private static byte[] DownloadCrl(string url)
        {
            var finalUrl = GetFinalRedirect(url);
            byte[] bytes = null;
            using (var myWebClient = new MyWebClient())
            {
                bytes = myWebClient.DownloadData(finalUrl);
                if (bytes == null)
                {
                    throw new Exception("Can't down crl form " + url);
                }
            }

            return bytes;
        }
        
        /// <summary>
        /// Follows Location headers by hand and returns the last URL reached. The do-while checks
        /// the post-decremented counter at 8, 7 and so on down to 0, so at most 9 requests are
        /// made. A 200, or any status other than the four redirect codes, returns the current URL.
        /// A WebException, which HttpWebRequest raises for error statuses and timeouts, returns the
        /// last URL reached, and any other exception returns null.
        /// </summary>
        public static string GetFinalRedirect(string url)
        {
            // Blank input is returned unchanged without any request.
            if (string.IsNullOrWhiteSpace(url))
                return url;
            
            var maxRedirCount = 8;  // prevent infinite loops
            string newUrl = url;
            do
            {
                HttpWebResponse resp = null;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "HEAD";
                    req.AllowAutoRedirect = false;
                    req.Timeout = 10000;
                    resp = (HttpWebResponse)req.GetResponse();
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.OK:
                            return newUrl;
                        case HttpStatusCode.Redirect:
                        case HttpStatusCode.MovedPermanently:
                        case HttpStatusCode.RedirectKeepVerb:
                        case HttpStatusCode.RedirectMethod:
                            newUrl = resp.Headers["Location"];
                            if (newUrl == null)
                                return url;
                            if (newUrl.IndexOf("://", System.StringComparison.Ordinal) == -1)
                            {
                                // Doesn't have a URL Schema, meaning it's a relative or absolute URL 
                                var u = new Uri(new Uri(url), newUrl);
                                newUrl = u.ToString();
                            }
                            url = newUrl;
                            break;
                        default:
                            return newUrl;
                    }
                }
                catch (WebException)
                {
                    // Return the last known good URL
                    return newUrl;
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    if (resp != null)
                        resp.Close();
                }
            } while (maxRedirCount-- > 0);
            
            
            return newUrl;
        }
        
        /// <summary>
        /// Scans the raw extension bytes instead of parsing ASN.1. Each URI GeneralName starts with
        /// tag 0x86 and a one-byte length. A URL is the length's count of bytes from two bytes
        /// past its tag. Example: 86 1A 68 74… yields the 26 bytes of text starting at 68.
        /// </summary>
        private static List<string> GetCrlDistributionPoints(this X509Certificate2 certificate)
        {
            // Returns null, not an empty list, when the extension is absent or its value is under
            // 11 bytes. GetCrlFormCerts skips such certificates.
            var cdpExtension = certificate.Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid.Value == Org.BouncyCastle.Asn1.X509.X509Extensions.CrlDistributionPoints.Id);
            if (cdpExtension == null || cdpExtension.RawData == null || cdpExtension.RawData.Length < 11)
                return null;

            const Byte URI = 0x86;
            var crlPoints = new List<string>();

            int nextIndex;
            // index starts at the sentinel -2, meaning no tag found yet, and each pass moves it to
            // the next tag. The condition keeps the length byte after the current tag inside the
            // array.
            for (var index = -2;
                index != -1 && cdpExtension.RawData.Length > index + 1;
                index = nextIndex)
            {
                // The first search starts at offset 8, and later ones start one byte past the
                // current tag.
                nextIndex = IndexOf(cdpExtension.RawData, URI, index == -2 ? 8 : index + 1);
                // With no further tag, the current tag, if any, holds the last URL. Example: tags
                // at offsets 10 and 50 give passes -2→10 with nothing read, then 10→50 reading the
                // URL at 10, then 50 with no next tag, which reads the URL at 50 and stops.
                if (nextIndex == -1)
                {
                    if (index < 0)
                        break;

                    var lenToParse = cdpExtension.RawData[index + 1];
                    var url = Encoding.UTF8.GetString(cdpExtension.RawData, index + 2, lenToParse);
                    crlPoints.Add(url);
                    break;
                }
                // The first pass only records the first tag's position.
                if (index < 0 || nextIndex <= index) continue;
                {
                    var lenToParse = cdpExtension.RawData[index + 1];
                    var url = Encoding.UTF8.GetString(cdpExtension.RawData, index + 2, lenToParse);

                    crlPoints.Add(url);
                }
            }

            return crlPoints;
        }

        /// <summary>
        /// Linear scan from start. Returns -1 when the byte is absent or when start is at or past
        /// the end.
        /// </summary>
        private static int IndexOf(byte[] instance, byte item, int start)
        {
            for (int j = start, len = instance.Length; j < len; ++j)
            {
                if (instance[j] == item)
                {
                    return j;
                }
            }

            return -1;
        }

        public static string ByteArrayToString(byte[] rawData)
        {
            return Encoding.UTF8.GetString(rawData);
        }

        public static byte[] StringToByteArray(String rawData)
        {
            return Encoding.UTF8.GetBytes(rawData);
        }

        public static string ToBase64String(byte[] rawData)
        {
            return Convert.ToBase64String(rawData);
        }

        public static byte[] ParseBase64String(String base64)
        {
            return Convert.FromBase64String(base64);
        }

        public static String Base64Encode(String plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Returns the Base64 text as UTF-8 bytes rather than decoded data. Base64Decode reverses
        /// it.
        /// </summary>
        public static byte[] Base64Encode(byte[] rawData)
        {
            return Encoding.UTF8.GetBytes(Convert.ToBase64String(rawData));
        }

        /// <summary>
        /// Text that is not valid Base64 throws a FormatException.
        /// </summary>
        public static byte[] Base64Decode(byte[] base64EncodedData)
        {
            var base64EncodedString = Encoding.UTF8.GetString(base64EncodedData);
            return Convert.FromBase64String(base64EncodedString);
        }

        /// <summary>
        /// Copies from the stream's current position to its end and leaves the input stream open.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
