using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Security.Cryptography.Pkcs;
using System.Net.Http;
using System.Net.Http.Headers;

namespace EASendMail
{
    /// <summary>
    /// Header parser
    /// </summary>
    internal sealed class Rfc822 
    {
        /// <summary>
        /// Parse the header according RFC 822
        /// </summary>
        /// <param name="header">Header</param>
        /// <param name="offset">The start position of the header in the memory block</param>
        /// <param name="count">The length of the header in the memory block</param>
        /// <returns>Returns the parsed header.</returns>
        public static HeaderCollection Parse(byte[] header, int offset, int count)
        {
            // Each item is one logical header line; lines that begin with a space or tab are
            // folded into the one before and end up in the same buffer.
            HeaderItem item;
            ByteBuffer line;

            HeaderCollection headerList = new HeaderCollection();

            // Find the end position
            int endpos = offset + count;
            int begpos = offset;
            // Parse until we hit header end (blank line).
            while(offset < endpos)
            {
                if(header[offset++] == '\n')
                {
                    // A line starting with white space continues the current header.
                    if(offset < endpos && (header[offset] == ' ' || header[offset] == '\t'))
                    {
                        continue;
                    }

                    // The line runs from begpos up to and including the '\n', so the line break
                    // stays inside the buffer handed to DoParse.
                    line = new ByteBuffer(header, begpos, offset - begpos);
                    begpos = offset;

                    if(ByteBuffer.IsBlankLine(line))
                    {
                        // Setting offset and begpos to endpos after the blank line means the trailing-text
                        // check below does not treat the body as a header.
                        offset = endpos;
                        begpos = endpos;
                        break;
                    }

                    // If this is our value, parse it.
                    if(DoParse(line, out item))
                    {
                        headerList.Add(item);
                    }
                }
            }

            // Text after the last '\n' with no line break of its own is still parsed as a final
            // header line.
            if(begpos < endpos)
            {
                if(DoParse(new ByteBuffer(header,begpos,endpos-begpos),out item))
                {
                    headerList.Add(item);
                }
            }
            return headerList;    
        }
        
        /// <summary>
        /// Parse the header according RFC 822
        /// </summary>
        /// <param name="text">Text which will be parsed</param>
        /// <param name="hi">Parsed header</param>
        /// <returns>Returns true if parse successfully, otherwise returns false.</returns>
        private static bool DoParse(ByteBuffer text, out HeaderItem hi)
        {
            int offset;

            hi = null;

            // 58 is ':'
            offset = text.IndexOf(58);
            // A line without a colon yields no item and is dropped without an error.
            if (offset != -1)
            {
                ByteBuffer strHeader = text.SubBuffer(0, offset).Trim();
                // Only the first colon splits the line, so any further colons remain part of the
                // value.
                ByteBuffer strValue = text.SubBuffer(offset+1).Trim();

                // A line that starts with a colon has an empty name and is rejected; an empty
                // value is still accepted.
                if (strHeader.Length == 0)
                {
                    return false;
                }

                hi = new HeaderItem(strHeader.ToString(),strValue.ToString());
                return true;
            }
            return false;
        }
    }
}
