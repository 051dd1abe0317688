using System;
using System.Globalization;
using System.IO;
// DataProtectionScope.CurrentUser + ProtectedData are Windows-only and this
// project targets net48, so no platform guard is needed here.
using System.Security.Cryptography;
using System.Text;

namespace DalviRo.Licensing
{
    /// <summary>
    /// Persists the activation JWT as a DPAPI-protected blob under
    /// %APPDATA%\DalviRo\Licenses.
    /// </summary>
    public sealed class TokenStorage
    {
        // Iteration count is high enough to matter against offline brute force.
        private const int Pbkdf2Iterations = 100000;
        /// <summary>
        /// Salt and hash sizes fix the .keyhash layout: 16 + 32 = 48 bytes, and any file of another
        /// length is treated as no match.
        /// </summary>
        private const int SaltSizeBytes = 16;
        private const int HashSizeBytes = 32; // SHA-256 output

        /// <summary>
        /// All per-product files share this one folder under the roaming application-data path, so
        /// each product's files are told apart only by the sanitized product id.
        /// </summary>
        private static readonly string BaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalviRo",
            "Licenses");

        public TokenStorage()
        {
            // Creating the folder up front lets every Save method write without checking first;
            // the call does nothing if the folder already exists.
            Directory.CreateDirectory(BaseDir);
        }

        /// <summary>
        /// The product id is sanitized before it becomes a file name, so ids that differ only in
        /// invalid characters map to the same files.
        /// </summary>
        private string TokenFilePath(string productId) => Path.Combine(BaseDir, Sanitize(productId) + ".token");
        private string KeyHashFilePath(string productId) => Path.Combine(BaseDir, Sanitize(productId) + ".keyhash");
        private string KeyFilePath(string productId) => Path.Combine(BaseDir, Sanitize(productId) + ".key");
        private string SeenFilePath(string productId) => Path.Combine(BaseDir, Sanitize(productId) + ".seen");

        /// <summary>
        /// Stores the raw license key, DPAPI-protected.
        /// </summary>
        public void SaveLicenseKey(string productId, string licenseKey)
        {
            // The product-specific entropy means a blob copied from another product's file will
            // not unprotect under this product id.
            byte[] protectedBlob = ProtectedData.Protect(Encoding.UTF8.GetBytes(licenseKey), GetEntropy(productId), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(KeyFilePath(productId), protectedBlob);
        }

        public string LoadLicenseKey(string productId)
        {
            string file = KeyFilePath(productId);
            if (!File.Exists(file))
            {
                return null;
            }

            try
            {
                // A blob written by another Windows user, or for another product id, fails here
                // and is reported as no stored key rather than thrown.
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(file), GetEntropy(productId), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public void DeleteLicenseKey(string productId)
        {
            string file = KeyFilePath(productId);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Records the current UTC time as the moment a server-validated activation
        /// last succeeded on this machine.
        /// Stored DPAPI-protected (CurrentUser scope, same entropy as the license key),
        /// so only this Windows user can create or read it.
        /// </summary>
        public void MarkServerSeen(string productId)
        {
            // The round-trip "O" format keeps the offset and full precision, so the parse below
            // gets back exactly this instant.
            string isoUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            byte[] protectedBlob = ProtectedData.Protect(Encoding.UTF8.GetBytes(isoUtc), GetEntropy(productId), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(SeenFilePath(productId), protectedBlob);
        }

        public DateTimeOffset? LoadServerLastSeen(string productId)
        {
            string file = SeenFilePath(productId);
            if (!File.Exists(file))
            {
                return null;
            }

            try
            {
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(file), GetEntropy(productId), DataProtectionScope.CurrentUser);
                string isoUtc = Encoding.UTF8.GetString(raw);
                // An unreadable or malformed timestamp reads as "never seen", the same result as a
                // missing file.
                return DateTimeOffset.TryParse(isoUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed)
                    ? parsed
                    : (DateTimeOffset?)null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public void SaveToken(string productId, string jwt)
        {
            byte[] protectedBlob = ProtectedData.Protect(Encoding.UTF8.GetBytes(jwt), GetEntropy(productId), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenFilePath(productId), protectedBlob);
        }

        public string LoadToken(string productId)
        {
            string file = TokenFilePath(productId);
            if (!File.Exists(file))
            {
                return null;
            }

            try
            {
                // Failed decryption comes back as null, so callers cannot tell a corrupt or
                // foreign token file from an absent one.
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(file), GetEntropy(productId), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public void DeleteToken(string productId)
        {
            string file = TokenFilePath(productId);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Stores a salted PBKDF2 hash of the license key, which lets a later launch
        /// prove possession of that same key.
        /// File format: 16-byte salt || 32-byte PBKDF2-SHA256 hash (100,000 iterations).
        /// </summary>
        public void SaveLicenseKeyHash(string productId, string licenseKey)
        {
            // A fresh random salt on every save means saving the same key twice gives two
            // different files, and both still match that key.
            byte[] salt = CryptoCompat.GetRandomBytes(SaltSizeBytes);
            byte[] hash = Pbkdf2(licenseKey, salt);

            byte[] blob = new byte[SaltSizeBytes + HashSizeBytes];
            Buffer.BlockCopy(salt, 0, blob, 0, SaltSizeBytes);
            Buffer.BlockCopy(hash, 0, blob, SaltSizeBytes, HashSizeBytes);

            File.WriteAllBytes(KeyHashFilePath(productId), blob);
        }

        /// <summary>
        /// Returns true if <paramref name="licenseKey"/> is the key whose hash was
        /// stored by <see cref="SaveLicenseKeyHash"/>. File tampering, truncation, or a
        /// missing file all collapse to "not a match" - the caller never needs to
        /// distinguish "wrong key" from "corrupt state".
        /// </summary>
        public bool MatchesStoredKey(string productId, string licenseKey)
        {
            string file = KeyHashFilePath(productId);
            if (!File.Exists(file))
            {
                return false;
            }

            byte[] blob = File.ReadAllBytes(file);
            // A length check comes before slicing, so a truncated or padded file cannot make the
            // copies below read out of range.
            if (blob.Length != SaltSizeBytes + HashSizeBytes)
            {
                return false;
            }

            byte[] salt = new byte[SaltSizeBytes];
            byte[] stored = new byte[HashSizeBytes];
            Buffer.BlockCopy(blob, 0, salt, 0, SaltSizeBytes);
            Buffer.BlockCopy(blob, SaltSizeBytes, stored, 0, HashSizeBytes);

            byte[] candidate = Pbkdf2(licenseKey, salt);
            // The comparison takes constant time, so its timing does not show how many leading
            // bytes matched.
            return CryptoCompat.FixedTimeEquals(stored, candidate);
        }

        private static byte[] Pbkdf2(string licenseKey, byte[] salt)
        {
            // Salt, iteration count and hash algorithm must stay the same as when the file was
            // written, or stored hashes will never match again.
            using (var pbkdf2 = new Rfc2898DeriveBytes(licenseKey, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(HashSizeBytes);
            }
        }

        private static byte[] GetEntropy(string productId)
        {
            // Changing this prefix or the product id makes every blob protected with the old
            // entropy unreadable.
            return Encoding.UTF8.GetBytes("DalviRo::" + productId);
        }

        private static string Sanitize(string productId)
        {
            // Each invalid file-name character becomes an underscore; for example "a/b" becomes
            // "a_b". A null product id throws here.
            return string.Join("_", productId.Split(Path.GetInvalidFileNameChars()));
        }
    }
}
