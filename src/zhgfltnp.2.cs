/*
 * Checks a license code against an unlock string. The code's first 21 characters are interleaved
 * with the unlock string, encoded as UTF-8, hashed, and written as uppercase hex with a dash after
 * the eighth byte. The rest of the code, once U, V and T are mapped to '0', must equal that text,
 * ignoring case. Before any hashing, characters 15 to 19 must form a product number from 1 to 3000
 * that no blocked entry matches.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

partial class zhgfltnp
{
    private static string DecodeString(string encoded)
    {
        byte[] decodedBytes = System.Convert.FromBase64String(encoded);
        return System.Text.Encoding.UTF8.GetString(decodedBytes, 0, decodedBytes.Length);
    }

    private static bool VerifyKey(string code, string unlockKey, int[] blockedProducts)
    {
		// Substring throws if the code is shorter than 20 characters; these positions lie inside
		// the 21-character key part, so the product number is also covered by the hash.
		string v_product_code = code.Substring(15, 5);
        if ((IsValidProductCode(v_product_code, blockedProducts) == false))
			return false;	

        // With an empty unlock string, MixKey would hash the bare key, so that case is rejected
        // first.
        if (unlockKey.Length == 0)
            return false;

		string key = code.Substring(0, 21);
        string key_verify = code.Substring(21);

        // A 16-byte hash renders as 32 hex digits plus one dash, 33 characters, which is the
        // length of key_verify for a 54-character code.
        string key_salt_digit = ToHexString(HashBytes(MixKey(key, unlockKey))); 

		char[] key_verify_arr = key_verify.ToCharArray();
        // The array is changed in place; only uppercase U, V and T are mapped.
        key_verify = NormalizeDigits(key_verify_arr);

        return (String.Compare(key_verify, key_salt_digit, true) == 0);
    }

    private static byte[] HashBytes(byte[] data)
    {
        return zhgfltnf.zqvduqwx(data);
    }

    private static string ToHexString(byte[] data)
    {
        StringBuilder sb = new StringBuilder();

        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            sb.Append(b.ToString("X2"));

            if (i == 7)
                sb.Append("-");
        }

        return sb.ToString();
    }

    private static string NormalizeDigits(char[] chars)
    {
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c == 'U' || c == 'V' || c == 'T')
                chars[i] = '0';
        }

        return new string(chars);
    }

    private static byte[] MixKey(string key, string salt)
    {
        System.Text.StringBuilder sb = new StringBuilder();
        // j advances only while salt remains, and salt characters past the key's length are
        // dropped, e.g. key "ABC" and salt "xy" give "AxByC".
        for (int i = 0, j = 0; i < key.Length; i++)
        {
            sb.Append(key[i]);
            if (j < salt.Length)
            {
                sb.Append(salt[j]);
                j++;
            }
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static bool IsValidProductCode(string productCode, int[] blockedProducts)
    {
        // Only ASCII digits reach Int32.Parse, and five digits cannot overflow it.
        for (int i = 0; i < productCode.Length;i++ )
        {
            if (productCode[i] < '0' || productCode[i] > '9')
                return false;
        }
        
        int val = Int32.Parse(productCode);

        if (val > 3000)
            return false;

        if (val <= 0)
            return false;

        for (int i = 0; i < blockedProducts.Length; i++)
        {
            if (MatchesProduct(val, blockedProducts[i]))
                return false;
        }

        return true;
    }

    private static bool MatchesProduct(int product, int blocked)
    {
        // Larger entries pack an inclusive range, with the start in the high 16 bits and the end
        // in the low 16 bits, e.g. 65542 = 1 << 16 | 6 blocks 1 to 6.
        if (blocked <= 65535)
            return product == blocked;

        int end = blocked & 65535;
        int start = (blocked >> 16) & 65535;

        if (product < start)
            return false;

        return product <= end;
    }
}
