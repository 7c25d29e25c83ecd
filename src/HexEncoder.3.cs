/*
 * Converts byte ranges to hexadecimal text, writing two output bytes per input byte, and escapes
 * strings by keeping letters, digits, '-' and '.' while formatting every other character as a
 * number. The static Encode creates an instance holding the case choice. That instance sizes the
 * output with GetEncodedLength, checks the range in ValidateArguments and then fills the output in
 * WriteHex. ToHexString calls ToString on whatever Encode returns.
 */
using System;
using System.Text;

internal sealed class HexEncoder
{
    /// <summary>
    /// Indexed by a nibble value from 0 to 15; LowerHexDigits has the same layout for the
    /// lower-case choice.
    /// </summary>
    private static readonly byte[] UpperHexDigits = new byte[16]
    {
        48, 49, 50, 51, 52, 53, 54, 55, 56, 57,
        65, 66, 67, 68, 69, 70
    };

    private static readonly byte[] LowerHexDigits = new byte[16]
    {
        48, 49, 50, 51, 52, 53, 54, 55, 56, 57,
        97, 98, 99, 100, 101, 102
    };

    private readonly bool useLowerCase;

    private HexEncoder(bool useLowerCase)
    {
        this.useLowerCase = useLowerCase;
    }

    public static string ToHexString(byte[] data, int offset, int count, bool useLowerCase)
    {
        return Encode(data, offset, count, useLowerCase).ToString();
    }

    public static zpceytfl Encode(byte[] data, int offset, int count, bool useLowerCase)
    {
        HexEncoder encoder = new HexEncoder(useLowerCase);
        return (zpceytfl)encoder.EncodeBytes(data, offset, count);
    }

    public static string EscapeText(string str, bool toLower)
    {
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < str.Length; i++)
        {
            char c = str[i];
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '.')
            {
                stringBuilder.Append(c);
            }
            else
            {
                // Characters above 255 are formatted as ushort and the rest as a byte, each with
                // its own format string.
                stringBuilder.Append((int)c > 255 ? ((ushort)c).ToString(pceythk.zvovwjul(12124)) : Convert.ToByte(c).ToString(pceythk.zvovwjul(11945)));
            }
        }
        // The case conversion covers the kept letters too, so mixed-case input comes back all in
        // one case.
        if (toLower)
        {
            return stringBuilder.ToString().ToLower();
        }
        else
        {
            return stringBuilder.ToString().ToUpper();
        }
    }

    private byte[] EncodeBytes(byte[] data, int offset, int count)
    {
        byte[] array = new byte[GetEncodedLength(count)];
        ValidateArguments(data, offset, count, array);
        WriteHex(data, offset, count, array);
        return array;
    }

    private void WriteHex(byte[] data, int offset, int count, byte[] destination)
    {
        int position = 0;
        // End is exclusive, and offset itself advances as the read cursor.
        int end = offset + count;
        while (offset < end)
        {
            byte value = data[offset++];
            if (useLowerCase)
            {
                // Each input byte writes two entries, high nibble first: for 0xAB, index 10 then
                // index 11, so position ends at 2 * count.
                destination[position++] = LowerHexDigits[value >> 4 & 0xF];
                destination[position++] = LowerHexDigits[value & 0xF];
            }
            else
            {
                destination[position++] = UpperHexDigits[value >> 4 & 0xF];
                destination[position++] = UpperHexDigits[value & 0xF];
            }
        }
    }

    private void ValidateArguments(byte[] data, int offset, int count, byte[] destination)
    {
        if (data == null)
        {
            throw new ArgumentNullException(pceythk.zvovwjul(8689));
        }
        // Offset may equal data.Length, which with a count of 0 yields an empty output.
        if (offset < 0 || offset > data.Length)
        {
            throw new ArgumentOutOfRangeException(pceythk.zvovwjul(8695));
        }
        if (count < 0 || count > data.Length - offset)
        {
            throw new ArgumentOutOfRangeException(pceythk.zvovwjul(8640));
        }
        if (destination == null)
        {
            throw new ArgumentNullException(pceythk.zvovwjul(8565));
        }
        if (destination.Length < GetEncodedLength(count))
        {
            throw new ArgumentException(pceythk.zvovwjul(8391), pceythk.zvovwjul(8565));
        }
    }

    private int GetEncodedLength(int dataCount)
    {
        return dataCount * 2;
    }
}
