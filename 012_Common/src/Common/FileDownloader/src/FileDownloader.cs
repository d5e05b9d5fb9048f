using Telrevex.ConnectionSettings;

namespace Telrevex.FileDownloader
{
    #region Exceptions
    /// <summary>
    /// Adds no members of its own; it only passes a message and an optional inner exception to
    /// System.Exception.
    /// </summary>
    public class NotEnoughDiskSpace : System.Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public NotEnoughDiskSpace()
        {
        }

        /// <summary>
        /// Constructor with parameter
        /// </summary>
        /// <param name="msg"></param>
        public NotEnoughDiskSpace(string msg) : base(msg)
        {
        }

        /// <summary>
        /// Constructor with parameter
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="inner"></param>
        public NotEnoughDiskSpace(string msg, System.Exception inner) : base(msg, inner)
        {
        }
    }
       #endregion
       
    /// <summary>
    /// Picks the IFileDownloader implementation from the connection type held in the settings bean.
    /// </summary>
    public class FactoryFileDownloader
    {
        /// <summary>
        /// Returns an implementation of IFileDownloader
        /// </summary>
        /// <param name="bean"></param>
        /// <returns></returns>
        public static IFileDownloader GetInstance(ConnectionSettingsBean bean)
        {
            // A null bean throws on reading ConnectionType; that exception is caught, written to
            // the console, and the method then returns null.
            try
            {
            	switch(bean.ConnectionType)
                {
               		case CONNECTION_TYPE.DIRECT:
                    		return new DirectFileDownloader();
                    // The proxy connection type also yields a DirectFileDownloader, so both listed
                    // types get the same implementation.
                    case CONNECTION_TYPE.PROXY:
                    		return new DirectFileDownloader();
            	}
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("An error ocurred while getting a IFileDownloader implementation: " + e.StackTrace + ", " + e.Message);
            }

            // Callers get null both for a connection type not listed in the switch and after a
            // caught exception, so the result has to be checked before use.
            return null;
        }
    }

    #region Exceptions
    
    #region CertificateValidationException
    /// <summary>
    /// Certificate validation Exceptions
    /// </summary>
    public class CertificateValidationException : System.Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public CertificateValidationException()
        {
        }

        /// <summary>
        /// Constructor with parameter
        /// </summary>
        /// <param name="msg"></param>
        public CertificateValidationException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// Constructor with parameter
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="inner"></param>
        public CertificateValidationException(string msg, System.Exception inner) : base(msg, inner)
        {
        }
    }
    #endregion
    #region ConnectException
    /// <summary>
    /// Connection establishment failed exceptions.
    /// Exceptions to be thrown
    /// if the provider was unable to establish a connection with the URI specified by the System.Net.HttpWebRequest.RequestUri property.
    /// </summary>
    public class ConnectException : System.Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ConnectException()
        {
        }

        /// <summary>
        /// Constructor with parameter
        /// </summary>
        /// <param name="msg"></param>
        public ConnectException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// Constructor with parameter
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="inner"></param>
        public ConnectException(string msg, System.Exception inner) : base(msg, inner)
        {
        }
    }
    #endregion
    #endregion
}
