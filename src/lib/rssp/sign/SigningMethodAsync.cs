using System.Collections.Generic;

namespace lib.rssp.sign
{
    #region Signing method, two steps
    public interface SigningMethodAsync
    {
        // Base64 DER certificates, signer first.
        List<string> GetCert();

        // Hands the Base64 hashes to the caller, who signs them later.
        void GenerateTempFile(List<string> hashList);

        // The caller's Base64 PKCS#1 signatures, in the order of the hashes.
        List<string> Pack();
    }
    #endregion
}
