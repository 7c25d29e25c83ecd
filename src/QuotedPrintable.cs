using System;
using System.Text;

/// <summary>
/// Quoted-printable encoding of byte ranges, as MimePart (body) and the header word encoder
/// (encoded words) call it.
/// </summary>
internal static class QuotedPrintable
{
    private const string hexDigits = "0123456789ABCDEF";

    /// <summary>
    /// Body encoding. CRLF in the data stays a hard line break; '=', control bytes, bytes above
    /// 126, and a space or tab before a line break become =XX. With wrapLines a soft line break
    /// "=" CRLF is inserted so that no line is longer than lineLength characters.
    /// </summary>
    public static string Encode(byte[] data, int offset, int count, bool wrapLines, int lineLength)
    {
        StringBuilder sb = new StringBuilder(count + count / 8);
        int end = offset + count;
        int column = 0;
        while (offset < end)
        {
            byte b = data[offset];
            if (b == 13 && offset + 1 < end && data[offset + 1] == 10)
            {
                sb.Append("\r\n");
                column = 0;
                offset += 2;
                continue;
            }

            bool lineEnds = offset + 1 == end
                || (data[offset + 1] == 13 && offset + 2 < end && data[offset + 2] == 10);
            string piece;
            if ((b >= 33 && b <= 60) || (b >= 62 && b <= 126) || ((b == 32 || b == 9) && !lineEnds))
                piece = ((char)b).ToString();
            else
                piece = "=" + hexDigits[b >> 4] + hexDigits[b & 0x0F];

            // A line may hold lineLength characters including the '=' of a soft break, unless it
            // is the last piece before a hard break or the end.
            int limit = lineEnds ? lineLength : lineLength - 1;
            if (wrapLines && lineLength > 0 && column + piece.Length > limit)
            {
                sb.Append("=\r\n");
                column = 0;
            }
            sb.Append(piece);
            column += piece.Length;
            offset++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Encoded-word text (RFC 2047 "Q" payload) on one line: printable ASCII other than '=', '?'
    /// and '_' is kept, every other byte (space included) becomes =XX.
    /// </summary>
    public static string Encode(byte[] data, int offset, int count)
    {
        StringBuilder sb = new StringBuilder(count * 3);
        int end = offset + count;
        for (; offset < end; offset++)
        {
            byte b = data[offset];
            if (b > 32 && b < 127 && b != '=' && b != '?' && b != '_')
                sb.Append((char)b);
            else
                sb.Append('=').Append(hexDigits[b >> 4]).Append(hexDigits[b & 0x0F]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decodes =XX (either case), drops soft line breaks ("=" CRLF or "=" LF) and keeps every other
    /// byte, including an '=' that is not followed by two hex digits.
    /// </summary>
    public static byte[] Decode(byte[] data, int offset, int count)
    {
        byte[] output = new byte[count];
        int size = 0;
        int end = offset + count;
        while (offset < end)
        {
            byte b = data[offset];
            if (b != '=')
            {
                output[size++] = b;
                offset++;
                continue;
            }

            if (offset + 1 < end && data[offset + 1] == 10)
            {
                offset += 2;
                continue;
            }
            if (offset + 2 < end && data[offset + 1] == 13 && data[offset + 2] == 10)
            {
                offset += 3;
                continue;
            }

            int hi = offset + 2 < end ? HexValue(data[offset + 1]) : -1;
            int lo = offset + 2 < end ? HexValue(data[offset + 2]) : -1;
            if (hi < 0 || lo < 0)
            {
                output[size++] = b;
                offset++;
                continue;
            }
            output[size++] = (byte)((hi << 4) | lo);
            offset += 3;
        }

        byte[] result = new byte[size];
        Buffer.BlockCopy(output, 0, result, 0, size);
        return result;
    }

    private static int HexValue(byte c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        return -1;
    }
}
