/*
 * Holds the six algorithm descriptors (value, MIME type, OID, XML signature method, XML digest
 * method and bcSigner) as plain public fields. Load copies them from the AlgorithmAttribute on an
 * Algorithm enum member, and Profile keeps this copy as a JSON-serialized field.
 */
using System;

namespace lib.rssp.exsig
{
    #region Algorithm attribute
    public class AlgorithmAttr : Attribute
    {
        public string value;
        public string mimeType;
        public string oid;
        public string xmlSignatureMethod;
        public string xmlDigestMethod;
        public string bcSigner;

        public AlgorithmAttr(string value, string mimeType, string oid, string xmlSignatureMethod, string xmlDigestMethod, string bcSigner)
        {
            this.value = value;
            this.mimeType = mimeType;
            this.oid = oid;
            this.xmlSignatureMethod = xmlSignatureMethod;
            this.xmlDigestMethod = xmlDigestMethod;
            this.bcSigner = bcSigner;
        }

        public static AlgorithmAttr Load(Algorithm algorithm)
        {
            // If the enum member carries no AlgorithmAttribute, this returns null and the next
            // line throws a NullReferenceException.
            AlgorithmAttribute attribute = AlgorithmAttribute.Load(algorithm);
            return new AlgorithmAttr(attribute.value, attribute.mimeType, attribute.oid, attribute.xmlSignatureMethod, attribute.xmlDigestMethod, attribute.bcSigner);
        }
    }
    #endregion
}
