/*
 * Turns a byte range into two digit bytes per input byte, high nibble first. The digits come from
 * one of two 16-entry tables, picked by a case flag held in a per-call instance. Encode and
 * EncodeToBuffer go through EncodeBytes, which sizes the output, checks the arguments and then
 * writes the digits. EncodeString works separately on characters: it passes a small set through
 * unchanged and formats every other character numerically.
 */
using System;
using System.Text;

internal sealed class HexEncoder
{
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

    private HexEncoder(bool toLower)
    {
        this.useLowerCase = toLower;
    }

    public static string Encode(byte[] data, int off, int length, bool toLower)
    {
        return EncodeToBuffer(data, off, length, toLower).ToString();
    }

    public static zkfkkepv EncodeToBuffer(byte[] data, int off, int length, bool toLower)
    {
        // A fresh instance per call holds the case flag, so calls share no state.
        HexEncoder hexEncoder = new HexEncoder(toLower);
        return (zkfkkepv)hexEncoder.EncodeBytes(data, off, length);
    }

    public static string EncodeString(string encodedString, bool toLower)
    {
        StringBuilder encodedStringBuilder = new StringBuilder();
        for (int i = 0; i < encodedString.Length; i++)
        {
            char c = encodedString[i];
            if (c == '.' || c == '-' || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
            {
                encodedStringBuilder.Append(c);
            }
            else
            {
                // Characters above 255 cannot go through Convert.ToByte, so they take a separate
                // UInt16 path with its own format.
                encodedStringBuilder.Append((c > 255) ? Convert.ToUInt16(c).ToString(kfkkeru.zkqothuf(37887)) : Convert.ToByte(c).ToString(kfkkeru.zkqothuf(37655)));
            }
        }
        // Case is applied to the whole built string, so letters passed through unchanged are also
        // affected, such as 'a' becoming 'A' when toLower is false.
        if (!toLower)
        {
            return encodedStringBuilder.ToString().ToUpper();
        }
        return encodedStringBuilder.ToString().ToLower();
    }

    private byte[] EncodeBytes(byte[] data, int off, int length)
    {
        byte[] result = new byte[GetEncodedLength(length)];
        ValidateArguments(data, off, length, result);
        WriteHexDigits(data, off, length, result);
        return result;
    }

    private void WriteHexDigits(byte[] input, int inOff, int length, byte[] outBytes)
    {
        int num = 0;
        // num2 is the exclusive end index, and num is the output position, which advances by two
        // per input byte.
        int num2 = inOff + length;
        while (inOff < num2)
        {
            byte b = input[inOff++];
            if (useLowerCase)
            {
                // The shift and mask split the byte into its high and low nibble, each 0 to 15, to
                // index the table; for byte 0xAB this gives positions 10 then 11.
                outBytes[num++] = LowerHexDigits[(b >> 4) & 0xF];
                outBytes[num++] = LowerHexDigits[b & 0xF];
            }
            else
            {
                outBytes[num++] = UpperHexDigits[(b >> 4) & 0xF];
                outBytes[num++] = UpperHexDigits[b & 0xF];
            }
        }
    }

    private void ValidateArguments(byte[] data, int off, int length, byte[] outBytes)
    {
        if (data == null)
        {
            throw new ArgumentNullException(kfkkeru.zkqothuf(37704));
        }
        // off may equal data.Length, and the length check then allows only a length of zero.
        if (off < 0 || off > data.Length)
        {
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37723));
        }
        // Comparing against data.Length - off rather than off + length keeps the check from
        // overflowing int.
        if (length < 0 || length > data.Length - off)
        {
            throw new ArgumentOutOfRangeException(kfkkeru.zkqothuf(37732));
        }
        if (outBytes == null)
        {
            throw new ArgumentNullException(kfkkeru.zkqothuf(39343));
        }
        if (outBytes.Length < GetEncodedLength(length))
        {
            throw new ArgumentException(kfkkeru.zkqothuf(39355), kfkkeru.zkqothuf(39343));
        }
    }

    private int GetEncodedLength(int length)
    {
        return length * 2;
    }
}
