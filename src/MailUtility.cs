/*
 * Static helpers for mail handling: decoding uuencoded data, reading text from a file or a fetched
 * address, building message ids, boundaries and host names from the machine name, joining URLs,
 * wrapping text and pulling values out of raw header bytes. The header readers share one pattern:
 * they clone the incoming BytePointer, walk it line by line, and collect a value together with any
 * folded continuation lines that start with a space or tab. BuildMessageId, GetHostName and
 * BuildBoundary all rely on GetMachineName, which never throws and always returns some text. The
 * static fields read StringTable when the type initializes, so that table must be usable before
 * any member here is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EASendMail;

#nullable disable
internal sealed class MailUtility
{
  public static int DefaultLineLength = 76;
  public static string ProductTag = StringTable.Get(19805);
  public static string ProductName = StringTable.Get(19041);
  private static readonly byte[] SeedBytes = Encoding.Default.GetBytes(StringTable.Get(19850));
  private static string EmbeddedText1 = MailUtility.DecodeBase64(StringTable.Get(19734));
  private static string EmbeddedText2 = MailUtility.DecodeBase64(StringTable.Get(18983));
  private static string EmbeddedText3 = MailUtility.DecodeBase64(StringTable.Get(19747));
  private static string EmbeddedText4 = MailUtility.DecodeBase64(StringTable.Get(19806));

  /// <summary>
  /// Bytes are turned back into text with Encoding.Default, so the result depends on the system
  /// code page; input that is not valid Base64 makes Convert.FromBase64String throw, and the static
  /// fields above call this during type initialization.
  /// </summary>
  internal static string DecodeBase64(string text)
  {
    byte[] bytes = Convert.FromBase64String(text);
    return Encoding.Default.GetString(bytes, 0, bytes.Length);
  }

  /// <summary>
  /// The checks short-circuit, so a disabled call, an empty key or a key longer than 2006
  /// characters returns false without reaching ValidateKeyCore.
  /// </summary>
  internal static bool ValidateKey(string key, string product, bool enabled)
  {
    return enabled && key.Length <= 2006 && key.Length != 0 && MailUtility.ValidateKeyCore(key, product, enabled);
  }

  internal static bool ValidateKeyCore(string key, string product, bool enabled)
  {
    return LicenseKey.IsValid(key);
  }

  /// <summary>
  /// The parsed key is discarded and the method returns false unless Parse throws.
  /// </summary>
  internal static bool LoadKey(string key, Type type)
  {
    new LicenseKey().Parse(key);
    return false;
  }

  /// <summary>
  /// Each outer pass gathers up to four 6-bit values and emits up to three bytes. The first
  /// printable character after a line break is the length character (its code minus 32), so "#86)C"
  /// gives length 3 and values 24, 22, 9, 35, which become 97, 98, 99, the bytes of "abc".
  /// </summary>
  public static int UUDecode(byte[] source, int offset, int length, ref byte[] output)
  {
    int count = 0;
    if (length == 0)
      return count;
    int lineLength = 0;
    int remaining = 0;
    int index = 0;
    BytePointer current = (BytePointer) source;
    current += offset;
    BytePointer end = current.Clone();
    end += length;
    while (current.Offset < end.Offset)
    {
      byte[] bytes = new byte[4];
      index = 0;
      do
      {
        byte value = current.GetByte();
        ++current;
        // A backtick takes the place of a space, so after the subtraction below it counts as the
        // value 0.
        if (value == (byte) 96)
        {
          value = (byte) 32;
        }
        else if (value == (byte) 13 || value == (byte) 10)
        {
          // The LF of a CRLF pair is skipped as well; the end of the data or a zero byte after
          // the break ends the group.
          if (value == (byte) 13 && current < end && current.GetByte() == (byte) 10)
            ++current;
          if (!(current < end) || current.GetByte() == (byte) 0)
            break;
          // Resetting the line length makes the next printable character be read as the new line's
          // length character.
          lineLength = 0;
        }
        else if (value == (byte) 0)
        {
          break;
        }
        // Characters at or below a space are skipped only while a length character is expected;
        // inside a line every character is taken as data.
        if (value > (byte) 32 || lineLength > 0)
        {
          value -= (byte) 32;
          if (lineLength == 0)
          {
            lineLength = value;
            remaining = value;
          }
          else
          {
            bytes[index] = value;
            ++index;
          }
        }
      }
      while (current < end && index < 4);
      // The last group of a line may carry padding, so only the bytes still owed to the line are
      // written; output must have room for every byte counted.
      int take = System.Math.Min(remaining, 3);
      if (output != null)
      {
        if (take > 0) output[count] = (byte) ((bytes[0] << 2) + (bytes[1] >> 4));
        if (take > 1) output[count + 1] = (byte) ((bytes[1] << 4) + (bytes[2] >> 2));
        if (take > 2) output[count + 2] = (byte) ((bytes[2] << 6) + bytes[3]);
      }
      // The count grows by at most 3 per group, limited by the bytes still left in the line, even
      // when output is null, so a first call with a null output returns the buffer size needed
      // for a second call.
      count += take;
      remaining -= take;
    }
    return count;
  }

  /// <summary>
  /// A path that starts with the StringTable prefix (compared without case) is fetched through
  /// WebRequest; any other path is read as a local file in one go.
  /// </summary>
  public static string ReadText(string path, Encoding encoding)
  {
    string strB = StringTable.Get(30031);
    if (string.Compare(path, 0, strB, 0, strB.Length, true) == 0)
    {
      System.Net.WebResponse response = System.Net.WebRequest.Create(path).GetResponse();
      Stream responseStream = response.GetResponseStream();
      StringBuilder stringBuilder = new StringBuilder();
      byte[] buffer = new byte[512];
      int count;
      // A Decoder keeps state across the 512-byte reads, so a multibyte character split between
      // two reads is still decoded correctly.
      Decoder decoder = encoding.GetDecoder();
      char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
      do
      {
        count = responseStream.Read(buffer, 0, buffer.Length);
        if (count > 0)
          stringBuilder.Append(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
      }
      while (count > 0);
      // This final call with flush set emits any bytes the decoder still holds from the last read.
      stringBuilder.Append(chars, 0, decoder.GetChars(buffer, 0, 0, chars, 0, true));
      responseStream.Close();
      response.Close();
      return stringBuilder.ToString();
    }
    FileStream fileStream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
    byte[] bytes = new byte[fileStream.Length];
    fileStream.Read(bytes, 0, (int) fileStream.Length);
    fileStream.Close();
    return encoding.GetString(bytes, 0, bytes.Length);
  }

  /// <summary>
  /// The seed and index are formatted together, hashed to hex, and the three hex characters at
  /// position 24 are replaced with the formatted index, so the hash text must be at least 27
  /// characters long. With no domain, the machine name is used.
  /// </summary>
  public static string BuildMessageId(
    string domain,
    MailStyle style,
    long seed,
    int index)
  {
    string str1 = string.IsNullOrEmpty(domain) ? MailUtility.GetMachineName() : domain;
    string str3 = string.Format(StringTable.Get(29840), (object) seed, (object) index);
    StringBuilder stringBuilder = new StringBuilder();
    stringBuilder.Append(HashHelper.ComputeHex(str3));
    string str2 = index.ToString(StringTable.Get(29848));
    stringBuilder.Remove(24, 3);
    stringBuilder.Insert(24, str2);
    if (style == MailStyle.None)
      return string.Format(StringTable.Get(29933), (object) stringBuilder.ToString(), (object) str1);
    // This style zeroes the first two and the 22nd and 23rd characters, sets '$' at 12 and 21, and
    // cuts the text to 30 characters.
    if (style == MailStyle.OutlookExpressStyle)
    {
      stringBuilder[0] = '0';
      stringBuilder[1] = '0';
      stringBuilder[12] = '$';
      stringBuilder[21] = '$';
      stringBuilder[22] = '0';
      stringBuilder[23] = '0';
      stringBuilder.Remove(30, stringBuilder.Length - 30);
      return string.Format(StringTable.Get(29933), (object) stringBuilder.ToString(), (object) str1);
    }
    // After cutting the text to 28 characters, each digit is shifted into 'g' to 'p' (48 maps to
    // 103), so "3f" becomes "jf" and then "JF"; the result contains only letters.
    if (style == MailStyle.OutlookStyle)
    {
      stringBuilder.Remove(28, stringBuilder.Length - 28);
      string str4 = stringBuilder.ToString();
      stringBuilder.Remove(0, stringBuilder.Length);
      for (int position = 0; position < str4.Length; ++position)
      {
        int num = (int) str4[position];
        if (num >= 48 && num <= 57)
          num = 103 + num - 48;
        stringBuilder.Append(Convert.ToChar(num));
      }
      return string.Format(StringTable.Get(29900), (object) stringBuilder.ToString().ToUpper(), (object) str1);
    }
    // Any other style yields an empty string.
    return "";
  }

  /// <summary>
  /// The name is cut to 64 characters before cleaning; an exception or an empty cleaned result
  /// leaves the StringTable fallback, so callers always get text.
  /// </summary>
  public static string GetMachineName()
  {
    string computerNameAlpha = StringTable.Get(30510);
    try
    {
      computerNameAlpha = Environment.MachineName;
      if (computerNameAlpha.Length > 64)
        computerNameAlpha = computerNameAlpha.Substring(0, 64);
      computerNameAlpha = HostNameFilter.Clean(computerNameAlpha, true).Trim(StringTable.Get(30519).ToCharArray());
      if (computerNameAlpha.Length == 0)
        computerNameAlpha = StringTable.Get(30510);
    }
    catch
    {
    }
    return computerNameAlpha;
  }

  public static string GetHostName()
  {
    string machineName = MailUtility.GetMachineName();
    // The suffix is added only when the machine name does not already contain the StringTable
    // marker.
    if (machineName.IndexOf(StringTable.Get(30491)) == -1)
      machineName += StringTable.Get(30480);
    return machineName;
  }

  public static string BuildBoundary(MailStyle style, int index)
  {
    string upper = MailUtility.GetMachineName().ToUpper();
    // Only the low 32 bits of the current ticks are kept, and the index separates boundaries made
    // within the same tick.
    uint num = (uint) DateTime.Now.Ticks;
    return string.Format(StringTable.Get(30568), (object) num, (object) index.ToString(StringTable.Get(30564)), (object) upper);
  }

  public static string CombineUrl(string relative, string baseUrl)
  {
    // A relative value containing the StringTable marker is returned unchanged.
    if (relative.IndexOf(StringTable.Get(18857)) != -1)
      return relative;
    string str1 = StringTable.Get(18851);
    string str2 = baseUrl.TrimEnd(str1.ToCharArray());
    // When the relative part starts with a separator, the base is cut back to the first separator
    // after a recognized prefix, keeping only its root before joining.
    if (relative.IndexOfAny(str1.ToCharArray()) == 0)
    {
      if (string.Compare(str2, 0, StringTable.Get(18865), 0, StringTable.Get(18865).Length, true) == 0)
      {
        int num = str2.IndexOfAny(str1.ToCharArray(), StringTable.Get(18865).Length);
        if (num != -1)
          str2 = str2.Substring(0, num);
      }
      else if (string.Compare(str2, 0, StringTable.Get(18828), 0, StringTable.Get(18828).Length, true) == 0)
      {
        int num = str2.IndexOfAny(str1.ToCharArray(), StringTable.Get(18828).Length);
        if (num != -1)
          str2 = str2.Substring(0, num);
      }
    }
    string str3 = relative.TrimStart(str1.ToCharArray());
    // The relative part loses its leading separators, and one of two formats is chosen by whether
    // the trimmed base still contains a '/'.
    return str2.IndexOf('/') != -1 ? string.Format(StringTable.Get(18823), (object) str2, (object) str3) : string.Format(StringTable.Get(18847), (object) str2, (object) str3);
  }

  public static string GetEncodingName(TransferEncodingType encodingType)
  {
    // Values not listed below keep the 7bit name, and both 8bit variants map to the same name.
    string strB = StringTable.Get(18913);
    switch (encodingType)
    {
      case TransferEncodingType.Encoding7bit:
        strB = StringTable.Get(18913);
        break;
      case TransferEncodingType.EncodingBase64:
        strB = StringTable.Get(18893);
        break;
      case TransferEncodingType.EncodingQuotedPrintable:
        strB = StringTable.Get(18882);
        break;
      case TransferEncodingType.Encoding8bit:
        strB = StringTable.Get(18901);
        break;
      case TransferEncodingType.Encoding8bitNoWrap:
        strB = StringTable.Get(18901);
        break;
    }
    return strB;
  }

  public static string WrapText(string text, int width, string lineBreak)
  {
    int num1 = 0;
    StringBuilder stringBuilder = new StringBuilder();
    if (text == null)
      return stringBuilder.ToString();
    string str = lineBreak == null ? StringTable.Get(18728) : lineBreak;
    // Widths below 10 are raised to 10.
    if (width < 10)
      width = 10;
    char[] charArray = new char[6]
    {
      ' ',
      '\t',
      ';',
      ',',
      '?',
      '!'
    };
    // Each pass looks at a window of width characters; in "hello world again" with width 10 the
    // window "hello worl" is broken after the space at index 5, "hello " plus the break is
    // written, and the position moves to 6.
    while (num1 < text.Length)
    {
      if (text.Length - num1 < width)
      {
        stringBuilder.Append(text.Substring(num1));
        break;
      }
      string str1 = text.Substring(num1, width);
      int num3;
      // Every marker found in the window is copied through and the position moves past it, so
      // existing line breaks restart the count; a shorter remainder is not written here but taken
      // again in the next window.
      while ((num3 = str1.IndexOf(StringTable.Get(18723))) != -1)
      {
        stringBuilder.Append(str1.Substring(0, num3 + 1));
        str1 = str1.Substring(num3 + 1);
        num1 += num3 + 1;
      }
      if (str1.Length >= width)
      {
        // When the character at position num1 + width + 1 is CR or LF, the window is copied
        // without an added break.
        if (num1 + str1.Length < text.Length - 1 && (text[num1 + str1.Length + 1] == '\r' || text[num1 + str1.Length + 1] == '\n'))
        {
          stringBuilder.Append(str1);
          num1 += str1.Length;
          continue;
        }
        // The break goes after the last space, tab or punctuation mark, which stays at the end of
        // the line; with none, the line is cut hard at width.
        num3 = str1.LastIndexOfAny(charArray);
        if (num3 != -1)
        {
          stringBuilder.Append(str1.Substring(0, num3 + 1));
          stringBuilder.Append(str);
          num1 += num3 + 1;
        }
        else
        {
          stringBuilder.Append(str1);
          stringBuilder.Append(str);
          num1 += str1.Length;
        }
      }
    }
    return stringBuilder.ToString();
  }

  /// <summary>
  /// Both slash kinds count as separators, so "a/b\c.txt" gives "c.txt"; the result is trimmed.
  /// </summary>
  public static string GetFileName(string path)
  {
    char[] anyOf = new char[2]{ '\\', '/' };
    int num = path.LastIndexOfAny(anyOf);
    if (num != -1)
      return path.Substring(num + 1).Trim();
    return path.Trim();
  }

  /// <summary>
  /// The main value is the text before the first ';' (59), or all of it when there is none, then
  /// trimmed; only an empty source returns false.
  /// </summary>
  public static bool GetMainValue(BytePointer source, ref string value)
  {
    value = "";
    if (source.IsEmpty())
      return false;
    BytePointer end = source.Find(59);
    if (end == null)
      value = source.ToString();
    else
      value = source.GetString(end - source);
    value = value.Trim(StringTable.Get(18787).ToCharArray());
    return true;
  }

  /// <summary>
  /// The text before the first ';' is never compared, so the main value cannot match a parameter
  /// name.
  /// </summary>
  public static bool GetParameter(BytePointer source, string name, ref string value)
  {
    value = "";
    if (source.IsEmpty() || name.Length == 0)
      return false;
    BytePointer pointer = source.Clone();
    if (pointer.CurrentValue == 0)
      return false;
    while ((pointer = pointer.Find(59)) != null)
    {
      while (pointer.Current == (byte) 59 || pointer.Current == (byte) 32 || pointer.Current == (byte) 9 || pointer.Current == (byte) 13 || pointer.Current == (byte) 10)
        ++pointer;
      if (pointer.AtEnd)
        return false;
      // The name is compared without case, and a match counts only if whitespace and then '='
      // follow; "charset" does not match "charsets=".
      if (BytePointer.CompareNoCase(pointer, name, name.Length) == 0)
      {
        for (pointer += name.Length; pointer.Current == (byte) 32 || pointer.Current == (byte) 9 || pointer.Current == (byte) 13 || pointer.Current == (byte) 10; ++pointer)
        {}
        if (pointer.AtEnd)
          break;
        if (pointer.Current == (byte) 61)
        {
          ++pointer;
          for (; pointer.Current == (byte) 32 || pointer.Current == (byte) 9 || pointer.Current == (byte) 13 || pointer.Current == (byte) 10; ++pointer)
          {}
          // An '=' at the very end counts as found, with an empty value.
          if (pointer.AtEnd)
            return true;
          byte num = 59;
          // A quoted value runs to the next quote; an unquoted one runs to the next ';' or the
          // end. In "text/plain; charset=\"utf-8\"" the value of charset is utf-8.
          if (pointer.Current == (byte) 34)
          {
            ++pointer;
            num = (byte) 34;
          }
          BytePointer end = pointer.Find(num);
          if (end == null)
            value = pointer.ToString();
          else
            value = pointer.GetString(end - pointer);
          value = value.Trim(StringTable.Get(18484).ToCharArray());
          return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// The index is zero-based; a line starting with a space or tab is folded into the previous
  /// header and not counted, and a line matching the StringTable marker ends the search with false.
  /// </summary>
  public static bool GetHeaderAt(
    BytePointer source,
    ref string name,
    ref string value,
    int index,
    ref int end)
  {
    int count = 0;
    bool first = true;
    BytePointer pointer = source.Clone();
    name = "";
    value = "";
    if (pointer.IsEmpty())
      return false;
    if (pointer.CurrentValue == 0)
      return false;
    while (true)
    {
      if (!first)
      {
        if (pointer.AtEnd)
          return false;
        pointer = pointer.Find(10);
        if (pointer == null)
          return false;
      }
      first = false;
      if (pointer.Current == (byte) 10)
      {
        ++pointer;
        if (pointer.Current == (byte) 32 || pointer.Current == (byte) 9)
          continue;
        if (BytePointer.CompareNoCase(pointer, StringTable.Get(19359), StringTable.Get(19359).Length) == 0)
          return false;
      }
      // The colon search starts at the current position and can move past the end of the current
      // line.
      BytePointer colon = pointer.Find(58);
      if (colon == null)
      {
        ++pointer;
        continue;
      }
      name = pointer.GetString(colon - pointer);
      pointer = colon.Clone();
      if (pointer.Current != (byte) 58)
        continue;
      ++pointer;
      if (count == index)
        break;
      ++count;
    }
    // The value extends across every following line that begins with a space or tab, so folded
    // headers come back joined.
    BytePointer search = pointer.Clone();
    while (true)
    {
      BytePointer next = search.Find(10);
      if (next == null)
      {
        value = pointer.ToString();
        break;
      }
      ++next;
      if (next.Current != (byte) 32 && next.Current != (byte) 9)
      {
        value = pointer.GetString(next - pointer);
        break;
      }
      search = next.Clone();
    }
    // The end is the value's offset from source plus its length before trimming.
    end = pointer - source + value.Length;
    name = name.Trim(StringTable.Get(19424).ToCharArray());
    value = value.Trim(StringTable.Get(19424).ToCharArray());
    return true;
  }

  /// <summary>
  /// Only names at the start of a line are compared, without case, and must be followed directly by
  /// ':'; continuation lines are skipped and a blank line ends the search.
  /// </summary>
  public static bool FindHeader(
    BytePointer source,
    string name,
    ref string value,
    ref int start,
    ref int end)
  {
    bool first = true;
    BytePointer pointer = source.Clone();
    value = "";
    if (name.Length == 0)
      return false;
    if (pointer.IsEmpty())
      return false;
    while (true)
    {
      if (!first)
      {
        if (pointer.AtEnd)
          return false;
        pointer = pointer.NextLine();
        if (pointer == null)
          return false;
        if (pointer.Current == (byte) 32 || pointer.Current == (byte) 9)
          continue;
        if (pointer.Current == (byte) 13 || pointer.Current == (byte) 10)
          return false;
      }
      first = false;
      if (BytePointer.CompareNoCase(pointer, name, name.Length) != 0)
        continue;
      // The start is the pointer's own Offset, while the end below is measured as a distance from
      // source plus the value's length before trimming.
      start = pointer.Offset;
      pointer += name.Length;
      if (pointer.Current != (byte) 58)
        continue;
      ++pointer;
      BytePointer search = pointer.Clone();
      while (true)
      {
        BytePointer next = search.NextLine();
        if (next == null)
        {
          value = pointer.ToString();
          break;
        }
        if (next.Current != (byte) 32 && next.Current != (byte) 9)
        {
          value = pointer.GetString(next - pointer);
          break;
        }
        search = next.Clone();
      }
      end = pointer - source + value.Length;
      value = value.Trim(StringTable.Get(19127).ToCharArray());
      return true;
    }
  }

  /// <summary>
  /// The version text is a fixed StringTable entry; nothing is computed.
  /// </summary>
  public static string GetVersionText() => StringTable.Get(19157);
}
