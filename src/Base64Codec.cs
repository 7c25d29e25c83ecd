using System;
using System.Text;

/// <summary>
/// Base64 transfer encoding of byte ranges, as MimePart, the header word encoder and the proxy
/// authentication call it.
/// </summary>
internal static class Base64Codec
{
    private static readonly char[] alphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/".ToCharArray();

    /// <summary>
    /// Encodes count bytes from offset. With wrapLines the output is cut into lines of lineLength
    /// characters joined by CRLF (no CRLF after the last line); without it the result is one line.
    /// </summary>
    public static string Encode(byte[] data, int offset, int count, bool wrapLines, int lineLength)
    {
        StringBuilder sb = new StringBuilder((count + 2) / 3 * 4 + (count / 54 + 1) * 2);
        int end = offset + count;
        int column = 0;
        while (offset < end)
        {
            int left = end - offset;
            int b0 = data[offset];
            int b1 = left > 1 ? data[offset + 1] : 0;
            int b2 = left > 2 ? data[offset + 2] : 0;
            offset += 3;

            char[] quad = new char[4];
            quad[0] = alphabet[b0 >> 2];
            quad[1] = alphabet[((b0 & 0x03) << 4) | (b1 >> 4)];
            quad[2] = left > 1 ? alphabet[((b1 & 0x0F) << 2) | (b2 >> 6)] : '=';
            quad[3] = left > 2 ? alphabet[b2 & 0x3F] : '=';

            for (int i = 0; i < 4; i++)
            {
                if (wrapLines && lineLength > 0 && column == lineLength)
                {
                    sb.Append("\r\n");
                    column = 0;
                }
                sb.Append(quad[i]);
                column++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decodes count bytes from offset. Line breaks, white space and any other byte outside the
    /// Base64 alphabet are skipped; decoding stops at the first '='.
    /// </summary>
    public static byte[] Decode(byte[] data, int offset, int count)
    {
        byte[] output = new byte[count / 4 * 3 + 3];
        int size = 0;
        int bits = 0;
        int filled = 0;
        int end = offset + count;
        for (; offset < end; offset++)
        {
            int c = data[offset];
            if (c == '=')
                break;

            int v;
            if (c >= 'A' && c <= 'Z') v = c - 'A';
            else if (c >= 'a' && c <= 'z') v = c - 'a' + 26;
            else if (c >= '0' && c <= '9') v = c - '0' + 52;
            else if (c == '+') v = 62;
            else if (c == '/') v = 63;
            else continue;

            bits = (bits << 6) | v;
            filled += 6;
            if (filled >= 8)
            {
                filled -= 8;
                output[size++] = (byte)((bits >> filled) & 0xFF);
            }
        }

        byte[] result = new byte[size];
        Buffer.BlockCopy(output, 0, result, 0, size);
        return result;
    }

    /// <summary>
    /// The ASCII bytes of an encoded result (MimePart stores the Base64 body this way).
    /// </summary>
    public static byte[] ToAsciiBytes(this string encoded)
    {
        return Encoding.ASCII.GetBytes(encoded);
    }
}
