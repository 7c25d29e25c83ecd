/*
 * Helpers for MIME parsing: GetHeaderItem splits a raw header line into a name and a value, and
 * GetByteBuffer copies bytes from a pointer into a ByteBuffer.
 */
using System;

namespace EASendMail
{
	/// <summary>
	/// Parser utility for MIME
	/// </summary>
    internal sealed class MIMEParserUtility
    {
        private static bool GetHeaderItem(ByteBuffer line, out HeaderItem headerItem)
        {
            // Only the first colon splits the line, so "Subject: a:b" gives the name "Subject" and
            // the value "a:b". A line with no colon, or with an empty name, returns false and
            // leaves headerItem null.
            int colonIndex = line.IndexOf(':');

            headerItem = null;

            if (colonIndex == -1)
            {
                return false;
            }

            ByteBuffer name = line.Substring(0, colonIndex).TrimEnd();
			ByteBuffer val = line.Substring(colonIndex + 1).TrimStart();

            if (name.Length == 0)
            {
                return false;
            }

            headerItem = new HeaderItem(name.ToString(),val.ToString());

            return true;
        }

        private static unsafe ByteBuffer GetByteBuffer(byte* bytes, int count)
        {
            byte[] tb = new byte[count];
            for (int i = 0; i < count; i++)
            {
                tb[i] = *bytes++;
            }
            return (ByteBuffer)tb;
        }
    }
}
