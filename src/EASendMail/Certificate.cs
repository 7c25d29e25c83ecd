using System;

namespace EASendMail
{
	/// <summary>
	/// Native certificate context of the obsolete MailAddress.Certificate; empty until one is
	/// attached, so its handle is zero.
	/// </summary>
	public class Certificate
	{
		private IntPtr _handle = IntPtr.Zero;

		public IntPtr Handle => _handle;
	}
}
