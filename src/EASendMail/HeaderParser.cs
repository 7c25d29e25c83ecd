/*
 * Splits a raw MIME header block into HeaderItem fields and returns them as a HeaderCollection in
 * source order. ParseHeader cuts the bytes at each line feed, joins folded continuation lines and
 * stops at the first blank line. It passes each logical line to ParseHeaderLine, which drops lines
 * with no colon or an empty name.
 */
using System;

namespace EASendMail
{
    internal sealed class HeaderParser
    {
        public static HeaderCollection ParseHeader(byte[] buffer, int offSet, int nHeaderLength)
        {
            HeaderCollection headerItems = new HeaderCollection();

            int nPos = offSet;

            int end = nPos + nHeaderLength;

            int nLogStart = nPos;

            HeaderItem headerItem;

            while (nPos < end)
            {
                if (buffer[nPos++] != (byte)'\n')
                {
                    continue;
                }

                // A line feed ends a field only when the next byte is not a space or tab.
                // Otherwise the next line is a folded continuation and stays in the same field.
                if (nPos >= end || (buffer[nPos] != (byte)' ' && buffer[nPos] != (byte)'\t'))
                {
                    ByteBuffer line = new ByteBuffer(buffer, nLogStart, nPos - nLogStart);

                    nLogStart = nPos;

                    // a blank line ends the header block
                    if (ByteBuffer.IsEmptyLine(line))
                    {
                        // Moving nLogStart to end keeps the trailing parse below from treating body
                        // bytes as a header field.
                        nLogStart = end;
                        break;
                    }

                    if (ParseHeaderLine(line, out headerItem))
                    {
                        headerItems.Add(headerItem);
                    }
                }
            }

            // Picks up a last field that has no line feed after it.
            if (nLogStart < end)
            {
                if (ParseHeaderLine(new ByteBuffer(buffer, nLogStart, end - nLogStart), out headerItem))
                {
                    headerItems.Add(headerItem);
                }
            }

            return headerItems;
        }

        private
        static bool ParseHeaderLine(ByteBuffer line, out HeaderItem headerItem)
        {
            headerItem = null;

            int nKeyNamePos = line.IndexOf((byte)':');

            if (nKeyNamePos == -1)
            {
                return false;
            }
            else
            {
                // The name is everything before the first colon, so any later colon stays in the
                // value.
                ByteBuffer keyname = line.GET(0, nKeyNamePos).Trim();
                ByteBuffer keyvalue = line.GET(nKeyNamePos + 1).Trim();

                if (keyname.Length == 0)
                {
                    return false;
                }

                headerItem = new HeaderItem(keyname.ToString(), keyvalue.ToString());

                return true;
            }
        }
    }
}
