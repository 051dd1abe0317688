using System.Security.Cryptography;

namespace DalviRo.Licensing
{
    /// <summary>
    /// The few cryptographic primitives the licensing code needs, in one place, each handed
    /// on to the runtime's own implementation.
    /// </summary>
    public static class CryptoCompat
    {
        /// <summary>
        /// An RSA object holding the public key of a PEM block. Throws when the text holds no
        /// usable key, which the token validator reports as an invalid token.
        /// </summary>
        public static RSA CreateRsaFromPublicKeyPem(string pem)
        {
            var rsa = RSA.Create();
            try
            {
                rsa.ImportFromPem(pem);
                return rsa;
            }
            catch
            {
                rsa.Dispose();
                throw;
            }
        }

        /// <summary>Cryptographically strong random bytes, e.g. for a salt.</summary>
        public static byte[] GetRandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

        /// <summary>Compares two byte arrays in time that does not depend on where they differ.</summary>
        public static bool FixedTimeEquals(byte[] left, byte[] right) =>
            CryptographicOperations.FixedTimeEquals(left, right);
    }
}
