/*
 * Splits a byte range into header lines and adds each as a HeaderItem to a HeaderCollection. A
 * line ends at a line-feed byte unless the next byte is a space or tab, in which case the
 * following text stays in the same item. Lines with no ':' or with an empty name are dropped
 * without error.
 */
#nullable disable
namespace gytecpzp;

using EASendMail;


#nullable enable
internal sealed class HeaderParser
{
  public static HeaderCollection Parse(byte[] data, int offset, int count)
  {
    HeaderCollection headers = new HeaderCollection();
    int end = offset + count;
    int lineStart = offset;
    while (offset < end)
    {
      if (data[offset++] != (byte) 10)
        continue;
      if (offset < end && (data[offset] == (byte) 32 || data[offset] == (byte) 9))
        continue;
      zpceytfl line = new zpceytfl(data, lineStart, offset - lineStart);
      lineStart = offset;
      if (zpceytfl.zitbkqup(line))
      {
        // Setting offset and lineStart to end stops the loop and skips the tail parse below, so
        // nothing after this line is read.
        offset = end;
        lineStart = end;
        break;
      }
      if (HeaderParser.TryParseItem(line, out HeaderItem item))
        headers.Add(item);
    }
    // A final line with no trailing line feed is still parsed, unless the loop stopped early and
    // moved lineStart to end.
    if (lineStart < end)
    {
      if (HeaderParser.TryParseItem(new zpceytfl(data, lineStart, end - lineStart), out HeaderItem last))
        headers.Add(last);
    }
    return headers;
  }

  private static bool TryParseItem(zpceytfl line, out HeaderItem item)
  {
    item = null;
    int colon = line.zitbkqve(':');
    if (colon == -1)
      return false;
    // The name is everything before the colon and the value everything after it, so a value may
    // itself contain colons.
    zpceytfl name = line.zitbkqvq(0, colon).zitbkqul();
    zpceytfl value = line.zitbkqvp(colon + 1).zitbkqul();
    if (name.zxfsckrd == 0)
      return false;
    item = new HeaderItem(name.ToString(), value.ToString());
    return true;
  }
}
