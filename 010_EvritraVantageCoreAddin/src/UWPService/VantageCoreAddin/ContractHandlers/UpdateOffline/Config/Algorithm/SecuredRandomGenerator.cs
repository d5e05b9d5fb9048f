using System;
using System.Security.Cryptography;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    /// <summary>
    /// Draws uniform integers from a cryptographic RNG.
    /// </summary>
    public class SecuredRandomGenerator : IDisposable
    {
        private readonly RNGCryptoServiceProvider _csp = new RNGCryptoServiceProvider();
        private bool _disposed;
        ~SecuredRandomGenerator()
        {
            Dispose(false);
        }
        /// <summary>
        /// A maxValue of 0 returns 0 without drawing; a negative maxValue throws.
        /// </summary>
        public int Next(int maxValue)
        {
            // number between 0 (inclusive) to maxValue(exclusive) 
            if (maxValue == 0)
            {
                return 0;
            }

            if (maxValue < 0)
            {
                throw new ArgumentOutOfRangeException("maxValue must >= 0");
            }

            //fix the random distribution issue
            var boundary = (long)uint.MaxValue / maxValue * maxValue;
            uint randomNum;
            do
            {
                randomNum = GetRandomUInt();
            } while (randomNum >= boundary);

            return (int)(randomNum % maxValue);
        }

        public void Dispose()
        {
            // Dispose method is public, and it can be called from a client.
            Dispose(true);
            // Calling GC.SuppressFinalize will prevent any finalizer 
            // from being called, if there is one.
            GC.SuppressFinalize(this);
        }
        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Protected implementation of Dispose pattern.
            // If disposing equals true, dispose all managed and unmanaged resources.
            if (disposing)
            {
                // free managed resources
                _csp?.Dispose();
            }
        }

        private uint GetRandomUInt()
        {
            var randomBytes = GenerateRandomBytes(sizeof(uint));
            return BitConverter.ToUInt32(randomBytes, 0);
        }

        private byte[] GenerateRandomBytes(int bytesNumber)
        {
            var buffer = new byte[bytesNumber];
            _csp.GetBytes(buffer);
            return buffer;
        }
    }
}
