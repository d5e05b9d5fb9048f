using System;

namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// Thrown in case the user cancels a proxy authentication.
	/// </summary>
	public class ProxyAuthenticationCanceledException : ApplicationException
	{
		/// <summary>
		/// Signals that the user dismissed the proxy login dialog.
		/// </summary>
		public ProxyAuthenticationCanceledException(){}
		public ProxyAuthenticationCanceledException(string str):base(str){}
		public ProxyAuthenticationCanceledException(string str,Exception exc):base(str,exc){}
	}
}
