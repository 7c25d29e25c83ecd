/*
 * Static helpers for the mail code: decoding length-prefixed 6-bit text lines, reading a file or
 * HTTP resource into a string, building Message-ID values in several client styles, mapping
 * transfer encodings to header tokens, word-wrapping text, and pulling header fields and
 * attributes out of raw MIME bytes. The header parsers work on ComplexPos cursors and clone the
 * cursor they are given before moving it, so the caller's position is left untouched. They treat a
 * line starting with a space or tab as a continuation of the line before it, and an empty line as
 * the end of the header block. MessageIdGenerator takes its host from GetLocalHostName only when
 * none is passed in, while ExchangeMessageIdGenerator always does.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EASendMail {
	internal sealed class Utils {
		public static int MaxLineLength = 76;
		public static string CrLf = "\r\n";
		/// <summary>
		/// A line break followed by a tab. The header parsers below read a line that starts with a
		/// tab as part of the previous header.
		/// </summary>
		public static string FoldedCrLf = "\r\n\t";

		/// <summary>
		/// These four values are computed once, when the type initializes, by passing each string
		/// through Decrypt.
		/// </summary>
		static private string m_author = Decrypt("ezdFOUY2QjMyLTExMjAtNGQ1OC1BM0ExLUJEN0I4NjU0RUI3QX0=");
		static private string m_license = Decrypt("e0IyMEE0QTUzLUU1M0ItNERCOS1BNjVELUJCREY2QzcxOUQzRn0=");
		static private string m_copyright = Decrypt("e0FCMzNCNDZCLUQ1RUYtNDAwNS1BNEU1LTBCN0ZCRERFMUExM30=");
		static private string m_zuuid = Decrypt("ezk5MkY3QzlFLUQwMDItNDhjNy1BNTU3LTNGQTJBMDNBN0MzQn0=");

		/// <summary>
		/// Only Base64-decodes the input and reads the bytes with Encoding.Default; no key is
		/// involved. Input that is not valid Base64 makes Convert throw.
		/// </summary>
		internal static string Decrypt(string encoded)
		{
			byte[] data = System.Convert.FromBase64String(encoded);
			return System.Text.Encoding.Default.GetString(data, 0, data.Length);
		}

		/// <summary>
		/// Rejects the call when it is disabled, or when the code is empty or longer than 2006
		/// characters, before the code reaches VerifyLicense.
		/// </summary>
		internal static bool CheckLicense(string licenseCode, string productName, bool enabled)
		{
			if ( !enabled )
				return false;

			if ( licenseCode.Length > 2006 )
				return false;

			if ( licenseCode.Length == 0 )
				return false;

			return VerifyLicense(licenseCode, productName, enabled);
		}

		/// <summary>
		/// The result depends only on licenseCode; productName and enabled are not passed on.
		/// </summary>
		internal static bool VerifyLicense(string licenseCode, string productName, bool enabled)
		{
			return LicenseCode.Verify(licenseCode);
		}

		internal static bool LoadLicense(string licenseCode, Type type)
		{
			LicenseCode license = new LicenseCode();
			license.Load(licenseCode);
			return false;
		}

		#region Base64 helper
		private	static readonly byte[] s_base64Alphabet = Encoding.Default.GetBytes (
				"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
		
		/// <summary>
		/// Each line starts with a length character, and every later character, minus 32, gives one
		/// 6-bit value. Four values make three bytes. Passing output as null only counts the
		/// decoded bytes, so a caller can size the buffer and then call again. Example: the line
		/// "#86)C" has length '#' (35-32=3) and values 24,22,9,35. These give
		/// (24&lt;&lt;2)+(22&gt;&gt;4)=97, (22&lt;&lt;4)+(9&gt;&gt;2)=354, truncated to 98, and
		/// (9&lt;&lt;6)+35=611, truncated to 99, which is "abc".
		/// </summary>
		public static int FromBase64 (byte[] input, int offset, int inlen, ref byte[] output) 
		{
			int outpos = 0;
			if ( inlen == 0 )
				return outpos;
			
			int j=0;
			int remaining = 0;
			// The input is read through a ComplexPos cursor. The end cursor is a clone moved inlen
			// bytes on, and the loop stops when the read cursor reaches it.
			ComplexPos inpos_cmplx = (ComplexPos)input;
			inpos_cmplx += offset;
			ComplexPos endpos_cmplx = inpos_cmplx.Clone();
			endpos_cmplx += inlen;

			while(inpos_cmplx.Position < endpos_cmplx.Position)
			{
				// A new zero-filled quad is made for each group, so a group cut short by a line
				// end or a NUL leaves zeros in its unused slots.
				byte[] quad = new byte[4];

				int i=0;
				byte inbyte;
				do   // get a quad worth of bytes 
				{
					inbyte = inpos_cmplx.GetByte();
					inpos_cmplx++;

					// A backtick stands for a space, which becomes 0 after the subtraction of 32.
					if ( inbyte == '`' )
					{
						inbyte = (byte)' ';
					}
					else if ( inbyte == '\r' || inbyte == '\n' )
					{
						// Steps over the LF of a CR LF pair. The end of the data or a NUL right
						// after the line break ends the quad early.
						if ( inbyte == '\r' && inpos_cmplx<endpos_cmplx && inpos_cmplx.GetByte() == '\n' )
							inpos_cmplx++;
						if ( !(inpos_cmplx<endpos_cmplx) || inpos_cmplx.GetByte() == 0 )
							break;
						// After a line break the next printable character is read as the new
						// line's length byte.
						j = 0;
					}
					else if ( inbyte == 0 )
					{
						break; 
					}

					// Spaces are skipped before the length byte. After it, a space counts as the
					// value 0.
					if ( inbyte > ' ' || j > 0 )
					{
						inbyte -= 32;
						if ( j == 0 ) 
						{
							j = inbyte;
							remaining = inbyte;
						}
						else
						{
							quad[i] = inbyte;
							i++; 
						}
					}
				}
				while (inpos_cmplx<endpos_cmplx && i<4);

				// At most three bytes are produced per quad, and none once the line's length is
				// used up.
				int bytes = System.Math.Min(remaining, 3);
				if ( output != null ) 
				{

					if (bytes > 0) output[outpos] = (byte)((quad[0] << 2) + (quad[1] >> 4));
					if (bytes > 1) output[outpos+1] = (byte)((quad[1] << 4) + (quad[2] >> 2));
					if (bytes > 2) output[outpos+2] = (byte)((quad[2] << 6) + quad[3]);
					
				}
				// At most three bytes are counted per quad, limited by the bytes still left in
				// the line as given by its length byte.
				outpos += bytes;
				remaining -= bytes;
			}

			return outpos;
		}
		#endregion
			
		#region File/Web helper

		public static string Load(string filePath, System.Text.Encoding encoding)
		{
			string httpProtocol = "http";
			// The comparison ignores case and matches only the first four characters, so "https"
			// addresses also go through the web branch.
			if ( String.Compare(filePath,0, httpProtocol,0, httpProtocol.Length, true) == 0 )
			{
                        
				WebResponse webResponse = WebRequest.Create(filePath).GetResponse();
				Stream webStream = webResponse.GetResponseStream();
				byte[] webData = new byte[512];
				int offset = 0;
				StringBuilder html = new StringBuilder();
				// One decoder is kept across the 512-byte chunks, so a multi-byte character split
				// across two chunks still decodes.
				Decoder decoder = encoding.GetDecoder();
				char[] chars = new char[encoding.GetMaxCharCount(webData.Length)];
				while ( (offset = webStream.Read (webData, 0, webData.Length)) > 0)
				{
					int charCount = decoder.GetChars(webData, 0, offset, chars, 0);
					html.Append(chars, 0, charCount);
				}
				// The final call with flush set to true emits any bytes the decoder still holds
				// from an incomplete last character.
				int rest = decoder.GetChars(webData, 0, 0, chars, 0, true);
				html.Append(chars, 0, rest);
				webStream.Close();
				webResponse.Close();
				return html.ToString();
			}
			else
			{
				// Anything that does not start with "http" is read as a local path. The whole file
				// is read into one buffer and decoded with the encoding the caller gives.
				FileStream fs = new FileStream(filePath,FileMode.Open, FileAccess.Read, FileShare.Read);

				byte[] bytes = new byte[fs.Length];
				fs.Read(bytes, 0, (int)fs.Length);
				fs.Close();

				return encoding.GetString( bytes, 0, bytes.Length );
			}
		}
		#endregion

		#region Message Id
		public static string MessageIdGenerator(string hostName, EASendMail.MailStyle mailStyle, long tick, int sequence)
		{
			string sTick;
			string sSequence;
			System.Text.StringBuilder sb;
			string localHost = String.IsNullOrEmpty(hostName) ? GetLocalHostName() : hostName;

			// The tick and the sequence are joined as decimal text, for example tick 5 and
			// sequence 7 give "57", and this text is then encoded.
			sTick = String.Format("{0}{1}", tick, sequence);
			sb = new StringBuilder();
			sb.Append(EncodingUtil.ToBase64StringIgnoreWrap(sTick));

			sSequence = sequence.ToString("x3");
			// Three characters at index 24 are replaced by the sequence in at least three hex
			// digits (10 becomes "00a"). The encoded text must therefore be at least 27 characters
			// long, or Remove throws.
			sb.Remove(24, 3);
			sb.Insert(24, sSequence);

			if(mailStyle == default(EASendMail.MailStyle))
			{
				return String.Format("<{0}@{1}>", sb.ToString(), localHost);
			}
			else if(mailStyle == EASendMail.MailStyle.OutlookExpressStyle )
			{
				// Outlook Express style keeps the first 30 characters and overwrites fixed
				// positions with '0' and '$'. The result keeps the "<id@host>" form.
				sb[0]='0';
				sb.Remove(30, sb.Length-30);

				sb[1]='0';
				sb[12]='$';

				sb[21]='$';
				sb[22]='0';
				sb[23]='0';
                    
				return String.Format("<{0}@{1}>", sb.ToString(), localHost);                     
			}
			else if(mailStyle == EASendMail.MailStyle.OutlookStyle)
			{
				// Outlook style keeps 28 characters and moves each digit into the letters 'g' to
				// 'p' (103 is 'g'). For example '3' gives 103+51-48=106, which is 'j', and becomes
				// 'J' after ToUpper. A dot, not '@', joins the id to the host, and there are no
				// angle brackets.
				sb.Remove(28, sb.Length-28);

				char tickChar;
				string tickString = sb.ToString();

				// clear
				sb.Remove(0, sb.Length);

				for (int i = 0; i < tickString.Length; i++)
				{
					tickChar = tickString[i];
					if (tickChar >= '0' && tickChar <= '9')
					{
						tickChar = System.Convert.ToChar(103 + tickChar - 48);
					}
					sb.Append(tickChar);
				}

				return String.Format("<{0}.{1}>", sb.ToString().ToUpper(), localHost);
			}

			// Any MailStyle value not handled above gives an empty string.
			return "";
		}

		public static string ExchangeMessageIdGenerator(EASendMail.MailStyle mailStyle, int sequence)
		{
			string localHost = GetLocalHostName().ToUpper();
			// Only the low 32 bits of the current tick count are kept. The sequence is zero-padded
			// to ten digits, so 42 becomes "0000000042".
			UInt32 tick = (UInt32)System.DateTime.Now.Ticks;		

			return String.Format("{0}_{1}@{2}", tick, sequence.ToString("d10"), localHost);
		}

		public static string ExchangeTecordIndex(string scdoid, string parameters)
		{	
			// A colon is taken to mean the value already names its server, so it is returned
			// unchanged.
			if(scdoid.IndexOf(":") != -1) // already include server name;
				return scdoid;

			string separator = "\\/";
			string serverName = parameters.TrimEnd(separator.ToCharArray());		
			// When the item path starts with a slash or backslash and the server is an http or
			// https URL, the server is cut back to the scheme and host. The path is then joined to
			// that root rather than to any path in the server value.
			if(scdoid.IndexOfAny(separator.ToCharArray()) == 0 )
			{
				if(String.Compare(serverName,0, "http://",0, "http://".Length, true) == 0)
				{
					int pos = serverName.IndexOfAny(separator.ToCharArray(),"http://".Length);
					if( pos != -1)
						serverName = serverName.Substring(0,pos);
				}
				else if(String.Compare(serverName,0,"https://", 0, "https://".Length, true) == 0)
				{
					// remove protocol define
					int pos = serverName.IndexOfAny(separator.ToCharArray(),"https://".Length);
					if(pos != -1)
						serverName = serverName.Substring(0,pos);
				}
			}

			string request = scdoid.TrimStart(separator.ToCharArray());

			// The joining separator follows the server value: '/' when it contains a forward slash
			// (any URL), a backslash otherwise.
			if( serverName.IndexOf('/') != -1)
				return String.Format("{0}/{1}", serverName, request);
			else
				return String.Format("{0}\\{1}", serverName, request);

		}

		#endregion

		#region Transfer encoding type
		// convert EASendMail.TransferEncodingType to string
		public static string TransferEncodingTypeToString(EASendMail.TransferEncodingType transferEncodingType)
		{
			string transferEncoding = "7bit";

			// Values not listed here keep the "7bit" default. Encoding8bitNoWrap writes the same
			// "8bit" token as Encoding8bit.
			switch(transferEncodingType)
			{
				case EASendMail.TransferEncodingType.Encoding7bit:
					transferEncoding = "7bit";
					break;
				case EASendMail.TransferEncodingType.EncodingBase64:
					transferEncoding = "base64";
					break;
				case EASendMail.TransferEncodingType.EncodingQuotedPrintable:
					transferEncoding = "quoted-printable";
					break;
				case EASendMail.TransferEncodingType.Encoding8bit:
					transferEncoding = "8bit";
					break;
				case EASendMail.TransferEncodingType.Encoding8bitNoWrap:
					transferEncoding = "8bit";
					break;
			}

			return transferEncoding;
		}
		#endregion

		#region Host name		
		// get local machine name
		public static string GetLocalHostName()
		{			
			string hostName = "host";
			try
			{
				hostName = System.Environment.MachineName;

				// The name is cut to 64 characters before the Punycode conversion. Dots, hyphens,
				// spaces and tabs are then trimmed from both ends, and an empty result falls back
				// to "host".
				if(hostName.Length > 64)
				{
					hostName = hostName.Substring(0, 64);
				}
					
				hostName = NetworkUtil.ConvertToPuny(hostName, true).Trim(".- \t".ToCharArray());

				if(hostName.Length == 0)
					hostName = "host";
			}
			catch
			{	
			}

			return hostName;
		}

		// return local host.
		public static string GetDefaultDomain()
		{
			string hostName = GetLocalHostName();

			// A name with no dot gets ".domain" appended, so "PC1" becomes "PC1.domain".
			if( hostName.IndexOf(".") == -1)
				hostName += ".domain";

			return hostName;
		}
		#endregion

		#region text formatter
		/// <summary>
		/// Wraps text into windows of maxWidth characters (at least 10). Line feeds already in a
		/// window are copied through, and the loop then starts a fresh window after them.
		/// </summary>
		public static string WordwarpText(string text, int maxWidth, string lineBreak)
		{
			StringBuilder sBuilder = new StringBuilder();

			if(text == null)
				return sBuilder.ToString();

			string newLine = (lineBreak == null) ? "\r\n" : lineBreak;

			if(maxWidth < 10)
			{
				maxWidth = 10;
			}

			char[] wrapchars={' ', '\t', ';', ',', '?', '!'};

			int pos = 0, chop;
			while(pos < text.Length)
			{
				if(text.Length-pos < maxWidth)
				{
					sBuilder.Append(text.Substring(pos));
					break;
				}

				string strline = text.Substring(pos, maxWidth);
				while((chop=strline.IndexOf('\n')) != -1)
				{
					sBuilder.Append(strline.Substring(0, chop+1));
					strline = strline.Substring(chop+1);
					pos += (chop+1);
				}
 
				if(strline.Length < maxWidth)
				{
					continue;
				}

				// When the character two places past the window is CR or LF, the window is copied
				// without adding a break.
				if(pos + strline.Length < text.Length - 1)
				{
					if(text[pos + strline.Length + 1] == '\r' || text[pos + strline.Length + 1] == '\n')
					{
						sBuilder.Append(strline);
						pos += strline.Length;
						continue;
					}
				}
 
				// try to break it apart.
				chop = strline.LastIndexOfAny(wrapchars);
				if(chop != -1)
				{					
					sBuilder.Append(strline.Substring(0,chop+1));
					sBuilder.Append(newLine);	
					pos += (chop+1);					
				}
				else
				{	
					sBuilder.Append(strline);
					sBuilder.Append(newLine);
					pos += strline.Length;
				}
			}		

			return sBuilder.ToString();
		}

		#endregion

		#region Parsing
		public static string GetFileName(string filePath)
		{
			// Takes the part after the last slash or backslash, trimmed, so "C:\dir\a.txt " gives
			// "a.txt".
			int pos = filePath.LastIndexOfAny("\\/".ToCharArray());
			string fileName;
			if ( pos==-1 )
			{
				fileName = filePath.Trim();
			}
			else
			{
				fileName = filePath.Substring(pos+1).Trim();	
			}

			return fileName;
		}

		public static bool ParseHttpFormAttribute(ComplexPos content, ref string attribute)
		{			
			attribute = "";
			if(content.IsEmpty() )
				return false;

			// The attribute is the text before the first ';', or the whole content when there is
			// none, trimmed of whitespace and ';'. For example "form-data; name=x" gives
			// "form-data". False is returned only for empty content.
			ComplexPos headerEnd = content.FindNext((byte)';');
			if( headerEnd == null )
			{
				attribute = content.ToString();
			}
			else
			{
				attribute = content.GetString(headerEnd - content);
			}
            
			attribute = attribute.Trim(" \r\n\t;".ToCharArray());


			return true;
		}

		public static bool ParseAttributeValue(ComplexPos header, string attribute, ref string strValue)
		{
			strValue = "";

			if(header.IsEmpty() || attribute.Length == 0)
				return false;
			
			ComplexPos pCmplx = header.Clone();
			if( pCmplx.Length == 0)
				return false;

			// attributes start after the first ';'
			while((pCmplx = pCmplx.FindNext((byte)';')) != null)
			{
				// jump space
				while(pCmplx.Value == ';' || pCmplx.Value == ' ' || pCmplx.Value == '\t' 
					|| pCmplx.Value == '\r' || pCmplx.Value == '\n')
					pCmplx++;

				if( pCmplx.AtEnd )
					return false;

				if(ComplexPos.Compare(pCmplx, attribute, attribute.Length) == 0 )
				{
					pCmplx+=attribute.Length;
					// jump space
					while(pCmplx.Value == ' ' || pCmplx.Value == '\t' 
						|| pCmplx.Value == '\r' || pCmplx.Value == '\n')
						pCmplx++ ;

					if( pCmplx.AtEnd )
						break;

						
					// When the name matches but no '=' follows, the search goes on to the next
					// ';'. This keeps "filename" from matching "filename*=".
					if(pCmplx.Value == '=')
					{
						pCmplx++;

						// jump space
						while(pCmplx.Value == ' ' || pCmplx.Value == '\t' 
							|| pCmplx.Value == '\r' || pCmplx.Value == '\n')
							pCmplx++ ;

						if( pCmplx.AtEnd )
							return true;

						byte splitter = (byte)';';
						// A quoted value runs to the closing quote, so "a;b.txt" keeps its ';'. An
						// unquoted value ends at the next ';' or the end of the content.
						if(pCmplx.Value == '\"')
						{
							pCmplx++;
							splitter = (byte)'\"';
						}

						ComplexPos endPos = pCmplx.FindNext(splitter);
						if(endPos == null)
							strValue = pCmplx.ToString();
						else
							strValue = pCmplx.GetString(endPos - pCmplx);
						strValue = strValue.Trim(" \r\n\t;\"".ToCharArray());
						
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the header whose zero-based index among header lines is lineCount. Continuation
		/// lines are not counted. Scanning stops with false at an empty line or when no further
		/// line exists.
		/// </summary>
		public static bool ParseMessageHeader(ComplexPos content, ref string header, ref string value, int lineCount, ref int position)
		{
			int line = 0;
			bool isFirstLine = true;

			ComplexPos pCmplx = content.Clone();
			
			header = "";
			value = "";
					
			if ( pCmplx.IsEmpty() )
				return false;

			if ( pCmplx.Length == 0 )
				return false;

			while ( true )
			{
				if (!isFirstLine)
				{
					if  ( pCmplx.AtEnd )
						return false;
					
					pCmplx = pCmplx.FindNext((byte)'\n');
					if ( pCmplx == null )
						return false;
				}
				isFirstLine = false;

				if ( pCmplx.Value == '\n' )
				{
					pCmplx++;
						
					// A line starting with a space or tab continues the previous header, so it is
					// skipped without being counted.
					if ( pCmplx.Value == ' ' || pCmplx.Value == '\t' )
					{
						continue;
					}

					// an empty line ends the header
					if ( ComplexPos.Compare(pCmplx, "\r\n", "\r\n".Length) == 0 )
						return false;
				}

				ComplexPos colonCmplx = pCmplx.FindNext((byte)':');
				if ( colonCmplx == null )
				{
					pCmplx++;
					continue;
				}

				header = pCmplx.GetString(colonCmplx-pCmplx);
				pCmplx = colonCmplx.Clone();
				if ( pCmplx.Value != ':' )
					continue;
				pCmplx++;

				// The header just read is at index lineCount (0 is the first), so its value is
				// read from just after the colon.
				if( line == lineCount)
					break;
				line ++;
			}

			ComplexPos valueEndPos = pCmplx.Clone();
			ComplexPos nextLine;
			// The value takes in every following line that starts with a space or tab. Only the
			// ends are trimmed, so inner CRLF and tab pairs stay in the value.
			while(true)
			{
				nextLine = valueEndPos.FindNext((byte)'\n');
				if( nextLine == null)
				{
					value = pCmplx.ToString();
					break;
				}
					
				nextLine++;
				if( nextLine.Value != ' ' && nextLine.Value != '\t')
				{
					value = pCmplx.GetString(nextLine - pCmplx);
					break;
				}
				valueEndPos = nextLine.Clone();
			}

			// The untrimmed value length is added, so position is the offset from content to just
			// past the header's last line break.
			position = pCmplx - content + value.Length;
			header = header.Trim("\r\n\t ".ToCharArray()) ;
			value = value.Trim("\r\n\t ".ToCharArray());
			return true;
		}

		public static bool FindHeaderValue(ComplexPos content, string headerName, ref string value, ref int position, ref int endPosition)
		{
			bool isFirstLine = true;

			ComplexPos pCmplx = content.Clone();
			value = "";

			if ( headerName.Length == 0 )
				return false;

			if ( pCmplx.IsEmpty() )
				return false;

			while ( true )
			{
				if ( !isFirstLine )
				{
					if ( pCmplx.AtEnd )
						return false;

					// Each iteration looks only at line starts. Continuation lines are skipped,
					// and an empty line ends the search with false.
					pCmplx = pCmplx.NextLine();
					if ( pCmplx == null )
						return false;

					// folded line
					if ( pCmplx.Value == ' ' || pCmplx.Value == '\t' )
						continue;

					// an empty line ends the header
					if ( pCmplx.Value == '\r' || pCmplx.Value == '\n' )
						return false;
				}
				isFirstLine = false;

				// The name is compared at the line start and must be followed directly by ':'. So
				// "To" does not match "Too:", and no whitespace is allowed before the colon.
				if ( ComplexPos.Compare(pCmplx, headerName, headerName.Length) != 0 )
					continue;

				// Position is written as soon as the name matches, before the colon is checked. It
				// holds the cursor's own Position, while endPosition below is measured from
				// content.
				position = pCmplx.Position;
				pCmplx += headerName.Length;
				if ( pCmplx.Value != ':' )
					continue;

				pCmplx++;
				break;
			}

			ComplexPos valueEndPos = pCmplx.Clone();
			ComplexPos nextLine;
			while ( true )
			{
				nextLine = valueEndPos.NextLine();
				if ( nextLine == null )
				{
					value = pCmplx.ToString();
					break;
				}

				if ( nextLine.Value != ' ' && nextLine.Value != '\t' )
				{
					value = pCmplx.GetString(nextLine - pCmplx);
					break;
				}
				valueEndPos = nextLine.Clone();
			}

			// endPosition is the offset from content to the end of the raw value, including its
			// continuation lines and final line break.
			endPosition = pCmplx - content + value.Length;
			value = value.Trim("\r\n \t".ToCharArray());
			return true;
		}
		#endregion

		#region default encoding. 
		/// <summary>
		/// Gives the charset name used when no other encoding is chosen.
		/// </summary>
		public static string DefaultEncoding()
		{			
			return "utf-8";
		}
		#endregion
    }
}
