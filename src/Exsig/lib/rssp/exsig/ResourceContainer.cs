/*
 * Exposes embedded binary resources, a set of font files and a certificate store, as static
 * byte-array properties. Each getter decodes its Base64 string constant with
 * Convert.FromBase64String on every read, so nothing is cached and each caller receives its own
 * new array, which it can change without affecting later reads.
 */
using System;
using System.Collections.Generic;

namespace Exsig.lib.rssp.exsig
{
    #region Resource container
    public partial class ResourceContainer 
    {
        // ===========================================================   
        // Default font list. ==> Do no remove any of them!!
        // ===========================================================
        // Fonts for English
        public static byte[] D_Arial { get { return System.Convert.FromBase64String(B64_D_Arial); } }
        public static byte[] D_Times { get { return System.Convert.FromBase64String(B64_D_Times); } }
        public static byte[] D_Georgia { get { return System.Convert.FromBase64String(B64_D_Georgia); } }
        public static byte[] D_Tahoma { get { return System.Convert.FromBase64String(B64_D_Tahoma); } }
        public static byte[] D_Verdana { get { return System.Convert.FromBase64String(B64_D_Verdana); } }
        public static byte[] S_Scripture { get { return System.Convert.FromBase64String(B64_S_Scripture); } }

        // CertStore with Qualified Trust List
        public static byte[] certStore { get { return System.Convert.FromBase64String(B64_certStore); } }
    }
    #endregion
}
