/*
 * Splits a byte range of header lines into a HeaderCollection. It scans for LF bytes and treats an
 * LF followed by space or tab as folding, so the logical line keeps going. It cuts each finished
 * line as a zexxurgs and stops at a blank line. Each line with a non-empty name before its ':'
 * becomes a HeaderItem.
 */
namespace EASendMail
{
    internal sealed class zexxuria
    {
        public static HeaderCollection ztpgtrie(byte[] data, int offset, int count)
        {
            HeaderCollection headers = new HeaderCollection();
            int end = offset + count;
            int start = offset;
            HeaderItem item = null;

            while (offset < end)
            {
                // offset moves past the LF here, so each cut line keeps its line ending; e.g. "A:
                // 1\r\n b\r\nC" cuts "A: 1\r\n b\r\n" as a single line.
                if (data[offset++] != 10)
                    continue;

                // An LF at the very end of the range has no following byte to test, so its line is
                // always cut.
                if (offset < end)
                {
                    // a line starting with space or tab continues the previous header
                    if (data[offset] == 32)
                        continue;

                    if (data[offset] == 9)
                        continue;
                }

                zexxurgs line = new zexxurgs(data, start, offset - start);
                start = offset;

                if (zexxurgs.zttkwywr(line))
                {
                    // blank line ends the headers
                    offset = end;
                    // Moving start to end also keeps the trailing-bytes step below from reading
                    // anything after the blank line as a header.
                    start = end;
                    break;
                }

                if (TryParseHeader(line, out item))
                    headers.Add(item);
            }

            // Bytes after the last LF form a final header without a line break.
            if (start < end && TryParseHeader(new zexxurgs(data, start, end - start), out item))
                headers.Add(item);

            return headers;
        }

        private static bool TryParseHeader(zexxurgs line, out HeaderItem item)
        {
            item = null;

            int colon = line.zttkwyxg(58); // ':'
            if (colon == -1)
                return false;

            zexxurgs name = line.zttkwyxs(0, colon).zttkwywn();
            zexxurgs value = line.zttkwyxr(colon + 1).zttkwywn();

            // A line such as ": x" gives an empty name and is skipped.
            if (name.zpxfeiuc == 0)
                return false;

            item = new HeaderItem(name.ToString(), value.ToString());
            return true;
        }
    }
}
