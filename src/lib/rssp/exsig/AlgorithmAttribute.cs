/*
 * Attribute placed on Algorithm enum members to hold the six descriptor strings that AlgorithmAttr
 * copies.
 */
using System;

namespace lib.rssp.exsig
{
    #region Algorithm attribute

    public class AlgorithmAttribute : Attribute
    {
        public string value;
        public string mimeType;
        public string oid;
        public string xmlSignatureMethod;
        public string xmlDigestMethod;
        public string bcSigner;

        public AlgorithmAttribute(string value, string mimeType, string oid, string xmlSignatureMethod, string xmlDigestMethod, string bcSigner)
        {
            this.value = value;
            this.mimeType = mimeType;
            this.oid = oid;
            this.xmlSignatureMethod = xmlSignatureMethod;
            this.xmlDigestMethod = xmlDigestMethod;
            this.bcSigner = bcSigner;
        }

        public static AlgorithmAttribute Load(Algorithm algorithm)
        {
            // Gets the member's name, reflects its public static field and returns the
            // AlgorithmAttribute on it, or null when none is attached. A value not defined in
            // Algorithm gives a null name, and GetField then throws ArgumentNullException.
            return (AlgorithmAttribute) Attribute.GetCustomAttribute(typeof(Algorithm).GetField(Enum.GetName(typeof(Algorithm), algorithm)), typeof(AlgorithmAttribute));
        }
    }
    #endregion
}
