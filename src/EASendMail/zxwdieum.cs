/*
 * Turns a byte range into a HeaderCollection. zojgqvuv cuts the range into lines at each LF byte,
 * but a line stays joined to the next when that next line starts with a space or tab. ParseHeader
 * then splits each line at its first colon into a name and a value. Scanning stops early when
 * zxwdiete.zdidsxpy accepts a line.
 */
namespace EASendMail
{
    internal sealed class zxwdieum
    {
        public static HeaderCollection zojgqvuv(byte[] buffer, int offset, int count)
        {
            int lastIndex = offset + count;
            int start = offset;
            HeaderCollection headers = new HeaderCollection();
            while (offset < lastIndex)
            {
                if (buffer[offset++] == 10)
                {
                    // A space or tab after the LF means the next line folds into this one, so no
                    // line ends here and the bytes stay in the same run from start.
                    if ((offset < lastIndex) && ((buffer[offset] == 32) || (buffer[offset] == 9)))
                    {
                        continue;
                    }
                    zxwdiete line = new zxwdiete(buffer, start, offset - start);
                    start = offset;
                    // This line ends the scan. offset and start are set to lastIndex so the check
                    // after the loop does nothing.
                    if (zxwdiete.zdidsxpy(line))
                    {
                        offset = lastIndex;
                        start = lastIndex;
                        break;
                    }
                    HeaderItem header;
                    if (ParseHeader(line, out header))
                    {
                        headers.Add(header);
                    }
                }
            }
            // Bytes after the last LF, with no closing LF of their own, still form one final line
            // that is parsed like the others.
            if (start < lastIndex)
            {
                HeaderItem header;
                zxwdiete line = new zxwdiete(buffer, start, lastIndex - start);
                if (ParseHeader(line, out header))
                {
                    headers.Add(header);
                }
            }
            return headers;
        }

        private static bool ParseHeader(zxwdiete line, out HeaderItem header)
        {
            header = null;
            // 58 is the ASCII colon; a line without one yields no header and is dropped.
            int pos = line.zdidsxqn(58);
            if (pos == -1)
            {
                return false;
            }
            zxwdiete name = line.zdidsxqz(0, pos).zdidsxpu();
            zxwdiete value = line.zdidsxqy(pos + 1).zdidsxpu();
            // A line whose name part is empty after zdidsxpu is also dropped rather than added
            // with a blank name.
            if (name.zqtxjvpp == 0)
            {
                return false;
            }
            header = new HeaderItem(name.ToString(), value.ToString());
            return true;
        }
    }
}
