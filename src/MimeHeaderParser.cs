/// <summary>
/// Splits a raw header block into HeaderCollection items. ParseHeaders scans for line-feed bytes
/// and ends a logical line only when the next byte is not a space or tab, so folded continuation
/// lines stay with the header they continue. Each finished line is checked with zkquxuqm.zmiaamoh
/// and then handed to TryParseHeader. TryParseHeader splits the line at the index zmiaamow returns
/// for ':', applies zmiaamod to both halves, and rejects lines with no colon or a name whose
/// zanodvig is 0. Bytes left after the last line feed are parsed as one final header unless parsing
/// was stopped early.
/// </summary>
internal sealed class MimeHeaderParser
{
    public static EASendMail.HeaderCollection ParseHeaders(byte[] data, int offset, int count)
    {
        int start;
        zkquxuqm line;
        EASendMail.HeaderCollection headers = new EASendMail.HeaderCollection();
        int end = offset + count;
        start = offset;
        while (offset < end)
        {
            if (data[offset++] != 10)
            {
                continue;
            }
            if (offset < end)
            {
                if (data[offset] == 32)
                {
                    continue;
                }
                if (data[offset] == 9)
                {
                    continue;
                }
            }
            line = new zkquxuqm(data, start, offset - start);
            start = offset;
            // Once zmiaamoh accepts a line, offset and start jump to end and nothing after that
            // line is parsed.
            if (zkquxuqm.zmiaamoh(line))
            {
                offset = end;
                start = end;
                break;
            }
            EASendMail.HeaderItem item;
            if (TryParseHeader(line, out item))
            {
                headers.Add(item);
            }
        }
        if (start < end)
        {
            EASendMail.HeaderItem item2;
            if (TryParseHeader(new zkquxuqm(data, start, end - start), out item2))
            {
                headers.Add(item2);
            }
        }
        return headers;
    }

    private static bool TryParseHeader(zkquxuqm line, out EASendMail.HeaderItem item)
    {
        int index;
        item = null;
        index = line.zmiaamow((byte)':');
        if (index == -1)
        {
            return false;
        }
        zkquxuqm name = line.zmiaampi(0, index).zmiaamod();
        zkquxuqm value = line.zmiaamph(index + 1).zmiaamod();
        if (name.zanodvig == 0)
        {
            return false;
        }
        item = new EASendMail.HeaderItem(name.ToString(), value.ToString());
        return true;
    }
}
