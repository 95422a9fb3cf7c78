// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only off Windows.
// Data is sealed with AES-GCM under a random key kept in a file that only the current user can read,
// so what one user protects cannot be read by another account.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private static readonly object Gate = new();

        private static string KeyPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "FenteTo", "dpapi.key");

        /// <summary>
        /// The scope argument is ignored here: LocalMachine data stays readable only by this user,
        /// whereas Windows DPAPI lets any account on the machine unprotect it.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var sealedData = new byte[12 + 16 + userData.Length];
            using var aes = new AesGcm(Key(), 16);
            aes.Encrypt(nonce, userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), optionalEntropy);
            nonce.CopyTo(sealedData, 0);
            return sealedData;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
            var plain = new byte[encryptedData.Length - 28];
            using var aes = new AesGcm(Key(), 16);
            aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
            return plain;
        }

        private static byte[] Key()
        {
            lock (Gate)
            {
                if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
                Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
                var key = RandomNumberGenerator.GetBytes(32);
                using (var stream = new FileStream(KeyPath, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                }))
                {
                    stream.Write(key);
                }
                return key;
            }
        }
    }
}
