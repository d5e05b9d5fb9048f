using System;
using System.IO;
using Telrevex.UNCObject;

namespace Telrevex.UNC_Authenticator
{
    /// <summary>
    /// Opens the repository folders (local or network shares) the downloads come from.
    /// </summary>
    public interface IUncAuthenticator
    {
        void Connect(string path);

        void Disconnect();
    }

    /// <summary>
    /// Thrown when a repository folder cannot be reached.
    /// </summary>
    public class ConnectionFailureException : ApplicationException
    {
        public ConnectionFailureException()
        {
        }

        public ConnectionFailureException(string message) : base(message)
        {
        }

        public ConnectionFailureException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Connects to the repository folders. A local folder or a share mounted on this machine is read directly;
    /// when ConnectFromConnector is set the folders are read through the UNCConnector instead.
    /// </summary>
    public class UNCAuthenticator : IUncAuthenticator
    {
        private static readonly Connector connector = new Connector();

        /// <summary>
        /// True when the repository is read through the connector
        /// </summary>
        public static bool ConnectFromConnector { get; set; }

        public static Connector UNCConnector
        {
            get { return connector; }
        }

        public void Connect(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                throw new ConnectionFailureException("Unable to access local repository");
            }
        }

        public void Disconnect()
        {
        }
    }
}
