/*
 * Signals a cancelled operation; Message always returns the same fixed text.
 */
using System;

namespace EASendMail
{
	internal sealed class OperationCancelledException : Exception
	{
		public override string Message => "Operation was cancelled!";
	}
}
