using System.Net;

namespace Telrevex.Util
{
    public class SecurityProtocolUtil
    {
        /// <summary>
        /// Makes the HTTPS connections of the process use TLS 1.2
        /// </summary>
        public static void SetSecurityProtocol()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
}
