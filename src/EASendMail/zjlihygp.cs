using System;

namespace EASendMail
{
    /// <summary>
    /// Header parse
    /// </summary>
    internal sealed class zjlihygp
    {
        /// <summary>
        /// Parse header
        /// </summary>
        /// <param name="bytes">byte array</param>
        /// <param name="srcIndex">Index that begin to parses</param>
        /// <param name="length">Byte size that parses</param>
        /// <returns></returns>
        public static HeaderCollection zqqqwnfc(
            byte[] bytes,
            int srcIndex,
            int length)
        {
            int end;
            int start;
            zjlihyfh hdr = null;

            // start marks the first byte of the header line currently being collected; each header
            // line runs up to and including its '\n'.
            HeaderCollection heads = new HeaderCollection();

            start = srcIndex;
            end = srcIndex + length;

            while (srcIndex < end)
            {
                // The index is advanced here, so after a match srcIndex already points at the
                // first byte of the next line.
                if (bytes[srcIndex++] == '\n')
                {
                    // A '\n' at the very end of the range cannot be followed by a folded line, so
                    // the header is closed straight away.
                    if (srcIndex < end)
                    {
                        // space or tab at the begin of a line continues the header.
                        if (bytes[srcIndex] == ' ')
                            continue;

                        if (bytes[srcIndex] == '\t')
                            continue;
                    }

                    // new line
                    hdr = new zjlihyfh(bytes, start, srcIndex - start);
                    start = srcIndex;

                    // The first line that marks the end of the header block ends parsing, and
                    // nothing after it is added. Moving start and srcIndex to end keeps the block
                    // below from running on the body.
                    if (zjlihyfh.zxrcyooh(hdr))
                    {
                        srcIndex = end;
                        start = end;
                        break;
                    }

                    HeaderItem headerItem;

                    // Lines with no colon, or with an empty name, are dropped and do not fail the
                    // whole parse.
                    if (ParseHeaderItem(hdr, out headerItem))
                    {
                        heads.Add(headerItem);
                    }
                }
            }
            
            EASendMail.HeaderItem item;

            if (start < end)
            {
                if (ParseHeaderItem(new zjlihyfh(bytes, start, end - start), out item))
                {
                    heads.Add(item);
                }
            }

            return heads;
        }

        private static bool ParseHeaderItem(zjlihyfh s, out EASendMail.HeaderItem h)
        {
            h = null;
            int pos;
            zjlihyfh name, val;

            // Only the first colon splits the name from the value, so any colons after it stay in
            // the value. For example "Date: 10:20" gives the name "Date" and the value "10:20".
            pos = s.zxrcyoow(':');
            if (pos == -1)
            {
                return false;
            }

            // Some servers put spaces at the end of the name
            // So trim name
            name = (s.zxrcyopi(0, pos)).zxrcyood();

            val = s.zxrcyoph(pos + 1).zxrcyood();
            if (name.zbtwujwq != 0)
            {
                h = new EASendMail.HeaderItem(name.ToString(), val.ToString());
                return true;
            }

            return false;
        }
    }
}
