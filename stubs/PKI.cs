// Stand-in for the vendor toolkit's PKI facade (no vendor toolkit can be had here): verifies an
// RSA signature (SHA-256, PKCS#1 v1.5) with the certificate's public key.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalreLia.AE.PKI
{
    public class PKIFacade
    {
        public bool Verify(byte[] data, X509Certificate2 certificate, byte[] signature)
        {
            if (data == null || signature == null) return false;
            using (RSA key = certificate.GetRSAPublicKey())
            {
                return key != null && key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
