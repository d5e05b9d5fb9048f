/*
 * An exception carrying only a message and an optional inner exception, with no members of its
 * own.
 */
using System;

namespace Tvsu.Engine.Process
{
	public class HelpCenterInvalidServerException : Exception
	{
		public HelpCenterInvalidServerException()
		{
		}

		public HelpCenterInvalidServerException(string msg)
			: base(msg)
		{
		}

		public HelpCenterInvalidServerException(string msg, Exception inner)
			: base(msg, inner)
		{
		}
	}
}
