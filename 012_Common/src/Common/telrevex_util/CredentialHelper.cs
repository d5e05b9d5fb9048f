using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Common.telrevex_util
{
    /// <summary>
    /// A user name and password stored in the Windows credential manager.
    /// </summary>
    public class Credential
    {
        public string UserName { get; set; }

        public SecureString Password { get; set; }
    }

    /// <summary>
    /// Reads the generic credentials the user stored for a target (a proxy host).
    /// </summary>
    public class CredentialHelper
    {
        private const int CRED_TYPE_GENERIC = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// The credential stored for the target, or null when there is none or no credential manager
        /// </summary>
        public static Credential ReadCredential(string target)
        {
            IntPtr handle;
            try
            {
                if (!CredRead(target, CRED_TYPE_GENERIC, 0, out handle))
                {
                    return null;
                }
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            try
            {
                CREDENTIAL stored = (CREDENTIAL)Marshal.PtrToStructure(handle, typeof(CREDENTIAL));
                SecureString password = new SecureString();
                for (int i = 0; i < stored.CredentialBlobSize / 2; i++)
                {
                    password.AppendChar((char)Marshal.ReadInt16(stored.CredentialBlob, i * 2));
                }
                password.MakeReadOnly();
                return new Credential { UserName = stored.UserName, Password = password };
            }
            finally
            {
                CredFree(handle);
            }
        }
    }
}
