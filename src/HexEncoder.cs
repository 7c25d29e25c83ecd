/// <summary>
/// Turns a byte range into two hex digits per byte, and escapes a string by keeping dots, hyphens
/// and ASCII letters and digits while replacing every other character with its hex code. Encode and
/// EncodeBytes build a short-lived instance that holds only the case choice. EncodeCore sizes the
/// output, validates the arguments against that size, then fills it through EncodeInto.
/// EscapeString works on its own and applies case to its whole result at the end.
/// </summary>
internal sealed class HexEncoder {
    private readonly bool _lowerCase;
    private HexEncoder(bool lowerCase) {
        _lowerCase = lowerCase;
    }
    public static string Encode(byte[] input, int startIndex, int length, bool lowerCase) {
        // ToString is called on the ByteString that EncodeBytes builds from the encoded bytes.
        return EncodeBytes(input, startIndex, length, lowerCase).ToString();
    }
    public static ByteString EncodeBytes(byte[] input, int startIndex, int length, bool lowerCase) {
        HexEncoder encoder = new HexEncoder(lowerCase);
        return (ByteString)encoder.EncodeCore(input, startIndex, length);
    }
    public static string EscapeString(string value, bool lowerCase) {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        int index = 0;
        while (index < value.Length) {
            char c = value[index];
            // Only these ASCII characters pass through unchanged; a space (32) becomes "20".
            if (c == '.' || c == '-' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) {
                builder.Append(c);
            } else {
                string s;
                // Characters above 255 take four hex digits, all others two. Convert.ToUInt16
                // accepts every character value.
                if (c > 255) {
                    ushort code = System.Convert.ToUInt16(c);
                    s = code.ToString("x4");
                } else {
                    byte code = System.Convert.ToByte(c);
                    s = code.ToString("x2");
                }
                builder.Append(s);
            }
            index++;
        }
        // The case change covers passed-through letters too, so "a.B" with lowerCase false yields
        // "A.B".
        if (!lowerCase) {
            return builder.ToString().ToUpper();
        }
        return builder.ToString().ToLower();
    }
    /// <summary>
    /// The output is allocated at twice the length before validation, and validation then checks it
    /// against that same size.
    /// </summary>
    private byte[] EncodeCore(byte[] input, int startIndex, int length) {
        byte[] output = new byte[GetEncodedLength(length)];
        ValidateArguments(input, startIndex, length, output);
        EncodeInto(input, startIndex, length, output);
        return output;
    }
    /// <summary>
    /// The high nibble is written first: byte 171 gives table index 10, then index 11, so position
    /// advances by two per input byte.
    /// </summary>
    private void EncodeInto(byte[] input, int startIndex, int length, byte[] output) {
        int position = 0;
        int end = startIndex + length;
        while (startIndex < end) {
            byte c = input[startIndex++];
            if (_lowerCase) {
                output[position++] = LowerDigits[c >> 4 & 15];
                output[position++] = LowerDigits[c & 15];
            } else {
                output[position++] = UpperDigits[c >> 4 & 15];
                output[position++] = UpperDigits[c & 15];
            }
        }
    }
    /// <summary>
    /// startIndex may equal input.Length when length is 0, which gives an empty result. The length
    /// test subtracts rather than adds, so the comparison itself cannot overflow.
    /// </summary>
    private void ValidateArguments(byte[] input, int startIndex, int length, byte[] output) {
        if ((input == null ? 0 : 1) == 0) {
            throw new System.ArgumentNullException("input");
        }
        if (startIndex < 0 || startIndex > input.Length) {
            throw new System.ArgumentOutOfRangeException("startIndex");
        }
        if (length < 0 || length > input.Length - startIndex) {
            throw new System.ArgumentOutOfRangeException("length");
        }
        if ((output == null ? 0 : 1) == 0) {
            throw new System.ArgumentNullException("output");
        }
        if (output.Length < GetEncodedLength(length)) {
            throw new System.ArgumentException("The output buffer is not large enough to contain the encoded input.", "output");
        }
    }
    private int GetEncodedLength(int length) {
        return length * 2;
    }
    /// <summary>
    /// Both tables hold 16 entries indexed by nibble value 0 to 15 and differ only in the last six
    /// entries.
    /// </summary>
    private static readonly byte[] UpperDigits = new byte[]{48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 65, 66, 67, 68, 69, 70};
    private static readonly byte[] LowerDigits = new byte[]{48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 97, 98, 99, 100, 101, 102};
}
