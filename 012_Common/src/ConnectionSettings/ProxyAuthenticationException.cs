using System;
namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// Thrown when an error ocurrs trying to authenticate a proxy.
	/// </summary>
	public class ProxyAuthenticationException : ApplicationException
	{
		/// <summary>
		/// Thrown on a 407 reply and when the user cancels the login dialog.
		/// </summary>
		public ProxyAuthenticationException() { }
		public ProxyAuthenticationException(string str) : base(str) { }
		public ProxyAuthenticationException(string str, System.Exception exc) : base(str, exc) { }
	}
}
