/*
 * Builds and parses mail text: Message-ID values and temporary names made from tick counts, a
 * sequence number and the machine name, wrapped lines, transfer-encoding header tokens, uudecoded
 * bytes, and header, value or parameter lookups in raw header blocks. The header and parameter
 * scanners move a zkfkkeqf value forward with its own search and substring members, and return
 * results through ref arguments with a bool for success. CreateMessageId, CreateTempName and
 * GetHostDomain all go through GetMachineName. All members are static, and the only shared state
 * is the static fields set when the type is initialized.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime;

namespace EASendMail
{
	internal sealed class MailTextHelper
	{      
		public static int        ReservedCode=76;			
		public static string     CallbackText="ras/ادdial user callback...";
		public static string     PipeliningText="pipelining support...";
		private static readonly byte[] s_markerBytes=Encoding.Default.GetBytes("MIID_UpdateInfogzIF");
		/// <summary>
		/// These are decoded through DecodeBase64 during static initialization, so they use
		/// Encoding.Default, whose code page depends on the platform and runtime.
		/// </summary>
		private static string    s_decodedText1=DecodeBase64("bWVuZCBzaXplIGxpA2l0LSUBZA==");
		private static string    s_decodedText2=DecodeBase64("AWdldE1haWxJbmZvAQ==");
		private static string    s_decodedText3=DecodeBase64("U291cmNlRm9sZGVyAQ==");
		private static string    s_decodedText4=DecodeBase64("WFgtU2VuZGVyAQ==");

		internal static string DecodeBase64(string encoded)
		{
			// FromBase64String throws FormatException on malformed input, and the bytes are then
			// turned into text with Encoding.Default rather than a fixed charset.
			byte[] buffer = System.Convert.FromBase64String(encoded);
			return Encoding.Default.GetString(buffer,0,buffer.Length);
		}

		/// <summary>
		/// Rejects the text when disabled, empty or longer than 2006 characters (exactly 2006 still
		/// passes), before the core check runs; a null text throws at the Length test.
		/// </summary>
		internal static bool CheckText(string text , string name , bool enabled)
		{
			if(enabled == false)
			{
				return false;
			}

			if(text.Length > 2006)
			{
				return false;
			}

			if(text.Length == 0)
			{
				return false;
			}

			return CheckTextCore(text, name, enabled);
		}

		internal static bool CheckTextCore(string text , string name, bool enabled)
		{
			// Only the text is passed on; name and enabled do not affect the result here.
			return zkfkkeqy.zqmrsich(text);			
		}

		/// <summary>
		/// Hands the text to a new zkfkkeqy instance through zqmrsicd, and returns false in every
		/// case.
		/// </summary>
		internal static bool LoadText(string text , Type type)
		{
			zkfkkeqy icalog=new zkfkkeqy();
			icalog.zqmrsicd(text);
			return false;
		}

       
		// uudecode
        public static int UUDecode(byte[] data, int offset, int count, ref byte[] output) 
        {                        
	        // Decodes uuencoded data[offset..offset+count) into output and returns the decoded
	        // byte count; a null output only counts. Each character minus 0x20 is a 6-bit value,
	        // the first one on a line is that line's byte length, and each four values give up to
	        // three bytes. Example: "#0V%T" gives length 3 and values 16, 54, 5, 52, so
	        // (16<<2)+(54>>4)=67, (54<<4)+(5>>2)=865, kept as 97 by the byte cast, and
	        // (5<<6)+52=372, kept as 116: "Cat".
	        zkfkkeqf txtEnd, txtCurrent;
	        int i = 0; 
	        if (count == 0) 
	        { 
		        return i;
        	}

	        int pad =0;	
	        int remaining = 0;
	        txtCurrent = (zkfkkeqf)data;
	        txtCurrent += offset;
	        txtEnd = txtCurrent.zdoqbswi();
	        txtEnd += count;
	        while (txtCurrent.zftytasx != txtEnd.zftytasx) 
	        { 
		        byte[] arr = new byte[4]; 
		        byte tempByte; 
		        int ic = 0; 
		        do 
		        { 
			        tempByte = txtCurrent.zdoqbswf(); 
			        txtCurrent++;
			        if (tempByte == '`') { 
				        tempByte = 0x20; 
			        } else if(tempByte == '\r' || tempByte == '\n') { 
				        // A CR followed by LF is consumed as one line break; reaching the end or a
				        // NUL right after a break ends the current group.
				        if(tempByte == '\r' && txtCurrent < txtEnd && txtCurrent.zdoqbswf() == '\n') {
				            txtCurrent++; 
				        }
				        if(!(txtCurrent < txtEnd) || txtCurrent.zdoqbswf() == 0x00) {
                            break;
                        }
				        // each line starts with its length
				        pad = 0;
			        } else if(tempByte == 0x00) { 
				        break;
			        }

			        // Spaces before the length character are skipped, but once a line length is
			        // known a space (or '`') stands for the value 0.
			        if (tempByte > 0x20 || pad > 0) 
			        { 
				        tempByte -= (byte)0x20; 
				        if(pad == 0) 
				        { 
					        pad = tempByte; 
					        remaining = tempByte;
				        }else 
				        { 
					        arr[ic] = tempByte;  
					        ic++;     
				        }                                
			        }

		        }while(txtCurrent < txtEnd  &&  ic < 4);


		        int bytes = System.Math.Min(remaining, 3);
		        if (output != null) 
		        { 			
			        // Output must hold at least the returned count, since these writes do no
			        // bounds checks and throw IndexOutOfRangeException past its end.
			        if (bytes > 0) output[i] = (byte)((arr[0] << 2) + (arr[1] >> 4)); 
			        if (bytes > 1) output[i + 1] = (byte)((arr[1] << 4) + (arr[2] >> 2)); 
			        if (bytes > 2) output[i + 2] = (byte)((arr[2] << 6) + arr[3]); 
		        }
		        // Counts at most three bytes per group, limited by the bytes still left in the
		        // line as given by its length character.
		        i += bytes; 
		        remaining -= bytes;
		        					
	        }

	        return i; 
        } 

		public static string ReadText(string path, System.Text.Encoding encoding)
		{
			string uriHeader="";
			if(string.Compare(path, 0, uriHeader, 0 , uriHeader.Length, true) == 0)
			{
				WebRequest request = WebRequest.Create(path);
				WebResponse response= request.GetResponse();
				Stream s = response.GetResponseStream();						

				StringBuilder mystr=new StringBuilder();
				byte[] buffer = new byte[512];
				int count =0;
				// One Decoder is kept across reads so that a multibyte character split between two
				// 512-byte chunks still decodes correctly.
				Decoder decoder = encoding.GetDecoder();
				char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
				while((count=s.Read(buffer, 0, buffer.Length))>0)
				{
					int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
					mystr.Append(chars, 0, charCount);
				}
				// The flushing call with zero input bytes emits any characters the decoder still
				// holds from a trailing partial sequence.
				int rest = decoder.GetChars(buffer, 0, 0, chars, 0, true);
				mystr.Append(chars, 0, rest);
				s.Close();
				response.Close();
				return mystr.ToString();
			}

			// The file path opens with FileShare.Read so others may still read it, and the whole
			// file is read into one buffer and decoded at once.
			FileStream myin= new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);			
			byte[] mybuf= new byte[myin.Length];
			myin.Read(mybuf, 0 , (int)myin.Length);
			myin.Close();
			return encoding.GetString(mybuf,0,mybuf.Length);     						
		}


		// create Message-ID value from tick count 
		public static string CreateMessageId(string hostName, EASendMail.MailStyle style, long ticks, int sequence)
		{
			string temp;

			string sendername = hostName;
			if (String.IsNullOrEmpty(hostName))
			{
				sendername = GetMachineName();
			}

			// Ticks and sequence are joined as lowercase hex around '_' and passed through
			// zkfkkeqo.zebuutmo, whose result must have at least 27 characters or Remove(24, 3)
			// throws ArgumentOutOfRangeException.
			temp = String.Format("{0:x}_{1:x}", ticks, sequence);
			StringBuilder msgID = new StringBuilder();				
			msgID.Append(zkfkkeqo.zebuutmo(temp));
			// The sequence in uppercase hex replaces the three characters at index 24, so the
			// length can change: sequence 26 inserts "1A", one character shorter.
			String tick1 = sequence.ToString("X");
			msgID.Remove(24, 3);
			msgID.Insert(24, tick1);

			// default(MailStyle) is the enum's zero value, which returns the id unchanged apart
			// from the host part.
			if (style == default(EASendMail.MailStyle))
			{
				return string.Format("{0}@{1}", msgID.ToString(), sendername);
			}

			if (style == EASendMail.MailStyle.OutlookExpressStyle)
			{								
				// Outlook Express style overwrites fixed positions with '0' and '$' and cuts the
				// id to 30 characters, so it needs at least 30 characters here.
				msgID[0] = '0';
				msgID[1] = '0';
				msgID[12]= '$';
				msgID[21]= '$';
				msgID[22]= '0';
				msgID[23]= '0';

				msgID.Remove(30, msgID.Length - 30);

                return string.Format("{0}@{1}", msgID.ToString(), sendername);                    
			} 
			
			if (style == EASendMail.MailStyle.OutlookStyle)
			{
				// Outlook style keeps 28 characters, turns digits into letters and uppercases, so
				// "3a" becomes 'j' then 'a' and finally "JA".
				msgID.Remove(28, msgID.Length - 28);
				string digits = msgID.ToString();
				msgID.Remove(0, msgID.Length);

				// map digits to letters g-p
				for (int i = 0; i < digits.Length; i++)
				{
					int ch = digits[i];
					if (ch >= '0' && ch <= '9')
					{
						ch = 'g' + ch - '0';
					}
					msgID.Append(System.Convert.ToChar(ch));
				}

				return string.Format("{0}@{1}", msgID.ToString().ToUpper(), sendername);
			}

            // Any other style value yields an empty string, not an id.
            return "";
        }

		// use machine name, or localhost if name is not available
		public static string GetMachineName()
		{
			string name = "localhost";
			try
			{		
				name = Environment.MachineName;
				// Cut to 64 characters before the zkfkkeqt.zeaqrfus pass, after which leading and
				// trailing '-' are trimmed and an empty result falls back to "localhost".
				if(name.Length > 64)
				{
					name = name.Substring(0,64);
				}
				name = zkfkkeqt.zeaqrfus(name, true).Trim("-".ToCharArray());

				if(name.Length == 0)
				{
					name = "localhost";
				}
			}
			catch
			{					
			}

			return name;
		}


		public static string GetHostDomain()
		{
			string name = GetMachineName();
			// Names without a dot get ".com" added, so "PC01" becomes "PC01.com", while "pc.lan"
			// is kept as it is.
			if(name.IndexOf(".") == -1)
			{
				name += ".com";
			}
			return name;
		}

		// create unique name from current time
		public static string CreateTempName(EASendMail.MailStyle style, int sequence)
		{
			string senderName = GetMachineName().ToUpper();
			DateTime datetime=DateTime.Now;			
			// Casting Ticks to uint keeps only the low 32 bits, and the sequence is added in
			// uppercase hex, so sequence 255 adds "FF" before the uppercased machine name.
			uint tick0 = (uint)datetime.Ticks;
			return String.Format("tmp_{0}{1}{2}", tick0, sequence.ToString("X"), senderName);
			
		}

		public static string FormatSender(string address, string heloName)
		{

			// Any address containing '@' is returned unchanged, and neither argument is looked at
			// further.
			if(address.IndexOf("@") != -1)
			{
				return address;      // already correct
			}
						
			string sep=" \t;,?!";									
			string thost;

			string hostname=heloName.TrimEnd(sep.ToCharArray());
			string sender = address.TrimStart(sep.ToCharArray());

			// Only when the address starts with a separator is a "HELO SMS" or "EHLO SMS" greeting
			// (any case) cut at the first separator after its eighth character.
			if(address.IndexOfAny(sep.ToCharArray())==0)
			{
				int off;
				
				if(string.Compare(hostname,0,"HELO SMS",0 ,8, true) == 0)
				{        			
					off = hostname.IndexOfAny(sep.ToCharArray(), 8 /* HELO SMS */);
					if(off != -1)
					{			
						hostname = hostname.Substring(0 , off);
					}
				}
				else if(string.Compare(hostname,0,"EHLO SMS",0 ,8, true) == 0)
				{
					off = hostname.IndexOfAny(sep.ToCharArray(), 8 /* EHLO SMS */);
					if(off != -1)
					{			
						hostname = hostname.Substring(0 , off);
					}
				}
			}

            // Example: address "bob" with HELO name "host1" gives "x-sender/host1 bob", while a
            // HELO name containing '/' gives "name/bob".
            if (hostname.IndexOf('/') != -1)
                thost = string.Format("{0}/{1}", hostname, sender);
            else
                thost = string.Format("x-sender/{0} {1}", hostname, sender);

			return thost;
		}

		public static string GetTransferEncodingName(EASendMail.TransferEncodingType encodingType)
		{
			// Enum values not listed below keep this "7bit" default, and both 8-bit variants give
			// the same "8bit" token.
			string transferType="7bit";     // default

			switch(encodingType)
			{ 
				case EASendMail.TransferEncodingType.Encoding7bit:
					transferType="7bit";
					break;
				case EASendMail.TransferEncodingType.EncodingBase64:
					transferType="base64";
					break;
				case EASendMail.TransferEncodingType.EncodingQuotedPrintable:
					transferType="quoted-printable";
					break;
				case EASendMail.TransferEncodingType.Encoding8bit:
					transferType="8bit";
					break;
				case EASendMail.TransferEncodingType.Encoding8bitNoWrap:
					transferType="8bit";
					break;

			}
			return transferType;
		}

		// wrap line text
		public static string WrapText(string text, int width, string lineSeparator)
		{ 
			string linesep;
			StringBuilder newtext = new StringBuilder();
			int position = 0;  // current text position
			int pos;
			char[] whitespace = {' ', '\t', ';', ',', '?', '!'};
			// A null text gives an empty string, and a null separator means CRLF.
			if (text == null) 
			{
				return newtext.ToString();
			}
			
			if(lineSeparator == null)
			{
				linesep ="\r\n";
			}else 
			{
				linesep = lineSeparator;
			}

			// Widths below 10 are raised to 10, so breaks never come more often than every ten
			// characters.
			if(width < 10)
			{
				width=10;
			}
    
			while(position < text.Length)
			{
				string line;

				if(text.Length - position < width)
				{
					newtext.Append(text.Substring(position));
					break;
				}

				line = text.Substring(position, width);
				 
				// For each CRLF inside the window, text up to and including the '\r' is copied,
				// and the '\n' then opens the next piece.
				while((pos = line.IndexOf("\r\n")) != -1)
				{
					newtext.Append(line.Substring(0,pos+1));
					line = line.Substring(pos+1);
					position += pos +1 ;
				}

				// After a CRLF was consumed the window is shorter than width, so nothing more is
				// added and the next pass takes a new window from the updated position.
				if(line.Length >= width)
				{
					// find the next linesep token
					if(position + line.Length < text.Length-1)
					{
						// If the character one past the window is CR or LF, the window is copied
						// without a separator, since a break already follows.
						if(text[position + line.Length+1] == '\r'
							|| text[position + line.Length+1] == '\n' )
						{
							newtext.Append(line);
							position += line.Length;
							continue;
						}
					}
					
					// The break comes after the last space, tab or punctuation mark, which stays
					// at the line end. Example: width 10 and "aaaa bbbb cccc dd" give "aaaa bbbb "
					// + separator + "cccc dd".
					pos = line.LastIndexOfAny(whitespace);
					if(pos != -1)
					{
						newtext.Append(line.Substring(0, pos+1));
						newtext.Append(linesep);
						position += pos +1;
						continue;
					}

					// A window with no break character is cut hard at width.
					newtext.Append(line); 
					newtext.Append(linesep);
					position += line.Length;
				}
			}
			return newtext.ToString();								
		}

		// get file name from path
		public static string GetFileName(string path)
		{
			string ext = "";
			char[] seps = {'\\' , '/'};

			// Returns the trimmed text after the last '\' or '/', so "C:\dir/a b.txt " gives "a
			// b.txt", or the whole trimmed path when neither is present.
			int pos= path.LastIndexOfAny(seps);
			if(pos == -1 || path.Length == 0)
			{
				ext = path.Trim();
			}
			else
			{					
				ext=path.Substring(pos+1).Trim();
			}			
			return ext;
		}


		// get value before ';'
		public static bool GetValue(zkfkkeqf text,ref string value)
		{
			value="";

			if(text.zdoqbswc() == true)
			{
				return false;
			}

			// Takes text up to the first ';', or all of it when there is none, then trims spaces,
			// tabs, CR and LF, so "text/plain; charset=x" gives "text/plain".
			zkfkkeqf txtEnd = text.zdoqbswm((byte)';');
			if(txtEnd == null)
			{
				// to end
				value= text.ToString();                
			}else 
			{
				// param value
				value = text.zdoqbsxe((int)(txtEnd - text));
			}

			value = (value).Trim(" \t\r\n".ToCharArray());
			
			return true;
		}


		// looking for Content-type, name, protocol
		public static bool GetParameter(zkfkkeqf text, string name,ref string value)
		{
			// Only segments after a ';' are tested, so the leading value before the first ';' is
			// never matched as a parameter.
			value="";
			if(text.zdoqbswc() == true || (name.Length == 0))
			{
				return false;
			}

			zkfkkeqf txtCurrent = text.zdoqbswi();
			if(txtCurrent.zftytata == 0)	// at end of stream
			{ 
				return false; 
			}
			
			// find to next token
			while((txtCurrent = txtCurrent.zdoqbswm((byte)';')) != null)
			{
				// move to next token
				while(txtCurrent.zftytasy==';' 
					|| txtCurrent.zftytasy == ' ' 
					|| txtCurrent.zftytasy == '\t' 
					|| txtCurrent.zftytasy == '\r' 
					|| txtCurrent.zftytasy == '\n')
				{ 
					txtCurrent++;
				}
	            
				if(txtCurrent.zftytasv == true)	// at end of stream
				{ 
					return false; 
				}

				// After a name match, optional whitespace and '=' must follow; otherwise the
				// search goes on from the next ';', so "names=1" does not match "name".
				if(zkfkkeqf.zdoqbsxa( txtCurrent, name, name.Length) == 0)
				{
					txtCurrent += name.Length;

					// ignore space, tab
					while(txtCurrent.zftytasy == ' ' 
						|| txtCurrent.zftytasy == '\t' 
						|| txtCurrent.zftytasy == '\r'
						|| txtCurrent.zftytasy == '\n')
					{ 
						txtCurrent++;
					}
                    
					if(txtCurrent.zftytasv == true)	// at end of stream
					{ 
						break;
					}

					if(txtCurrent.zftytasy == '=')
					{
						txtCurrent++;
						
						// ignore space, tab
						while(txtCurrent.zftytasy == ' ' 
							|| txtCurrent.zftytasy == '\t' 
							|| txtCurrent.zftytasy == '\r'
							|| txtCurrent.zftytasy == '\n')
						{ 
							txtCurrent++;
						}

						// A match whose '=' is followed only by whitespace returns true with an
						// empty value.
						if(txtCurrent.zftytasv == true)
						{        
							return true;
						}

						byte end=(byte)';';
						// if name = "abc", just get "abc"
						if(txtCurrent.zftytasy == '\"')
						{        
							
							txtCurrent++;
							
							// quotation value
							end =(byte)'\"';
						}

						zkfkkeqf p = txtCurrent.zdoqbswm(end); 
						if(p == null) 
						{ 
							// to end
							value = txtCurrent.ToString();
						} else 
						{ 
							// a=value; name=value;
							value = txtCurrent.zdoqbsxe((int)(p - txtCurrent));
						}
						value=value.Trim(" \t\r\n".ToCharArray());
			            
						return true;
					}
				}
			}

			return false;				
		}


		// help for attachment name parse
		public static bool GetHeaderAt(zkfkkeqf headers, ref string name, ref string value, int index, ref int length)
		{
			// line counts header names found so far, and index is zero-based, so index 0 returns
			// the first header.
			int line=0;
			bool mb_textEnd = true;

			zkfkkeqf txtCurrent = headers.zdoqbswi();

			name="";
			value="";

			if(txtCurrent.zdoqbswc() == true)
			{
				return false;
			}
			if(txtCurrent.zftytata == 0)	// at end of stream
			{ 
				return false; 
			}

			while(true)
			{
				if(mb_textEnd == false)
				{
					if(txtCurrent.zftytasv == true)	// at end of stream
					{ 
						return false; 
					}

					// in case of last header name is not name, 
					// like Content-Disposition: attachment; filename="affect+car.gif";
					// prevent the next header content regard as filename			
					txtCurrent = txtCurrent.zdoqbswm((byte)('\n'));
					if(txtCurrent == null)
					{
						return false;
					}
					
				}
				mb_textEnd=false;

				if(txtCurrent.zftytasy == '\n')
				{
					// check name spice 
					txtCurrent++;
					// Lines starting with space or tab continue the previous header and are not
					// taken as new names.
					if(txtCurrent.zftytasy == ' ' 
						|| txtCurrent.zftytasy == '\t')
					{
						continue;
					}
					
					// A line starting with ZMailPartner.ConstLine ends the search with false.
					if(zkfkkeqf.zdoqbsxa(txtCurrent, ZMailPartner.ConstLine, ZMailPartner.ConstLine.Length) == 0)
					{
						return false;
					}
				}

				zkfkkeqf p = txtCurrent.zdoqbswm((byte)':');
				if(p == null)
				{
					++txtCurrent;
					continue;
				}
				name = txtCurrent.zdoqbsxe((int)(p - txtCurrent));

				txtCurrent = p.zdoqbswi();
				if(txtCurrent.zftytasy != ':')
				{
					continue;
				}
				++txtCurrent; 

				if(line == index)
				{
					break;
				}

				line++;
			} //end while;

			// header value may continue on folded lines
			bool found = false;
			zkfkkeqf q = txtCurrent.zdoqbswi();
			zkfkkeqf next;
			while((next = q.zdoqbswm((byte)'\n')) != null)
			{
				next++;
				if(next.zftytasy != ' ' 
					&& next.zftytasy != '\t')
				{
					// The value runs from after ':' up to the first following line that does not
					// start with space or tab, so folded lines stay in it.
					value = txtCurrent.zdoqbsxe((int)(next - txtCurrent));
					found = true;
					break;
				}
				q = next.zdoqbswi();
			}

			if(found == false)
			{
				// to end
				value = txtCurrent.ToString(); 
			}

			// length is measured from the start of headers to the end of the untrimmed value,
			// before the trims below.
			length = (int)(txtCurrent - headers) + value.Length;

			name = (name).Trim("\r\n\" ".ToCharArray());
			value = (value).Trim("\r\n\" ".ToCharArray());

			return true;	
		}

		public static bool FindHeader(zkfkkeqf headers, string name, ref string value, ref int position, ref int length)
		{
			bool needContent = true;
			
            zkfkkeqf txtCurrent = headers.zdoqbswi();
			value = "";

			if(name.Length == 0)
			{
				return false;
			}

			// end of stream
			if(txtCurrent.zdoqbswc() == true)
			{ 
				return false; 
			}

			while(true)
			{
				if(needContent == false)
				{
					if(txtCurrent.zftytasv == true)
					{ 
						return false; 
					}

					txtCurrent = txtCurrent.zdoqbswp();
					if(txtCurrent == null)
					{
						return false;
					}

					// ignore space, tab
					if(txtCurrent.zftytasy == ' ' 
						|| txtCurrent.zftytasy == '\t')
					{
						continue;
					}

					// blank line; line end
					if(txtCurrent.zftytasy == '\r' 
						|| txtCurrent.zftytasy == '\n')
					{
						// A line starting with CR or LF is the blank line ending the header block,
						// so the search stops there and returns false.
						break;
					}
				}
			
				needContent = false;
				
				// looking for header name
				if(zkfkkeqf.zdoqbsxa(txtCurrent, name, name.Length) != 0)
				{
					continue;
				}
				// position is written before the ':' test, so after a false return it may hold the
				// spot of a rejected name.
				position=txtCurrent.zftytasx;

				txtCurrent += name.Length;
				if(txtCurrent.zftytasy != ':')
				{
					continue;
				}
				txtCurrent ++;

				bool found = false;
				zkfkkeqf p, q;
				p = txtCurrent.zdoqbswi(); 
				while(true) 
				{ 
					q = p.zdoqbswp();	// skip text check
					if(q == null) 
					{ 
						break;
					}

					if(q.zftytasy != ' ' && q.zftytasy != '\t')
					{
						value = txtCurrent.zdoqbsxe((int)(q - txtCurrent));
						found = true;
						break;
					}

					p = q.zdoqbswi();
				} 

				if(found == false)
				{
					// to end
					value = txtCurrent.ToString();
				}
				
				// As in GetHeaderAt, length counts up to the end of the untrimmed value.
				length=(int)(txtCurrent - headers + value.Length);

				value = (value).Trim("\r\n\" ".ToCharArray());
				
				return true;
			}

			return false;
		}

		public static string GetYearText()
		{
            // The current local year as a decimal string, such as four digits.
            string th = (DateTime.Now.Year).ToString();
			return th;
		}
	}
}
