using System;
using System.IO;
using System.Text;
using EASendMail;

#if LEFT_OUT // repeat of the mail utility class: the copy built is EASendMail/MailHelper.cs (core)
internal sealed class MailUtility 
{
    /// <summary>
    /// 76 is the MIME limit for encoded line length, not counting CRLF.
    /// </summary>
    public static Int32 MaxLineLength = 76;
    public static String NewLine = "\r\n";
    /// <summary>
    /// CRLF followed by a tab continues a folded header line.
    /// </summary>
    public static String FoldingNewLine = "\r\n\t";

    // decode a base64 string with the default encoding
    internal static string DecodeBase64(string source)
    {
        // Invalid base64 throws FormatException. Encoding.Default is the machine's ANSI code page,
        // so the text depends on system settings.
        byte[] bytes = System.Convert.FromBase64String(source);
        return System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);
    }

    internal static bool CheckDomain(string domain, String value, bool enabled)
    {
        // Disabled, empty or over 2006 characters gives false; a null domain throws.
        if (enabled == false) {
            return false;
        }
        if (domain.Length > 2006) {
            return false;
        }
        if (domain.Length == 0)  {
            return false;
        }
        return ValidateDomain(domain, value, enabled);
    }

    internal static bool ValidateDomain(String domain, String value, bool enabled)
    {
        return zlyaxtmi.zsbanbhv(domain);
    }

    internal static bool ParseDomain(String domain, System.Type type)
    {
        zlyaxtmi parser = new zlyaxtmi();
        parser.zsbanbhr(domain);
        return false;
    }

	// decode uuencoded data
	public static Int32 UUDecode(byte[] src, Int32 idx, Int32 count, ref byte[] buffer)
		{
			// Returns the decoded byte count; with a null buffer it only counts. num grows by at
			// most 3 per group, limited by the bytes left in the line as given by its length.
			int num = 0;
			if (count == 0)
			{
				return num;
			}
			int lineLength = 0;
			int remaining = 0;
			int pos = 0;
			zlyaxtky current = (zlyaxtky)src;
			current += idx;
			zlyaxtky end = current.zfxrdsvp();
			end += count;
			while (current.zhcmantp < end.zhcmantp)
			{
				byte ch;
				byte[] quad = new byte[4];
				pos = 0;
				do 
				{
					ch = current.zfxrdsvm();
					current++;
					// A backtick stands for a space, which decodes to zero.
					if (ch == 96)
					{
						ch = 0x20;
					}
					else if ((ch == 13) || (ch == 10))
					{
						// The LF of a CRLF pair is consumed together with the CR; the reset makes the
						// next line's first character its length again.
						if (ch == 13 && current < end && current.zfxrdsvm() == 10)
						{
							current++;
						}
						if (!(current < end) || current.zfxrdsvm() == 0)
						{
							break;
						}
						lineLength = 0;
					}
					else if (ch == 0)
					{
						break;
					}
					// Characters at or below space are ignored until a length character is seen;
					// that character is not stored in quad.
					if ((ch > 0x20) || (lineLength > 0))
					{
						ch -= 0x20;
						if (lineLength == 0)
						{
							lineLength = ch;
							remaining = ch;
						}
						else
						{
							quad[pos] = ch;
							pos++;
						}
					}
				}
				while (current < end && pos < 4);
				int bytes = System.Math.Min(remaining, 3);
				if (buffer != null)
				{
					// Casts to byte drop the overflow bits. Example: quad 16, 54, 5, 52 gives 67,
					// 97, 116 ("Cat"); the middle byte is 865 cut to 97.
					if (bytes > 0) buffer[num] = (byte)((quad[0] << 2) + (quad[1] >> 4));
					if (bytes > 1) buffer[num + 1] = (byte)((quad[1] << 4) + (quad[2] >> 2));
					if (bytes > 2) buffer[num + 2] = (byte)((quad[2] << 6) + quad[3]);
				}
				num += bytes;
				remaining -= bytes;
			}
			return num;
		}

		public static string ReadFileText( string filepath, Encoding encode )
		{
            string prefix = "http";

			// Paths starting with "http" in any case are not read and return null.
			if ( String.Compare( filepath, 0, prefix, 0, prefix.Length, true) == 0 )
			{
				return null;
			}

			FileStream filestream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read);
			// A file of 2 GB or more makes ToInt32 throw OverflowException.
			byte[] bytes = new byte[System.Convert.ToInt32(filestream.Length)];
            filestream.Read(bytes, 0, System.Convert.ToInt32(filestream.Length));
            filestream.Close();

			return encode.GetString( bytes, 0, bytes.Length );
		}

		public static string GenerateMessageId( string peer, MailStyle mstyle, 
			long currenttime, Int32 id )
		{
			string hosname;
			
			if ( peer == null || peer.Length == 0 )
			{
				// use the default host name
				hosname = GetHostName();
			}
			else
			{
				hosname = peer;
			}

			// Use tick count and id to generate message
			string msgstr = string.Format("{0}{1}", currenttime, id);
			string tmp = zlyaxtlc.zkkkskdt(msgstr);
			
			StringBuilder sb = new StringBuilder();
			sb.Append(tmp);

			string idhex = id.ToString("x3");
			// The string from zlyaxtlc.zkkkskdt must have at least 27 characters here (28 for
			// Outlook style, 30 for Outlook Express) or Remove throws. id is inserted as at least
			// three hex digits: 10 gives "00a", and ids of 0x1000 or more insert more than three.
			sb.Remove(24, 3);
			sb.Insert(24, idhex);
			
			if ( mstyle == MailStyle.Regular )
			{
				string msgid = sb.ToString();
				return string.Format("<{0}@{1}>", msgid, hosname);
			}
			else if (mstyle == MailStyle.OutlookExpressStyle )
			{
                sb[0] = '0';
                sb[1] = '0';
                sb[12] = System.Convert.ToChar("$");
                sb[21] = System.Convert.ToChar("$");
                sb[22] = System.Convert.ToChar("0");
                sb[23] = System.Convert.ToChar("0");

				sb.Remove(30, sb.Length - 30);
				
				return string.Format("<{0}@{1}>", sb.ToString(), hosname);
			}
			else if (mstyle == MailStyle.OutlookStyle )
			{
				// After truncation to 28 characters, digits become 'g'-'p' and everything is
				// uppercased; '3' ends up as 'J'.
				sb.Remove(28, sb.Length - 28);
				string tmpstring = sb.ToString();

				sb.Remove(0, sb.Length);
				for (int i = 0; i < tmpstring.Length; i++)
				{
                    Int32 c = tmpstring[i];
					if ( c >= 48 && c <= 57 )  // '0'-'9'
					{
						c = 103 + c - 48; // convert '0'-'9' to 'g'-'p'
					}
					sb.Append(System.Convert.ToChar(c));
				}
				// This style joins id and host with '.', not '@'.
				return string.Format("<{0}.{1}>", sb.ToString().ToUpper(), hosname);
			}
			// Any other style yields an empty id.
			return "";
		}

		// fixed host name, it is necessary since Windows CE/PocketPC
		// does not start winsock by default.
		public static string GetHostName()
		{
			return "pocketpc.local";
		}

		// get the default domain name.
		public static string GetDefaultDomain()
		{
			string host = GetHostName();

			// With the fixed host name, which contains a dot, ".domain" is never appended.
			if ( host.IndexOf(".") == -1 )
			{
				host += ".domain";
			}
			return host;
		}

		public static string GenerateContentId(MailStyle mstyle, Int32 count0)
		{
			string host = GetHostName().ToUpper();
            // Only the low 32 bits of the tick count are kept; count0 is padded to ten digits, so
            // 5 gives "0000000005".
            uint dtime = (uint)DateTime.Now.Ticks;
            return string.Format("{0}_{1}@{2}", dtime, count0.ToString("d10"), host);
		}

		//Combine the file path to a URL
		public static string CombineUrl( string uri, string basedir )
		{
			// Any ':' (scheme or drive letter) means uri is returned as is.
			if (uri.IndexOf(":") != -1)
			{
				return uri;
			}

			string c = "\\/";
			string base1 = basedir.TrimEnd(c.ToCharArray());
			if ( uri.IndexOfAny(c.ToCharArray()) == 0)
			{
                if (String.Compare(base1, 0, "http://", 0, "http://".Length, true) == 0)
				{
					// begin with http://
					int pos = base1.IndexOfAny( c.ToCharArray(), "http://".Length);
					if ( pos != -1)
					{					
						base1 = base1.Substring( 0, pos);
					}
                }
                else if (String.Compare(base1, 0, "https://", 0, "https://".Length, true) == 0)
				{
					// begin with https://
					int pos = base1.IndexOfAny( c.ToCharArray(), "https://".Length);
					if ( pos != -1)
					{					
						base1 = base1.Substring( 0, pos);
					}
				}
			}
                        
			string url = uri.TrimStart( c.ToCharArray() );

			// The joining separator follows the base: '/' if it has one, else '\'; "a.gif" with
			// "c:\mail\" gives "c:\mail\a.gif".
			if ( base1.IndexOf('/') != -1 )
			{
				return string.Format("{0}/{1}", base1, url);
			}
			else
			{
				return string.Format("{0}\\{1}", base1, url);
			}
		}
                
		// Get the encode content-transfer-encoding string
		public static string GetTransferEncodingName( TransferEncodingType encode) 
		{
			string ret = "7bit";
			switch (encode)
			{
				case TransferEncodingType.Encoding7bit:
					ret = "7bit";
					break;
				case TransferEncodingType.EncodingBase64:
					ret = "base64";
					break;
			
				case TransferEncodingType.EncodingQuotedPrintable:
					ret = "quoted-printable";
					break;
			
				case TransferEncodingType.Encoding8bit:
					ret = "8bit";
					break;
			    // Also reported as "8bit"; any unlisted value gives "7bit".
			    case TransferEncodingType.Encoding8bitNoWrap:
				    ret = "8bit";
				    break;
			}
			return ret;
		}
                
		//Soft Wrap Text
		public static string SoftWrap( string strtext, Int32 max_line_length, string newline )
		{
			// Breaks after the last space, tab, ';', ',', '?' or '!' in each window, keeping it on
			// the first line; with none, cuts at the limit. Null text gives "". Example: limit 10,
			// "aaaa bbbb cccc dddd" becomes "aaaa bbbb ", newline, "cccc dddd".
			System.Text.StringBuilder sb = new StringBuilder();
			if ( strtext == null )
			{
				return sb.ToString();
			}
			string newline0 = newline == null ? "\r\n" : newline;
			if ( max_line_length < 10 )
			{
				max_line_length = 10;
			}
			char[] delimiters = new char[] { ' ', '\t', ';', ',', '?', '!' };
			Int32 start = 0;
				
			while ( start < strtext.Length )
			{
                if (strtext.Length - start < max_line_length)
				{
					sb.Append( strtext.Substring( start ) );
					break;
				}
				Int32 len = max_line_length;
				string tmp = strtext.Substring( start, len );
				Int32 hardbreak = -1;
				// LFs inside the window are kept and the start moves past them, so existing breaks
				// restart the count.
				while ( (hardbreak = tmp.IndexOf( "\n" )) != -1 )
				{
					sb.Append( tmp.Substring( 0, hardbreak + 1 ) );
					tmp = tmp.Substring( hardbreak + 1 );
					start = start + hardbreak + 1;
				}
				// After an LF the window is short, so nothing more is added and the next pass
				// takes a fresh window.
				if ( tmp.Length >= max_line_length )
				{
					if ( start + tmp.Length < strtext.Length - 1 )
					{
						// If the character one past the window's end is CR or LF, the window is
						// copied without an added break.
						if ( strtext[start + tmp.Length + 1] == '\r' || strtext[start + tmp.Length + 1] == '\n')
						{
							sb.Append( tmp );
							start = start + tmp.Length;
                            continue;
						}
					}
					hardbreak = tmp.LastIndexOfAny(delimiters);
					if ( hardbreak != -1 )
					{
						sb.Append( tmp.Substring( 0, hardbreak + 1 ) );
						sb.Append( newline0 );
						start = start + hardbreak + 1;
					}
					else
					{
						// no delimiters found
						sb.Append( tmp );
						sb.Append( newline0 );
						start = start + tmp.Length;
					}
				}
			}
			return sb.ToString();
		}

		//Get the file name 
		public static string GetFileName( string strfullname )
		{
			string filename = "";
			char[] sep = new char[] { '\\', '/' };
			// A null name throws; otherwise the text after the last '/' or '\' is returned
			// trimmed.
			Int32 pos = strfullname.LastIndexOfAny(sep);
			if ( pos == -1 || strfullname.Length == 0 )
			{
				filename = strfullname.Trim();
			}
			else
			{
				filename = strfullname.Substring( pos + 1 ).Trim();
			}
			return filename;
		}

		//Get content type attribute value
		public static bool GetContentTypeValue( zlyaxtky content, ref string value )
		{
			value = "";
            if (content.zfxrdsvj() == true) return false;

			zlyaxtky pos;

			pos = content.zfxrdsvt((byte)';');
			if ( pos == null )
			{
				value = content.ToString();
			}
			else
			{
                value = content.zfxrdswl(pos - content);
			}
            
            value = value.Trim(" \r\n\t;".ToCharArray());
			return true;
		}

		//Get content type attribute name and value
		public static bool GetContentTypeAttribute( zlyaxtky content, string attr_name, ref string attr_value )
		{
			attr_value = "";
            if (content.zfxrdsvj() == true || attr_name.Length == 0) return false;
			zlyaxtky result = content.zfxrdsvp();
            
			if ( result.zhcmants == 0 ) return false;

			while (true)
			{
				result = result.zfxrdsvt((byte)';');
				if ( result == null ) break;

				while ( result.zhcmantq == ';' || result.zhcmantq == ' ' || result.zhcmantq == '\t' || result.zhcmantq == '\r' || result.zhcmantq == '\n')
					result++;

				if ( result.zhcmantn ) break;

			    if (zlyaxtky.zfxrdswh(result, attr_name, (attr_name.Length)) == 0)
				{
					result += attr_name.Length;
					// skip the spaces
					while (result.zhcmantq == ' ' || result.zhcmantq == '\t' || result.zhcmantq == '\r' || result.zhcmantq == '\n')
						result++;
					if ( result.zhcmantn ) break;

					if (result.zhcmantq == '=')
					{
						result++;

						// skip the spaces
						while (result.zhcmantq == ' ' || result.zhcmantq == '\t' || result.zhcmantq == '\r' || result.zhcmantq == '\n')
							result++;
						if ( result.zhcmantn ) return true;

						// A quoted value uses the quote as its end character instead of ';'; the
						// trim below also strips remaining quotes.
						byte endchar = (byte)';';
						if ( result.zhcmantq == '\"' )
						{
							result++;
							endchar = (byte)'\"';
						}
						zlyaxtky pos = result.zfxrdsvt( endchar );
						if ( pos == null )
						{
							attr_value = result.ToString();
						}
						else
						{
                            attr_value = result.zfxrdswl(pos - result);
						}
						
                        attr_value = attr_value.Trim(" \r\n\t;\"".ToCharArray());
						return true;
					}

				}
			}
			
			return false;
		}

		//Parse mime header
		public static bool ParseHeader(zlyaxtky source, ref string key,
			ref string value, Int32 maxlength, ref Int32 length)
		{
			zlyaxtky result = source.zfxrdsvp();
			Int32 count = 0;
			bool first = true;

			value = "";
			key = "";

            if (result.zfxrdsvj() == true) return false;
            if (result.zhcmants == 0) return false;
		
			while (true)
			{
				if ( first == false )
				{
					if ( result.zhcmantn ) return false;
					result = result.zfxrdsvt((byte)'\n');
					if ( result == null )
						return false;

				}
				first = false;

				if (result.zhcmantq == '\n')
				{
					result++;
					// check the multiple-line header value
					if ( result.zhcmantq == ' ' 
						|| result.zhcmantq == '\t')
					{
						continue;
					}
					// an empty line ends the header
					if (zlyaxtky.zfxrdswh(result, "\r\n", "\r\n".Length) == 0)
					{
						return false;
					}
				}

				// check its key
				zlyaxtky pos = result.zfxrdsvt((byte)':');
				if ( pos == null )
				{
					result++;
					continue;
				}

                key = result.zfxrdswl(pos - result);
				result = pos.zfxrdsvp();
				if ( result.zhcmantq == ':' )
				{
					result++;
					// The break comes before counting, so maxlength 0 returns the first header
					// found and 1 the second.
					if ( count == maxlength ) break;
					count++;
				}
			}

			zlyaxtky temp = result.zfxrdsvp();
			bool found = false;
		
			while (true)
			{
				zlyaxtky pos1;
				pos1 = temp.zfxrdsvt((byte)'\n');
				if ( pos1 == null )
				{
					break;
				}

				pos1 = pos1 + 1; // skip '\n'
				if ( pos1.zhcmantq != ' ' && pos1.zhcmantq != '\t' )
				{
                    value = result.zfxrdswl(pos1 - result);
					found = true;
					break;
				}
				temp = pos1.zfxrdsvp();
			}

			// it is the last line in mail data
			if ( found == false )
			{
				value = result.ToString();
			}
        
			// length spans from source to the end of the untrimmed value.
			length = result - source + value.Length;

			key = key.Trim("\r\n\t ".ToCharArray());
			value = value.Trim("\r\n\t ".ToCharArray());
            
			return true;
		}

		//Parse mime header with its key name
		public static bool ParseHeaderValue( zlyaxtky source, 
			string key, ref string value, ref Int32 keypos, ref Int32 length)
		{
			zlyaxtky result = source.zfxrdsvp();
			bool first = true;

			value = "";
			if (key.Length == 0) return false;
            if (result.zfxrdsvj() == true) return false;
		
            while (true)
			{
				if ( first == false )
				{
					if ( result.zhcmantn ) return false;
					result = result.zfxrdsvw();
					if ( result == null )
						return false;

					// folded line of the previous header
					if (result.zhcmantq == ' '
						|| result.zhcmantq == '\t')
						continue;

					// an empty line ends the header
					if (result.zhcmantq == '\r' 
						|| result.zhcmantq == '\n' )
						return false;
				}
				first = false;

				if (zlyaxtky.zfxrdswh(result, key, (key.Length)) == 0)
				{
					// exactly equal
					keypos = result.zhcmantp;
					result += key.Length;
					if ( result.zhcmantq == ':' )
						break;
				}
			}

            result++;
			zlyaxtky temp = result.zfxrdsvp();
			bool found = false;
            while (true)
			{
				zlyaxtky pos;
				pos = temp.zfxrdsvw();
				if ( pos == null )
				{
					break;
				}

				if ( pos.zhcmantq != ' ' && pos.zhcmantq != '\t' )
				{
                    value = result.zfxrdswl(pos - result);
					found = true;
					break;
				}
				temp = pos.zfxrdsvp();
			}
			// it is the last line in mail data
			if ( found == false )
			{
				value = result.ToString();
			}
			
            // length spans from source to the end of the untrimmed value.
            length = result - source + value.Length;
			value = value.Trim("\r\n \t".ToCharArray());
			return true;
		}

		// default charset
		public static string GetDefaultCharset()
		{
			return "utf-8"; // use utf-8 as default
		}
	public MailUtility()
	{
	}
}
#endif

// converts internationalized mail addresses and domain names (punycode)
internal sealed class IdnConvert
	{
		// Fields
		private const int MaxLabelLength = 0x3f;
		private const int MaxDomainLength = 0xff;
		private const string AcePrefix = "xn--";
		/// <summary>
		/// Punycode parameters: base 36, tmin 1, tmax 26, skew 38, damp 700, initial bias 72,
		/// initial n 128. The methods below write the same numbers out as literals.
		/// </summary>
		private const int PunycodeBase = 0x24;
		private const int TMin = 1;
		private const int TMax = 0x1a;
		private const int Skew = 0x26;
		private const int Damp = 700;
		private const int InitialBias = 0x48;
		private const int InitialN = 0x80;
		private const char Delimiter = '-';
		/// <summary>
		/// 0x7ffffff is the ceiling for Decode's index and weight overflow checks and the starting
		/// value of Encode's minimum search.
		/// </summary>
		private const int MaxInt = 0x7ffffff;
		/// <summary>
		/// Encode splits labels on all four full stops (ASCII, ideographic, fullwidth, halfwidth);
		/// Decode splits only on '.'.
		/// </summary>
		private static char[] Dots = new char[] { '.', '。', '．', '｡' };

		// Methods
		public static string ToAscii(string address)
		{
			try
			{
				// Any exception, including one from an empty user or domain part, returns the
				// address unchanged. Only the first '@' splits user from domain.
				if (address.Length == 0)
				{
					return address;
				}
				int index = address.IndexOf('@');
				if (index == -1)
				{
					return Encode(address);
				}
				string user = address.Substring(0, index);
				string domain = address.Substring(index + 1);
				string asciiUser = Encode(user);
				string asciiDomain = Encode(domain);
				// Keeps the caller's spelling when encoding changed only letter case, since ASCII
				// labels come back lowercased.
				if (string.Compare(asciiUser, user, true) == 0)
				{
					asciiUser = user;
				}
				if (string.Compare(asciiDomain, domain, true) == 0)
				{
					asciiDomain = domain;
				}
				return (asciiUser + "@" + asciiDomain);
			}
			catch
			{
				return address;
			}
		}

		public static string ToUnicode(string address)
		{
			try
			{
				// Any exception returns the address unchanged.
				if (address.Length == 0)
				{
					return address;
				}
				int index = address.IndexOf('@');
				if (index == -1)
				{
					return Decode(address);
				}
				string user = address.Substring(0, index);
				string domain = address.Substring(index + 1);
				string unicodeUser = Decode(user);
				domain = Decode(domain);
				return (unicodeUser + "@" + domain);
			}
			catch
			{
				return address;
			}
		}

		/// <summary>
		/// True only for a high surrogate (D800-DBFF) followed by a low one; a lone or trailing
		/// half gives false.
		/// </summary>
		public static bool IsSurrogatePair(string text, int index)
		{
			char high = text[index];
			if ((high >= 0xd800) && (high <= 0xdfff))
			{
				if (high >= 0xdc00)
				{
					return false;
				}
				if (index >= (text.Length - 1))
				{
					return false;
				}
				char low = text[index + 1];
				if ((low >= 0xdc00) && (low <= 0xdfff))
				{
					return true;
				}
			}
			return false;
		}

		public static string ConvertFromUtf32(int codePoint)
		{
			string str = "";
			if (codePoint <= 0xffff)
			{
				char ch = (char)codePoint;
				str = str + ch.ToString();
				return str;
			}
			// Code points above 0xEFFFF throw ArgumentException.
			if (codePoint <= 0xeffff)
			{
				// Subtracting 0x40 from the top bits equals subtracting 0x10000 before splitting.
				// Example: 0x1F600 gives high 0xD800 + 0x7D - 0x40 = 0xD83D and low 0xDC00 + 0x200
				// = 0xDE00.
				char high = (char)(0xd800 + (codePoint >> 10) - 0x40);
				char low = (char)(0xdc00 + (codePoint & 0x3ff));
				str = str + high.ToString();
				str = str + low.ToString();
				return str;
			}
			throw new ArgumentException("Invalid utf32encoding");
		}

        public static Int32 ConvertToUtf32( string text, Int32 index )
		{
			char high = text[index];
			if ((high >= 0xd800) && (high <= 0xdfff))
			{
				if (high >= 0xdc00)
				{
					throw new ArgumentException("Invalid utf16 encoding");
				}
				if (index >= (text.Length - 1))
				{
					throw new ArgumentException("Invalid utf16 encoding");
				}
				char low = text[index + 1];
				if ((low >= 0xdc00) && (low <= 0xdfff))
				{
                    // + binds tighter than << here, so this is ((high & 0x3ff) + 0x40) << 10.
                    // Example: D83D DE00 gives (0x3D + 0x40) << 10 = 0x1F400, plus 0x200 =
                    // 0x1F600.
                    return (low & 0x3ff) + ((high & 0x3ff) + 0x40 << 10);
				}
				throw new ArgumentException("Invalid utf16 encoding");
			}
            return System.Convert.ToInt32(high);
		}

		private static bool IsAsciiUpper(char ch)
		{
			if (ch < 'A')
			{
				return false;
			}
			return (ch <= 'Z');
		}

		private static bool IsSupplementary(Int32 codePoint)
		{
			return (codePoint >= 0x10000);
		}

		private static bool IsDot(char ch)
		{
			if (((ch != '.') && (ch != '。')) && (ch != '．'))
			{
				return (ch == '｡');
			}
			return true;
		}

		private static bool IsBasic(uint codePoint)
		{
			return (codePoint < 0x80);
		}

		private static Int32 DecodeDigit(char ch)
		{
			// Inverse of EncodeDigit, accepting either case; any other character throws.
			if ((ch >= '0') && (ch <= '9'))
			{
				return ((ch - '0') + 0x1a);
			}
			if ((ch >= 'a') && (ch <= 'z'))
			{
				return (ch - 'a');
			}
			if ((ch >= 'A') && (ch <= 'Z'))
			{
				return (ch - 'A');
			}
			throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
		}

        private static char EncodeDigit(Int32 digit)
		{
			// 0-25 map to 'a'-'z' and 26-35 to '0'-'9', so 27 becomes '1'; output is always
			// lowercase.
			if (digit > 0x19)
			{
				return (char)((digit - 0x1a) + 0x30);
			}
			return (char)(digit + 0x61);
		}

		private static char ToLowerAscii(char ch)
		{
			if (IsAsciiUpper(ch))
			{
				ch = (char)(ch + ' ');
			}
			return ch;
		}

		private static Int32 Adapt(Int32 delta, Int32 numPoints, bool firstTime)
		{
			// The first adaptation divides by 700, later ones halve; 455 is (35 * 26) / 2.
			// Example: delta 1400, one point, first time: 1400 / 700 = 2, plus 2 / 1 = 4, result
			// 36 * 4 / (4 + 38) = 3.
			delta = firstTime ? (delta / 700) : (delta / 2);
			delta += delta / numPoints;
			uint k = 0;
			while (delta > 0x1c7)
			{
				delta /= 0x23;
				k += 0x24;
			}
			return (int)(k + ((0x24 * delta) / (delta + 0x26)));
		}

		private static string Encode(string unicode)
		{
			// Empty input, an empty label between dots or a leading dot throws; a single trailing
			// dot is allowed.
			if (unicode.Length == 0)
			{
				throw new ArgumentException("Argument_IdnBadLabelSize", "unicode");
			}
            System.Text.StringBuilder builder = new StringBuilder( unicode.Length);
			Int32 labelEnd = 0;
			Int32 labelStart = 0;
			Int32 outputStart = 0;
			while (labelEnd < unicode.Length)
			{
				labelEnd = unicode.IndexOfAny(Dots, labelStart);
				if (labelEnd < 0)
				{
					labelEnd = unicode.Length;
				}
				if (labelEnd == labelStart)
				{
					if (labelEnd == unicode.Length)
					{
						break;
					}
					throw new ArgumentException("Argument_IdnBadLabelSize", "unicode");
				}
				builder.Append("xn--");
				Int32 handled = 0;
                Int32 i;
				for (i = labelStart; i < labelEnd; i++)
				{
					if (IsBasic(unicode[i]))
					{
						builder.Append(ToLowerAscii(unicode[i]));
						handled++;
					}
					else if (IsSurrogatePair(unicode, i))
					{
                        i += 1;
					}
				}
				Int32 basicCount = handled;
				if (basicCount == (labelEnd - labelStart))
				{
					// Every character was basic, so the label stays plain lowercase ASCII and the
					// prefix added above is removed.
					builder.Remove(outputStart, "xn--".Length);
				}
				else
				{
					// A label already starting with "xn--" that holds non-ASCII characters is
					// rejected.
					if (((unicode.Length - labelStart) >= "xn--".Length) && (string.Compare(unicode, labelStart, "xn--", 0, "xn--".Length, true) == 0))
					{
						throw new ArgumentException("Argument_IdnBadPunycode", "unicode");
					}
					// handled counts UTF-16 units and surrogates counts supplementary code points,
					// so handled - surrogates is the number of code points placed, which the delta
					// arithmetic needs.
					Int32 surrogates = 0;
					if (basicCount > 0)
					{
						builder.Append('-');
					}
					Int32 n = 0x80;
					Int32 delta = 0;
					Int32 bias = 0x48;
					while (handled < (labelEnd - labelStart))
					{
                        Int32 j;
						Int32 m = 0x7ffffff;
						Int32 codePoint = 0;
						// The step uses codePoint set in the body, so a surrogate pair is read as
						// one code point.
						for (j = labelStart; j < labelEnd; j += IsSupplementary(codePoint) ? 2 : 1)
						{
							codePoint = ConvertToUtf32(unicode, j);
							if ((codePoint >= n) && (codePoint < m))
							{
								m = codePoint;
							}
						}
						// delta skips every code point below m once for each position already
						// filled; each occurrence of m is then written as a variable-length
						// base-36 number.
						delta += (m - n) * ((handled - surrogates) + 1);
						n = m;
						for (j = labelStart; j < labelEnd; j += IsSupplementary(codePoint) ? 2 : 1)
						{
							codePoint = ConvertToUtf32(unicode, j);
							if (codePoint < n)
							{
								delta++;
							}
							if (codePoint == n)
							{
								Int32 q = delta;
                                Int32 k = 0x24;
								while (true)
								{
									Int32 t = (k <= bias) ? 1 : ((k >= (bias + 0x1a)) ? 0x1a : (k - bias));
									if (q < t)
									{
										break;
									}
									builder.Append(EncodeDigit(t + ((q - t) % (0x24 - t))));
									q = (q - t) / (0x24 - t);
									k += 0x24;
								}
								builder.Append(EncodeDigit(q));
								bias = Adapt(delta, (handled - surrogates) + 1, handled == basicCount);
								delta = 0;
								handled++;
								if (IsSupplementary(m))
								{
									handled++;
									surrogates++;
								}
							}
						}
						delta++;
						n++;
					}
				}
				// An encoded label longer than 63 characters throws.
				if ((builder.Length - outputStart) > 0x3f)
				{
					throw new ArgumentException("Argument_IdnBadLabelSize", "unicode");
				}
				if (labelEnd != unicode.Length)
				{
					builder.Append('.');
				}
				labelStart = labelEnd + 1;
				outputStart = builder.Length;
			}
			// A name may be 254 characters, or 255 when it ends in a dot.
			if (builder.Length > (0xff - (IsDot(unicode[unicode.Length - 1]) ? 0 : 1)))
			{
				throw new ArgumentException("Argument_IdnBadNameSize", "unicode");
			}
			return builder.ToString();
		}

		private static string Decode(string ascii)
		{
            System.Text.StringBuilder builder;
			// Labels without the "xn--" prefix are copied unchanged. Over-long labels or names, a
			// label ending in '-', a non-ASCII basic part, a bad digit or arithmetic overflow
			// throw.
			if (ascii.Length == 0)
			{
				throw new ArgumentException("Argument_IdnBadLabelSize", "ascii");
			}
			if (ascii.Length > (0xff - (IsDot(ascii[ascii.Length - 1]) ? 0 : 1)))
			{
				throw new ArgumentException("Argument_IdnBadNameSize", "ascii");
			}
			builder = new System.Text.StringBuilder(ascii.Length); 
			Int32 labelEnd = 0;
			Int32 labelStart = 0;
			Int32 outputStart = 0;
			while (labelEnd < ascii.Length)
			{
				labelEnd = ascii.IndexOf('.', labelStart);
				if ((labelEnd < 0) || (labelEnd > ascii.Length))
				{
					labelEnd = ascii.Length;
				}
				if (labelEnd == labelStart)
				{
					if (labelEnd == ascii.Length)
					{
						break;
					}
					throw new ArgumentException("Argument_IdnBadLabelSize", "ascii");
				}
				if ((labelEnd - labelStart) > 0x3f)
				{
					throw new ArgumentException("Argument_IdnBadLabelSize", "ascii");
				}
				if (ascii.Length < ("xn--".Length + labelStart) || (string.Compare(ascii, labelStart, "xn--", 0, "xn--".Length, true) != 0))
				{
					builder.Append(ascii.Substring(labelStart, labelEnd - labelStart));
				}
				else
				{
					labelStart += "xn--".Length;
					// The backward search can land in the "xn--" prefix itself, which the <= test
					// below treats as no basic part.
					Int32 dashPos = ascii.LastIndexOf('-', labelEnd - 1);
					if (dashPos == (labelEnd - 1))
					{
						throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
					}
                    Int32 basicCount;
					if (dashPos <= labelStart)
					{
						basicCount = 0;
					}
					else
					{
						basicCount = dashPos - labelStart;
						for (Int32 i = labelStart; i < (labelStart + basicCount); i++)
						{
							if (ascii[i] > '\x007f')
							{
								throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
							}
							builder.Append((char)((((ascii[i] >= 'A') && (ascii[i] <= 'Z')) ? ((uint)((char)((ascii[i] - 'A') + 'a'))) : ((uint)ascii[i]))));
						}
					}
                    // Encoded digits start after the basic characters and their '-' delimiter.
                    Int32 pos = labelStart + ((basicCount > 0) ? (basicCount + 1) : 0);
                    Int32 n = 0x80;
                    Int32 bias = 0x48;
                    Int32 index = 0;
                    Int32 surrogates = 0;
					while (pos < labelEnd)
					{
                        Int32 oldIndex = index;
						Int32 w = 1;
						Int32 k = 0x24;
						while (true)
						{
							if (pos >= labelEnd)
							{
								throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
							}
                            Int32 digit = DecodeDigit(ascii[pos++]);
							// Checked before adding, so index never passes 0x7ffffff.
							if (digit > ((0x7ffffff - index) / w))
							{
								throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
							}
							index += digit * w;
							Int32 t = (k <= bias) ? 1 : ((k >= (bias + 0x1a)) ? 0x1a : (k - bias));
							if (digit < t)
							{
								break;
							}
							if (w > (0x7ffffff / (0x24 - t)))
							{
								throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
							}
							w *= 0x24 - t;
							k += 0x24;
						}
						bias = Adapt(index - oldIndex, (builder.Length - outputStart - surrogates) + 1, oldIndex == 0);
						if ((index / ((builder.Length - outputStart - surrogates) + 1)) > (0x7ffffff - n))
						{
							throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
						}
						// The quotient by the code-point count plus one advances n; the remainder
						// is the insert position in code points.
						n += index / ((builder.Length - outputStart - surrogates) + 1);
						index %= (builder.Length - outputStart - surrogates) + 1;
						// Values beyond Unicode and surrogate code points are rejected.
						if ((n < 0) || (n > 0x10ffff))
						{
							throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
						}
						if ((n >= 0xd800) && (n <= 0xdfff))
						{
							throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
						}
						string str = ConvertFromUtf32(n);
						Int32 insertPos;
						// index counts code points, so once the label holds pairs the walk steps
						// over both halves to reach the UTF-16 offset.
						if (surrogates > 0)
						{
							Int32 remaining = index;
							insertPos = outputStart;
							while (remaining > 0)
							{
								if (insertPos >= builder.Length)
								{
									throw new ArgumentException("Argument_IdnBadPunycode", "ascii");
								}
								if (char.IsSurrogate(builder[insertPos]))
								{
									insertPos++;
								}
								remaining--;
								insertPos++;
							}
						}
						else
						{
							insertPos = outputStart + index;
						}
						builder.Insert(insertPos, str);
						if (IsSupplementary(n))
						{
							surrogates++;
						}
						index++;
					}
				}
				if ((labelEnd - labelStart) > 0x3f)
				{
					throw new ArgumentException("Argument_IdnBadLabelSize", "ascii");
				}
				if (labelEnd != ascii.Length)
				{
					builder.Append('.');
				}
				labelStart = labelEnd + 1;
				outputStart = builder.Length;
			}
			if (builder.Length > (0xff - (IsDot(builder[builder.Length - 1]) ? 0 : 1)))
			{
				throw new ArgumentException("Argument_IdnBadNameSize", "ascii");
			}
			return builder.ToString();
		}

	public IdnConvert()
	{
	}
	}
