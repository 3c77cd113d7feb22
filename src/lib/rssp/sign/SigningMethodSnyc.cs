using System.Collections.Generic;

namespace lib.rssp.sign
{
    #region Signing method, one call
    public interface SigningMethodSnyc
    {
        // Base64 DER certificates, signer first.
        List<string> GetCert();

        // Base64 hashes in, Base64 PKCS#1 signatures of those hashes out, in the same order.
        List<string> Sign(List<string> hashList);
    }
    #endregion
}
