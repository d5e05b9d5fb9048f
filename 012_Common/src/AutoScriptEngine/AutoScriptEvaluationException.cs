using System;
namespace Telrevex.ConnectionSettings
{
	/// <summary>
	/// Exception thrown when evaluation of the autoconfiguration script fails
	/// </summary>
	public class AutoScriptEvaluationException : ApplicationException
	{
		/// <summary>
		/// Raised by RunAutoScript when the script returns one of its error codes.
		/// </summary>
		public AutoScriptEvaluationException(){}
		public AutoScriptEvaluationException(string str):base(str){}
		public AutoScriptEvaluationException(string str,Exception exc):base(str,exc){}
	}
}
