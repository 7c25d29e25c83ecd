/*
 * Decodes and builds pieces of mail message text: it decodes uuencoded bytes, reads text from an
 * http URL or a file, builds Message-ID and unique-ID strings, joins a path onto a base, names
 * transfer encodings, word-wraps text, and scans header text for fields and parameters.
 * GetDomainName builds on GetHostName, and CreateMessageId and CreateUniqueId both use it for the
 * part after '@'. The header scanners walk a zwcymdsi cursor over the source, and GetHeaderAt and
 * FindHeader report a length measured from the start of source.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using EASendMail;


internal sealed class MailHelper
{
	public static int Marker;
	public static string FirstText;
	public static string SecondText;
	private static readonly byte[] KeyData;
	private static string DecodedFirst;
	private static string DecodedSecond;
	private static string DecodedThird;
	private static string DecodedFourth;

	static MailHelper()
	{
		Marker = 76;
		FirstText = "";
		SecondText = "";
		KeyData = System.Text.Encoding.Default.GetBytes("");
		DecodedFirst = DecodeBase64("");
		DecodedSecond = DecodeBase64("");
		DecodedThird = DecodeBase64("");
		DecodedFourth = DecodeBase64("");
	}

	public MailHelper()
	{
	}
	
	/// <summary>
	/// Bytes become text through Encoding.Default, so any non-ASCII result depends on the machine's
	/// code page. Convert.FromBase64String throws FormatException on input that is not valid
	/// Base64.
	/// </summary>
	static internal string DecodeBase64(string text)
	{
		byte[] data = Convert.FromBase64String(text);
		return System.Text.Encoding.Default.GetString (data, 0, (int)(data.Length));
	}

	/// <summary>
	/// Returns false when disabled, when text is empty or when it has more than 2006 characters;
	/// only then is ValidateCore asked. A null text throws at the Length check.
	/// </summary>
	static internal bool Validate(string text, string context, bool enabled)
	{
		if (enabled == false)
			return false;
	
		if (text.Length > 2006)
		{
			return false;
		}

		if (text.Length == 0)
		{
			return false;
		}
		
		return ValidateCore(text, context, enabled);
	}
	

	static internal bool ValidateCore(string text, string context, bool enabled)
	{
		return zwcymdtb.znjvfebi(text);
	}


	static internal bool CheckType(string text, System.Type type)
	{
		zwcymdtb checker = new zwcymdtb();
		
		checker.znjvfebe(text);
		return false;
	}


  /// <summary>
  /// Decodes uuencoded lines into output and returns the byte count; each group of four characters
  /// becomes up to three bytes, limited by the line's length character, even when output is null.
  /// </summary>
  public static int DecodeUuencode(byte[] data, int offset, int length, ref byte[] output)
  {
	  zwcymdsi current;
	  zwcymdsi end;
	  int written = 0;

	  if (length == 0)
		  return written;
	  
	  int lineLength = 0;
	  int remaining = 0;

      current = (zwcymdsi)data;
      current += offset;

      end = current.zdgktwzf();
	  end += length;

    while (current.zefshxgb < end.zefshxgb)
    {
      // A new group is allocated for every four characters, so a short final group leaves its
      // unread slots at zero.
      byte[] quad = new byte[4];
      int count = 0;

      do
      {
        byte value = current.zdgktwzc();
        current++;

        // In uuencode a backquote stands for a space, which becomes the value 0 after the
        // subtraction below.
        if (value == 96)
          value = 32;
        else if (value == 13 || value == 10)
        {
          // A CR LF pair is consumed as one line end. Resetting lineLength makes the next
          // character the new line's length character. Reaching the end or a NUL stops the group.
          if (value == 13 && current < end && current.zdgktwzc() == 10)
            current++;

          if (current.zefshxgb >= end.zefshxgb || current.zdgktwzc() == 0)
            break;

          lineLength = 0;
        }
        else if (value == 0)
          break;

		// Spaces before a line's length character are skipped, but once lineLength is set every
		// character, spaces included, is data.
		if (value > 32 || lineLength > 0)
		{
			// For example, 'M' (77) gives 45, the byte count of a full uuencoded line, which also
			// becomes remaining.
			value -= 32;

			if (lineLength == 0)
			{
				lineLength = value;
				remaining = value;
			}
			else
			{
				quad[count] = value;
				count++;
			}
		}

      } while (current < end && count < 4);

	  // remaining counts the bytes still owed for the current line, so a line of length 4 yields 3
	  // bytes and then 1. Bytes are still counted when output is null.
	  int bytes = System.Math.Min(remaining, 3);
	  if (output != null)
	  {
		// Each output byte joins 6-bit values: the high six bits from one character and the low
		// bits from the top of the next. The byte cast drops the bits shifted above eight.
		if (bytes > 0) output[written] = (byte)((quad[0] << 2) + (quad[1] >> 4));
		if (bytes > 1) output[written + 1] = (byte)((quad[1] << 4) + (quad[2] >> 2));
		if (bytes > 2) output[written + 2] = (byte)((quad[2] << 6) + quad[3]);
	  } 
		
	  written += bytes;
	  remaining -= bytes;
    }

    return written;
  }


  public static string ReadText(string source, System.Text.Encoding encoding)
  {

    if (string.Compare(source, 0, "http://", 0, "http://".Length, true) == 0)
    {
      
      WebResponse response = WebRequest.Create(source).GetResponse();

      Stream stream = response.GetResponseStream();

      StringBuilder text = new StringBuilder();
		
      byte[] buffer = new byte[512];
      int read;
      // A Decoder keeps state across reads, so a multibyte character split between two 512-byte
      // chunks still decodes. The char buffer is sized for the worst case of a full chunk.
      Decoder decoder = encoding.GetDecoder();
      char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];

      while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        text.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));

      stream.Close();
      response.Close();

      return text.ToString();
    }	

    FileStream file = null;
    file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);

    byte[] content = null;
    content = new byte[file.Length];
    // The whole file is read with one Read call sized from file.Length cast to int.
    file.Read(content, 0, (int)(file.Length));

    file.Close();

    return encoding.GetString(content, 0, (int)(content.Length));
  }

  public static string CreateMessageId(string domain, MailStyle style, long ticks, int sequence)
  {

    if (string.IsNullOrEmpty(domain))
      domain = GetHostName();
  	
    // The seed is the decimal ticks directly followed by the decimal sequence. The hashed or
    // encoded form from zrqiauou must have at least 27 characters for the Remove below.
    string seed = string.Format("{0}{1}", ticks, sequence);

    StringBuilder id = new StringBuilder();

    id.Append(zwcymdsr.zrqiauou(seed));

    string hex = sequence.ToString("X");

    // The three characters at 24 are replaced by the sequence in hex, whose length varies, so the
    // characters after it shift.
    id.Remove(24, 3);
    id.Insert(24, hex);

    if (style == MailStyle.None)
      return string.Format("<{0}@{1}>", id.ToString(), domain);

    if (style == MailStyle.OutlookExpressStyle)
    {
      // Outlook Express style overwrites fixed positions with '0' and '$', then cuts the id to 30
      // characters.
      id[0] = '0';
      id[1] = '0';
      id[12] = '$';
      id[21] = '$';
      id[22] = '0';
      id[23] = '0';
        
      id.Remove(30, id.Length - 30);

      return string.Format("<{0}@{1}>", id.ToString(), domain);
    }
    else
    if (style == MailStyle.OutlookStyle)
    {
      // Outlook style keeps 28 characters and maps the digits 0 to 9 onto 'g' to 'p' (103 is 'g').
      // After ToUpper, '3' becomes 'J' while hex letters A to F stay as they are.
      id.Remove(28, id.Length - 28);

      string digits = id.ToString();
      id.Remove(0, id.Length);
		
      for (int index = 0; index < digits.Length; index+= 1)
      {
        int code = digits[index];

        if (code >= 48 && code <= 57)
        {
		  code = 103 + (code - 48);
        }

        id.Append(Convert.ToChar(code));
      }


      return string.Format("<{0}@{1}>", id.ToString().ToUpper(), domain);
    }

    // Any other style value gives an empty string.
    return "";

  }


  public static string GetHostName()
  {
    string host = "localhost";

    try
    {

      host = Environment.MachineName;

      // The machine name is cut to 64 characters, filtered by zwfmuyjj and stripped of leading and
      // trailing dots. An empty result or any exception leaves "localhost".
      if (host.Length > 64)
        host = host.Substring(0, 64);

      host = zwcymdsw.zwfmuyjj(host, true).Trim(".".ToCharArray());

      if (host.Length == 0)
        host = "localhost";


    }
    catch {}

    return host;

  }


  public static string GetDomainName()
  {
    
    string host = GetHostName();


    // A name without a dot gets ".com", so "PC1" becomes "PC1.com".
    if (host.IndexOf(".") == -1)
      host += ".com";

    return host;
  }


  public static string CreateUniqueId(MailStyle style, int sequence)
  {
    
    string host = GetHostName().ToUpper();

    // Only the low 32 bits of the ticks are kept. For example, stamp 0x1A2B, sequence 10 and host
    // "PC" give "<1A2B.A$.PC.6699@PC>", because {0} is written first in hex and later in decimal.
    UInt32 stamp = (UInt32)DateTime.Now.Ticks;
    return string.Format("<{0:X}.{1}$.{2}.{0}@{2}>",
          stamp, sequence.ToString("X"), host);
  }


  public static string CombineUrl(string path, string baseUrl)
  {
    
    // A path containing '@' is returned unchanged.
    if (path.IndexOf('@') != -1)
      {return path;}

	string separators = "<>";

    string root = baseUrl.TrimEnd(separators.ToCharArray());

    if (path.IndexOfAny(separators.ToCharArray()) == 0)
    {

      if (string.Compare(root, 0, "http://", 0, "http://".Length, true) == 0)
      {

        int position = root.IndexOfAny(separators.ToCharArray(), "http://".Length);

        if (position != -1)
          root = root.Substring(0, position);
      }
      
      if (string.Compare(root, 0, "file://", 0, "file://".Length, true) == 0)
      {
        int position = root.IndexOfAny(separators.ToCharArray(), "file://".Length);

        if (position != -1)
          root = root.Substring(0, position);		
      }
    } 
		
	string relative = path.TrimStart(separators.ToCharArray());
	
	if (root.EndsWith("/"))
	  return string.Format("{0}{1}", root, relative);
	  
    return string.Format("{0}/{1}", root, relative);
  }

  public static string GetEncodingName(TransferEncodingType encoding)
  {
	  
    string name = "Encoding7bit";

    switch (encoding)
    {
      case TransferEncodingType.Encoding7bit:
        name = "Encoding7bit";
        break;
      case TransferEncodingType.EncodingBase64:
        name = "EncodingBase64";
        break;
      case TransferEncodingType.EncodingQuotedPrintable:
        name = "EncodingQuotedPrintable";
        break;
      case TransferEncodingType.Encoding8bit:
        name = "Encoding8bit";
        break;
      // The no-wrap variant reports the same name as 8bit. A value not listed keeps
      // "Encoding7bit".
      case TransferEncodingType.Encoding8bitNoWrap:
        name = "Encoding8bit";
        break;

    }

    return name;
  }

  public static string WrapText(string text, int width, string lineBreak)
  {
    

    int position;
    string segment;
    int index;
    StringBuilder result = new StringBuilder();

    if (text == null)
      return result.ToString();

    // A null lineBreak means CRLF, and widths under 10 are raised to 10.
    string newLine = (lineBreak == null) ? "\r\n" : lineBreak;

    if (width < 10)
      width = 10;

    char[] breakChars = new char[] { ' ', '\t', ';', ',', '?', '!' };

    position = 0;

    while (position < text.Length)
    {
      if (text.Length - position < width)
      {
        result.Append(text.Substring(position));
        break;
      }

      segment = text.Substring(position, width);

      // Newlines already in the window are copied through and advance position. The shortened
      // segment then fails the width test, and the next pass takes a fresh window.
      while ((index = segment.IndexOf("\n")) != -1)
      {
        result.Append(segment.Substring(0, index + 1));
        segment = segment.Substring(index + 1);
        position += index + 1;
      }

      if (segment.Length >= width)
      {
        // When the character after the next one is CR or LF, the full window is written with no
        // added break, leaving the existing line end to end the line.
        if (position + segment.Length < text.Length - 1)
        {
          if (text[position + segment.Length + 1] == '\r' || text[position + segment.Length + 1] == '\n')
          {
            result.Append(segment);
            
            position += segment.Length;
            
            continue;
          }
        }
          
        // The line breaks after the last space, tab or punctuation mark in the window, which is
        // kept on the line, or at the full width if there is none. For example, width 10 and "aaaa
        // bbbbbbbbbb" give "aaaa \r\nbbbbbbbbbb\r\n".
        if ((index = segment.LastIndexOfAny(breakChars)) == -1)
        {
          result.Append(segment);
            
          result.Append(newLine);
          position += segment.Length;
        }
        else
        {
          result.Append(segment.Substring(0, index + 1));
			
		  result.Append(newLine);
		  position += index + 1;
        }
      }
    }

    return result.ToString();
  }

  public static string GetFileName(string path)
  {
    
    char[] separators;
    int index;

    String name = "";

    // Returns the trimmed text after the last '\' or '/', or the whole trimmed path when there is
    // neither. A null path throws.
    if ((path.Length == 0) || ((index = path.LastIndexOfAny(separators = new char[] { '\\', '/' })) == -1))
      name = path.Trim();
    else
      name = path.Substring(index + 1).Trim();

    return name;
  }

  public static bool GetFirstValue(zwcymdsi source, ref string value)
  {
  
    value = "";
    
    if (source.zdgktwyz())
      return false;

    // 59 is ';', so the value is everything up to the first semicolon, or the whole source when
    // there is none.
    zwcymdsi end = source.zdgktwzj(59);

    if (end == null)
      value = source.ToString();
    else
      value = source.zdgktxab(end - source);

    value = value.Trim("\r\n \t".ToCharArray());
    return true;
  }

	
  public static bool GetParameter(zwcymdsi source, string name, ref string value)
  {
    
    value = "";
    if (source.zdgktwyz() || name.Length == 0)
		return false;
    zwcymdsi cursor = source.zdgktwzf();

    if (cursor.zefshxge == 0)
		return false;
	
    do
    {

      // Semicolons and whitespace between parameters are skipped before the name is compared at
      // the cursor.
      while (cursor.zefshxgc == ';' || cursor.zefshxgc == ' ' || cursor.zefshxgc == '\t' ||
        cursor.zefshxgc == '\r' || cursor.zefshxgc == '\n')
      {
        cursor++;
      }

      if (cursor.zefshxfz)
        break;

      if (zwcymdsi.zdgktwzx(cursor, name, name.Length) == 0)
      {
        cursor += name.Length;

        while (cursor.zefshxgc == ' ' || cursor.zefshxgc == '\t' || cursor.zefshxgc == '\r' || cursor.zefshxgc == '\n')
        {
          cursor++;
        }

        if (cursor.zefshxfz)
        {
			break;
        }

        // A name that is not followed by '=' does not match, so the scan moves on to the next ';'.
        if (cursor.zefshxgc == '=')
        {
          cursor++;

          while (cursor.zefshxgc == ' ' || cursor.zefshxgc == '\t' || cursor.zefshxgc == '\r' || cursor.zefshxgc == '\n')
          {
            cursor++;
          }

          // When '=' ends the source, the result is true with an empty value.
          if (cursor.zefshxfz)
            return true;
        
          byte terminator = (byte)';';

          // A quoted value runs to the closing quote and may contain ';'. An unquoted value runs
          // to the next ';'.
          if( cursor.zefshxgc == '\"')
          {
            cursor++;

            terminator = (byte)'\"';
          }
        
          zwcymdsi end = cursor.zdgktwzj(terminator);
          
          if (end == null)
            value = cursor.ToString();
          else
            value = cursor.zdgktxab(end - cursor);

          value = value.Trim("\t\"\'; ".ToCharArray());
          return true;
        }

      }

      if ((cursor = cursor.zdgktwzj(';')) == null)
        break;

      
    } while (true);

	
    return false;
  }


  public static bool GetHeaderAt(zwcymdsi source, ref string name, ref string value, int index, ref int length)
  {
    
    zwcymdsi cursor = source.zdgktwzf();

	name = "";
	value = "";
	if (source.zdgktwyz())
		return false;
    
    if (cursor.zefshxge == 0)
		return false;
	
    int count = 0;

    bool first = true;
    
    do
    {

      if (first == false)
      {
        if (cursor.zefshxfz)
        {
          break;
        }

        cursor = cursor.zdgktwzj('\n');
        
        if (cursor == null)
        {
          break;
        }

      }
      
      first = false;


      // Lines that start with a space or tab continue the previous field and are not counted. A
      // line starting with "From " ends the scan.
      if (cursor.zefshxgc == '\n')
      {
        cursor++;

        if (cursor.zefshxgc == ' ')
          continue;
        else if (cursor.zefshxgc == '\t')
          continue;
        else if (zwcymdsi.zdgktwzx(cursor, "From ", 5) == 0)
          break;
      }

      zwcymdsi colon = cursor.zdgktwzj(':');

      if (colon == null)
      {
        cursor++;
        continue;
      }
      
      name = cursor.zdgktxab(colon - cursor);

      cursor = colon.zdgktwzf();

      if (cursor.zefshxgc != ':')
        continue;

      cursor++;
      
      if (count == index)
      {
        zwcymdsi search = cursor.zdgktwzf();

		// The value takes in folded continuation lines and stops at the first newline not followed
		// by a space or tab.
		for (;;)
		{
			zwcymdsi next = search.zdgktwzj('\n');

			if (next == null)
			{
				value = cursor.ToString();
				break;
			}
		
			next++;
			if (next.zefshxgc != ' ' && next.zefshxgc != '\t')
			{
				value = cursor.zdgktxab(next - cursor);
				break;
			}

			search = next.zdgktwzf();
		}
		
	    // length runs from source to the end of the untrimmed value.
	    length = (cursor - source) + value.Length;
      
        name = name.Trim("\t \r\n".ToCharArray());
		value = value.Trim("\t \r\n".ToCharArray());

        return true;
      }

      count++;
      
    } while (true);

    return false;
  }

  public static bool FindHeader(zwcymdsi source, string name, ref string value, ref int position, ref int length)
  {
    

    zwcymdsi cursor = source.zdgktwzf();

    bool first = true;

    value = "";

    if (name.Length == 0)
      return false;
    
    
    if (source.zdgktwyz())
      return false;


	
    do
    {
		if (first == false)
		{	
			if (cursor.zefshxfz)
			{
				return false;
			}
		
			cursor = cursor.zdgktwzm();
			if (cursor == null) 
			{
				return false;
			}
			
			// Continuation lines are skipped. A line that starts with CR or LF, which is the blank
			// line ending a header block, ends the search with false.
			if (cursor.zefshxgc == ' ' || cursor.zefshxgc == '\t')
			{
				continue;
			}
			else if (cursor.zefshxgc == '\r' || cursor.zefshxgc == '\n')
				return false;
		}
		
      first = false;
      
      if (zwcymdsi.zdgktwzx(cursor, name, name.Length) != 0)
        continue;
     
      
      // position is recorded as soon as the name matches, before the ':' check, so it can hold the
      // start of a line that was rejected.
      position = cursor.zefshxgb;

      cursor += name.Length;

      if (cursor.zefshxgc != ':')
        continue;

      cursor++;
      zwcymdsi start = cursor.zdgktwzf();


      cursor = start;


      do
      {
        zwcymdsi next = cursor.zdgktwzm();

        if (next == null)
        {
          value = start.ToString();
          break;
        }

        if (next.zefshxgc == ' ' || next.zefshxgc == '\t')
        {

          cursor = next.zdgktwzf();
          continue;
        }

        value = start.zdgktxab(next - start);
        break;
      } while (true);


      // length runs from source to the end of the untrimmed value, which spans folded lines.
      length = (start - source) + value.Length;

      value = value.Trim("\r\n \t".ToCharArray());
	
	  return true;
    } while (true);

  }

  public static string GetBoundaryPrefix()
  {
	  return "------=_NextPart_";
  }
}
