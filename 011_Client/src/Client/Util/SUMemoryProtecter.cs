using System;
using System.Security.Cryptography;

namespace Tvsu.Util
{
    /// <summary>
    /// Keeps a secret byte array encrypted in memory between its uses (ProtectedMemory); the array is padded
    /// with zeros to the cipher's block size, which its readers trim.
    /// </summary>
    public static class SUMemoryProtecter
    {
        private const int BlockSize = 16;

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
            ProtectedMemory.Protect(data, scope);
        }

        public static void UnProtect(ref byte[] data, MemoryProtectionScope scope)
        {
            if (data == null || data.Length == 0 || data.Length % BlockSize != 0)
            {
                return;
            }
            ProtectedMemory.Unprotect(data, scope);
        }
    }
}
