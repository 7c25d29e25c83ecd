using System.Collections;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// A list of mail addresses (To, Cc, Bcc, recipients).
	/// </summary>
	public sealed class AddressCollection : ArrayList
	{
		public AddressCollection()
		{
		}

		public int Add(MailAddress address)
		{
			return base.Add(address);
		}

		public new MailAddress this[int index]
		{
			get { return (MailAddress)base[index]; }
		}

		/// <summary>
		/// The addresses encoded for a header field, separated by commas and folded one per line.
		/// </summary>
		public string ToEncodedString(HeaderEncodingType encodingType, string charset)
		{
			StringBuilder sb = new StringBuilder();
			foreach (MailAddress address in this)
			{
				if (sb.Length > 0)
				{
					sb.Append(",").Append(MimePart.FoldingBreak);
				}
				sb.Append(address.ToEncodedString(encodingType, charset));
			}
			return sb.ToString();
		}
	}
}
