/*
 * Splits a raw header block into HeaderItem entries by scanning buffer from nOffset for nRead
 * bytes. A newline ends a logical line unless the next byte is a space or tab, so folded
 * continuation lines stay in one item. Each finished line, newline included, is wrapped in a
 * zdblaayu. When zdblaayu.zhdviymo returns true the scan stops and the rest of the block is
 * ignored; otherwise TryParseLine splits the line at its first colon and the item is added.
 */
using System;

namespace EASendMail
{
    internal sealed class HeaderParser
    {
        public static HeaderCollection Parse(byte[] buffer, int nOffset, int nRead)
        {
            int nLength;
            int nFile;
            zdblaayu currLine;
            HeaderCollection headers = new HeaderCollection();

            nLength = nOffset + nRead;
            nFile  = nOffset;

            while (nOffset < nLength)
            {
                if (buffer[nOffset++] != Convert.ToByte('\n'))
                {
                    continue;
                }

                if (nOffset < nLength)
                {
                    if (buffer[nOffset] == Convert.ToByte(' '))
                    {
                        // continued line
                        continue;
                    }

                    if (buffer[nOffset] == Convert.ToByte('\t'))
                    {
                        continue;
                    }
                }

                currLine = new zdblaayu(buffer, nFile, nOffset - nFile);
                nFile = nOffset;

                if (zdblaayu.zhdviymo(currLine))
                {
                    // nFile is also set to nLength so the trailing-text step below parses nothing
                    // after the stop.
                    nOffset = nLength;
                    nFile = nLength;
                    break;
                }

                if (TryParseLine(currLine, out HeaderItem item) == true)
                {
                    headers.Add(item);
                }
            }

            // Text after the last newline, such as a final header with no line ending, is parsed
            // here.
            if (nFile < nLength)
            {
                if (TryParseLine(new zdblaayu(buffer, nFile, nLength - nFile), out HeaderItem lastItem) == true)
                {
                    headers.Add(lastItem);
                }
            }

            return headers;
        }

        private static bool TryParseLine(zdblaayu option, out HeaderItem p)
        {
            byte separator = (byte)':';

            p = null;

            int index = option.zhdviynd(separator);
            if (index == -1)
            {
                return false;
            }

            zdblaayu name = option.zhdviynp(0, index).zhdviymk();
            zdblaayu value = option.zhdviyno(index + 1).zhdviymk();
            // A line with no colon, or whose name part has zxsbtjul of 0, such as ": value", is
            // dropped rather than added.
            if (name.zxsbtjul == 0)
            {
                return false;
            }

            p = new HeaderItem(name.ToString(), value.ToString());
            return true;
        }
    }
}
