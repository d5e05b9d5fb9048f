using System;
using System.Security.Cryptography;

namespace Tvsu.Util
{
    /// <summary>
    /// Keeps a secret byte array encrypted in memory between its uses; the array is padded with zeros to the
    /// cipher's block size, which its readers trim. Within the process (SameProcess) the array is encrypted with a
    /// key made for this process (Mono has no ProtectedMemory); the other scopes are ProtectedMemory's.
    /// </summary>
    public static class SUMemoryProtecter
    {
        private const int BlockSize = 16;
        private static readonly Aes processCipher = CreateProcessCipher();

        public static void Protect(ref byte[] data, MemoryProtectionScope scope)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            if (data.Length % BlockSize != 0)
            {
                Array.Resize(ref data, (data.Length / BlockSize + 1) * BlockSize);
            }
            if (scope != MemoryProtectionScope.SameProcess)
            {
                ProtectedMemory.Protect(data, scope);
                return;
            }
            lock (processCipher)
            {
                using (ICryptoTransform encryptor = processCipher.CreateEncryptor())
                {
                    encryptor.TransformBlock(data, 0, data.Length, data, 0);
                }
            }
        }

        public static void UnProtect(ref byte[] data, MemoryProtectionScope scope)
        {
            if (data == null || data.Length == 0 || data.Length % BlockSize != 0)
            {
                return;
            }
            if (scope != MemoryProtectionScope.SameProcess)
            {
                ProtectedMemory.Unprotect(data, scope);
                return;
            }
            lock (processCipher)
            {
                using (ICryptoTransform decryptor = processCipher.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, 0, data.Length);
                    Buffer.BlockCopy(plain, 0, data, 0, plain.Length);
                    Array.Clear(plain, 0, plain.Length);
                }
            }
        }

        private static Aes CreateProcessCipher()
        {
            Aes cipher = Aes.Create();
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.None;
            cipher.GenerateKey();
            cipher.GenerateIV();
            return cipher;
        }
    }
}
