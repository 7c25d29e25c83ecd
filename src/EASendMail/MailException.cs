/*
 * Carries a failure as an exception: the constructor sets the code and detail, and origin, hint
 * and an SmtpResponse session can be attached later through setters.
 */
using System;

namespace EASendMail
{
	internal sealed class MailException : Exception
	{
		private SmtpResponse session;

		private string code = "";

		private string detail = "";

		/// <summary>
		/// Origin and hint start empty rather than null until a caller sets them.
		/// </summary>
		private string origin = "";

		private string hint = "";

		public string Code
		{
			get
			{
				return code;
			}
			set
			{
				code = value;
			}
		}

		/// <summary>
		/// Message returns Detail, so it follows later changes to Detail.
		/// </summary>
		public override string Message => detail;

		public string Detail
		{
			get
			{
				return detail;
			}
			set
			{
				detail = value;
			}
		}

		public string Origin
		{
			get
			{
				return origin;
			}
			set
			{
				origin = value;
			}
		}

		public SmtpResponse Session
		{
			get
			{
				return session;
			}
			set
			{
				session = value;
			}
		}

		public string Hint
		{
			get
			{
				return hint;
			}
			set
			{
				hint = value;
			}
		}

		public MailException(string code, string detail)
		{
			this.code = code;
			this.detail = detail;
		}
	}
}
