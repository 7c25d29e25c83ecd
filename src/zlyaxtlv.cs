/*
 * Turns bytes into hex text, two digits per byte with the high nibble first. Separately, it
 * escapes strings by keeping dots, hyphens, ASCII letters and digits and replacing any other
 * character with the hex of its code. Byte encoding goes through a private instance that remembers
 * only the letter case: Encode sizes the output, checks the arguments, then writes the digits.
 */
using System;
using System.Text;

internal sealed class zlyaxtlv
{
    #region Hex encoding/decoding

    /// <summary>
    /// Indexed by a nibble from 0 to 15; the two tables differ only in the letters for 10 to 15.
    /// </summary>
    private static readonly byte[] upperHexDigits = new[]
    {
        (byte) '0', (byte) '1', (byte) '2', (byte) '3', (byte) '4',
        (byte) '5', (byte) '6', (byte) '7', (byte) '8', (byte) '9',
        (byte) 'A', (byte) 'B', (byte) 'C', (byte) 'D', (byte) 'E',
        (byte) 'F'
    };

    private static readonly byte[] lowerHexDigits = new[]
    {
        (byte) '0', (byte) '1', (byte) '2', (byte) '3', (byte) '4',
        (byte) '5', (byte) '6', (byte) '7', (byte) '8', (byte) '9',
        (byte) 'a', (byte) 'b', (byte) 'c', (byte) 'd', (byte) 'e',
        (byte) 'f'
    };

    /// <summary>
    /// Same encoding as zggigjwi, with its result converted through ToString.
    /// </summary>
    public static string zggigjwh(byte[] input, int startIndex, int length, bool isLowerCase)
    {
        return zggigjwi(input, startIndex, length, isLowerCase).ToString();
    }


    public static zlyaxtle zggigjwi(byte[] input, int startIndex, int length, bool isLowerCase)
    {
        zlyaxtlv converter = new zlyaxtlv(isLowerCase);
        return (zlyaxtle)converter.Encode(input, startIndex, length);
    }

    /// <summary>
    /// Characters up to 255 become two hex digits and wider ones four, so "a b" gives "a20b" and
    /// U+4E2D gives "4e2d". The case switch then applies to the whole result, kept letters
    /// included, so lowCase false gives "A20B".
    /// </summary>
    public static string zggigjwj(string input, bool lowCase)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < input.Length; i++)
        {
            char ch = input[i];
            if ((ch == '.' || ch == '-') ||
                (ch >= '0' && ch <= '9') ||
                (ch >= 'a' && ch <= 'z') ||
                (ch >= 'A' && ch <= 'Z'))
            {
                sb.Append(ch);
            }
            else
            {
                sb.Append(ch <= 255 ? Convert.ToByte(ch).ToString("x2") : ((int)ch).ToString("x4"));
            }
        }

        if (!lowCase)
        {
            return sb.ToString().ToUpper();
        }
        
        return sb.ToString().ToLower();
    }

    private readonly bool useLowerCase;

    private zlyaxtlv(bool isLowerCase)
    {
        this.useLowerCase = isLowerCase;
    }

    private byte[] Encode(byte[] input, int startIndex, int length)
    {
        // The output is exactly twice the input length, and the argument checks run after it is
        // allocated.
        byte[] dest = new byte[this.GetEncodedLength(length)];
        this.ValidateArguments(input, startIndex, length, dest);
        this.WriteHex(input, startIndex, length, dest);
        return dest;
    }

    private void WriteHex(byte[] input, int startIndex, int length, byte[] output)
    {
        // Turns the count into an exclusive end index so the loop can advance startIndex up to it;
        // for example, 0xAF is written as "AF" or "af".
        length += startIndex;

        int j = 0;
        while (startIndex < length)
        {
            byte num3 = input[startIndex++];

            if (useLowerCase)
            {
                output[j++] = lowerHexDigits[(num3 >> 4) & 15];
            }
            else
            {
                output[j++] = upperHexDigits[(num3 >> 4) & 15];
            }
            
            if (useLowerCase)
            {
                output[j++] = lowerHexDigits[num3 & 15];
            }
            else
            {
                output[j++] = upperHexDigits[num3 & 15];
            }

        }

    }

    private void ValidateArguments(byte[] input, int startIndex, int length, byte[] output)
    {
        if (input == null)
        {
            throw new ArgumentNullException("input");
        }

        // startIndex may equal input.Length only together with length 0, which yields an empty
        // result.
        if ((startIndex < 0) || (startIndex > input.Length))
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }

        if ((length < 0) || (length > (input.Length - startIndex)))
        {
            throw new ArgumentOutOfRangeException("length");
        }

        if (output == null)
        {
            throw new ArgumentNullException("output");
        }
        if (output.Length < this.GetEncodedLength(length))
        {
            throw new ArgumentException("The output buffer is not large enough to contain the encoded input.",
                                        "output");
        }
    }

    private int GetEncodedLength(int length)
    {
        return (length * 2);
    }
    #endregion
}
