using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// An e-mail message: addresses, subject, text and HTML bodies, and MIME parts (attachments).
	/// EncodedContent is the whole message in MIME form.
	/// </summary>
	public class SmtpMail : MimePart
	{
		/// <summary>The line break of the message text.</summary>
		public const string CRLF = "\r\n";

		private MailAddress _from = new MailAddress("");
		private MailAddress _sender = new MailAddress("");
		private MailAddress _replyTo = new MailAddress("");
		private MailAddress _returnPath = new MailAddress("");
		private readonly AddressCollection _to = new AddressCollection();
		private readonly AddressCollection _cc = new AddressCollection();
		private readonly AddressCollection _bcc = new AddressCollection();
		private string _subject = "";
		private string _textBody = "";
		private string _htmlBody = "";
		private DkimConfig _dkimSignerConfig;
		private DeliveryNotificationOptions _deliveryNotification = DeliveryNotificationOptions.None;
		private bool _ignoreDeliveryNotificationError;

		/// <summary>
		/// A new message. The licence code goes to the licence check (MailHelper): a code that
		/// passes CheckLicense is accepted, any other goes to RegisterLicense, which throws when
		/// the code is not valid.
		/// </summary>
		public SmtpMail(string licenseCode)
			: this()
		{
			if (!MailHelper.CheckLicense(licenseCode, typeof(SmtpMail).FullName, true))
			{
				MailHelper.RegisterLicense(licenseCode, typeof(SmtpMail));
			}
		}

		internal SmtpMail()
		{
		}

		public MailAddress From
		{
			get { return _from; }
			set { _from = value; }
		}

		public MailAddress Sender
		{
			get { return _sender; }
			set { _sender = value; }
		}

		public MailAddress ReplyTo
		{
			get { return _replyTo; }
			set { _replyTo = value; }
		}

		/// <summary>Address that bounces go to (MAIL FROM); empty means From.</summary>
		public MailAddress ReturnPath
		{
			get { return _returnPath; }
			set { _returnPath = value; }
		}

		public AddressCollection To
		{
			get { return _to; }
		}

		public AddressCollection Cc
		{
			get { return _cc; }
		}

		public AddressCollection Bcc
		{
			get { return _bcc; }
		}

		/// <summary>All recipients: To, then Cc, then Bcc.</summary>
		public AddressCollection Recipients
		{
			get
			{
				AddressCollection all = new AddressCollection();
				foreach (MailAddress a in _to) all.Add(a);
				foreach (MailAddress a in _cc) all.Add(a);
				foreach (MailAddress a in _bcc) all.Add(a);
				return all;
			}
		}

		public string Subject
		{
			get { return _subject; }
			set { _subject = value; }
		}

		public string TextBody
		{
			get { return _textBody; }
			set { _textBody = value; }
		}

		public string HtmlBody
		{
			get { return _htmlBody; }
			set { _htmlBody = value; }
		}

		/// <summary>DKIM signature settings; null means the message is not signed.</summary>
		public DkimConfig DkimSignerConfig
		{
			get { return _dkimSignerConfig; }
			set { _dkimSignerConfig = value; }
		}

		public DeliveryNotificationOptions DeliveryNotification
		{
			get { return _deliveryNotification; }
			set { _deliveryNotification = value; }
		}

		/// <summary>Send anyway when the server does not offer delivery notifications.</summary>
		public bool IgnoreDeliveryNotificationError
		{
			get { return _ignoreDeliveryNotificationError; }
			set { _ignoreDeliveryNotificationError = value; }
		}

		/// <summary>The whole message: header fields, a blank line, then the MIME body.</summary>
		public override byte[] EncodedContent
		{
			get { return new DkimSigner(_dkimSignerConfig).Sign(Compose(true)); }
		}

		/// <summary>The message without its attachments (their parts are left out).</summary>
		public byte[] GetContentWithoutAttachment()
		{
			return Compose(false);
		}

		private byte[] Compose(bool withAttachments)
		{
			MimePart root = BuildBody();
			MimePart container = new MimePart();
			container.MimeParts.Add(root);
			foreach (object part in MimeParts)
			{
				if (withAttachments || !(part is Attachment))
				{
					container.MimeParts.Add(part);
				}
			}
			if (container.MimeParts.Count > 1)
			{
				container.Boundary = NewBoundary();
				root = container;
			}

			HeaderCollection headers = new HeaderCollection();
			foreach (HeaderItem item in Headers)
			{
				headers.Add(item);
			}
			if (_from.Address.Length > 0)
				headers.ReplaceHeader(new HeaderItem("From", _from.ToEncodedString(HeaderEncoding, Charset)));
			if (_sender.Address.Length > 0)
				headers.ReplaceHeader(new HeaderItem("Sender", _sender.ToEncodedString(HeaderEncoding, Charset)));
			if (_replyTo.Address.Length > 0)
				headers.ReplaceHeader(new HeaderItem("Reply-To", _replyTo.ToEncodedString(HeaderEncoding, Charset)));
			if (_to.Count > 0)
				headers.ReplaceHeader(new HeaderItem("To", _to.ToEncodedString(HeaderEncoding, Charset)));
			if (_cc.Count > 0)
				headers.ReplaceHeader(new HeaderItem("Cc", _cc.ToEncodedString(HeaderEncoding, Charset)));
			headers.ReplaceHeader(new HeaderItem("Subject", EncodedWordCodec.EncodeHeader(_subject, Charset, HeaderEncoding)));
			if (headers.GetValueOfKey("Date").Length == 0)
				headers.ReplaceHeader(new HeaderItem("Date", FormatDate(DateTime.Now)));
			headers.ReplaceHeader(new HeaderItem("MIME-Version", "1.0"));

			MemoryStream output = new MemoryStream();
			WriteText(output, headers.ToString());
			WritePart(output, root);
			return output.ToArray();
		}

		/// <summary>
		/// The text body, the HTML body, or both as multipart/alternative.
		/// </summary>
		private MimePart BuildBody()
		{
			MimePart text = (_textBody.Length > 0 || _htmlBody.Length == 0) ? BodyPart(_textBody, "text/plain") : null;
			MimePart html = (_htmlBody.Length > 0) ? BodyPart(_htmlBody, "text/html") : null;
			if (text == null)
				return html;
			if (html == null)
				return text;
			MimePart alternative = new MimePart();
			alternative.MimeParts.Add(text);
			alternative.MimeParts.Add(html);
			alternative.Boundary = NewBoundary();
			return alternative;
		}

		private MimePart BodyPart(string body, string contentType)
		{
			MimePart part = new MimePart();
			part.Charset = Charset;
			part.Headers.ReplaceHeader(new HeaderItem("Content-Type", string.Format("{0};{1}\tcharset=\"{2}\"", contentType, CRLF, Charset)));
			part.TransferEncoding = TransferEncoding;
			part.UnencodeContent = Encoding.GetEncoding(Charset).GetBytes(body);
			return part;
		}

		/// <summary>
		/// A part's own header fields, a blank line, then its content, or its sub parts between
		/// boundary lines.
		/// </summary>
		private static void WritePart(MemoryStream output, MimePart part)
		{
			WriteText(output, part.Headers.ToString() + CRLF);
			if (part.MimeParts.Count == 0)
			{
				byte[] content = part.EncodedContent;
				output.Write(content, 0, content.Length);
				return;
			}
			foreach (object sub in part.MimeParts)
			{
				WriteText(output, "--" + part.Boundary + CRLF);
				WritePart(output, (MimePart)sub);
				WriteText(output, CRLF);
			}
			WriteText(output, "--" + part.Boundary + "--" + CRLF);
		}

		private static void WriteText(MemoryStream output, string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			output.Write(data, 0, data.Length);
		}

		private static string NewBoundary()
		{
			return "_=_NextPart_" + Guid.NewGuid().ToString("N");
		}

		/// <summary>RFC 5322 date, e.g. "Tue, 01 Dec 2026 10:00:00 +0100".</summary>
		private static string FormatDate(DateTime time)
		{
			TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(time);
			string sign = offset < TimeSpan.Zero ? "-" : "+";
			offset = offset.Duration();
			return time.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)
				+ sign + offset.Hours.ToString("00") + offset.Minutes.ToString("00");
		}
	}
}
