/*
 * Reads values out of JSON text by scanning characters instead of building a document tree, and
 * builds and decodes the JWTs used in OAuth2 client-credential flows. GetJsonValue splits a dotted
 * key and calls GetJsonItem once per segment, each time searching inside the value text the
 * previous segment returned. GetJsonItem and ParseArray share one scanning scheme: they split at
 * top-level commas, and IndexOfStringEnd and IndexOfGroupEnd step over quoted text and nested
 * brackets so that inner commas are ignored. The typed getters wrap GetJsonValue, and the
 * assertion builders base64url-encode a header and payload, then sign them through CNGSign or
 * DkimSigner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Text;

namespace EASendMail
{
    // The signing hash enum CNGSign takes.
    using HashAlgorithmType = SignatureHashAlgorithmType;

    /// <summary>
    /// Minimal JSON parser for OAuth2 token responses.
    /// Extracts string, number, boolean, and array fields using simple text search.
    /// </summary>
    public sealed class SimpleJsonParser
    {
        /// <summary>
        /// Parses a JSON array and returns each item as a string.
        /// Input must be a valid JSON array (e.g., "[1,2,3]", "[\"a\",\"b\"]", "[\"a\",[1,2]]").
        /// Returns an empty array when the input is empty.
        /// </summary>
        /// <param name="s">JSON array string (e.g., output of GetJsonValue)</param>
        /// <returns>Array of string representations of each item</returns>
        public static string[] ParseArray(string s)
        {
            List<string> arrayList = new List<string>();
            int itemStart = 0;
            int pos = 0;
            char cActChar;
            string[] returnArray = new string[0];
            // After trimming, at most one leading '[' and one trailing ']' are stripped, so
            // "[[1]]" becomes "[1]" and comes back as the single item "[1]".
            s = s.Trim(MailConnection.space_array);

            if (s.Length == 0)
            {
                return returnArray;
            }

            if (s[0] == '[')
            {
                s = s.Substring(1);
            }

            if (s.Length == 0)
            {
                return returnArray;
            }

            if (s[s.Length - 1] == ']')
            {
                s = s.Substring(0, s.Length - 1);
            }

            // Only top-level commas end an item; strings, objects and arrays are jumped over
            // whole. For example, "[1,\"a\",[2,3]]" yields {"1", "\"a\"", "[2,3]"}, and string
            // items keep their quotes.
            char[] startChars = { '{', '[', '"', ',' };
            while ((pos = s.IndexOfAny(startChars, pos)) != -1)
            {
                cActChar = s[pos];
                pos++;

                // Ignore strings
                if (cActChar == '"')
                {
                    // An unclosed string or group stops the scan, and everything from itemStart
                    // onward is then taken as the final item.
                    if ((pos = IndexOfStringEnd(ref s, pos)) == -1)
                        break;
                }
                else if (cActChar == '{')
                {
                    // Ignore embedded objects
                    if ((pos = IndexOfGroupEnd(ref s, '{', '}', pos)) == -1)
                        break;
                }
                else if (cActChar == '[')
                {
                    // Ignore embedded arrays
                    if ((pos = IndexOfGroupEnd(ref s, '[', ']', pos)) == -1)
                        break;

                }
                else
                {
                    // The slice runs from itemStart up to and including the comma just found,
                    // which is why the trailing comma is removed afterward.
                    string sItem = s.Substring(itemStart, pos - itemStart);
                    sItem = sItem.Trim(MailConnection.space_array);
                    if (sItem.Length > 0)
                    {
                        // remove ending ','
                        if (sItem[sItem.Length - 1] == ',')
                        {
                            sItem = sItem.Substring(0, sItem.Length - 1);
                        }
                        arrayList.Add(sItem);
                    }
                    itemStart = pos;
                }
            }

            // The last item has no comma after it, so the loop never emits it; it is collected
            // here.
            string sLast = s.Substring(itemStart);
            sLast = sLast.Trim(MailConnection.space_array);
            if (sLast.Length > 0)
            {
                // remove ending ','
                if (sLast[sLast.Length - 1] == ',')
                {
                    sLast = sLast.Substring(0, sLast.Length - 1);
                }

                arrayList.Add(sLast);
            }

            string[] ret = new string[arrayList.Count];
            for (int i = 0; i < arrayList.Count; i++)
            {
                ret[i] = arrayList[i];
            }
            return ret;
        }

        private static string DecodeJsonString(string s)
        {
            if (s == null || s.Length == 0)
                return s;

            // A buffer the length of the input is always large enough, because each escape writes
            // no more characters than it consumes (at most two for two, or one for six).
            int i = 0;
            int len = s.Length;
            char[] buffer = new char[len];
            int bufferIndex = 0;

            while (i < len)
            {
                char c = s[i++];
                if (c != '\\')
                {
                    buffer[bufferIndex++] = c;
                    continue;
                }

                // A backslash that is the final character is copied through unchanged.
                if (i >= len)
                {
                    buffer[bufferIndex++] = c;
                    continue;
                }

                c = s[i++];
                switch (c)
                {
                    case 'u':
                        if (i + 4 > len)
                        {
                            buffer[bufferIndex++] = '\\';
                            buffer[bufferIndex++] = c;
                            break;
                        }

                        try
                        {
                            
                            buffer[bufferIndex++] = Convert.ToChar(Convert.ToUInt32(s.Substring(i, 4),16));
                            i += 4;                            
                        }
                        catch
                        {
                        }
                        break;
                    case '\\':
                    case '/':
                    case '"':
                        buffer[bufferIndex++] = c;
                        break;
                    case 'f':
                        buffer[bufferIndex++] = '\f';
                        break;
                    case 'b':
                        buffer[bufferIndex++] = '\b';
                        break;
                    case 'n':
                        buffer[bufferIndex++] = '\n';
                        break;
                    case 'r':
                        buffer[bufferIndex++] = '\r';
                        break;
                    case 't':
                        buffer[bufferIndex++] = '\t';
                        break;
                    // An unrecognized escape keeps its backslash, so "\q" stays "\q".
                    default:
                        buffer[bufferIndex++] = '\\';
                        buffer[bufferIndex++] = c;
                        break;
                }
            }

            return new string(buffer, 0, bufferIndex);
        }

        /// <summary>
        /// Returns 0 when the key is missing, when its value is not an integer, or when it
        /// overflows Int32. For example, "expires_in":3600 gives 3600, while 36.5 gives 0.
        /// </summary>
        public static int GetJsonInt(string rawJson, string key)
        {
            int val;
            if (int.TryParse(GetJsonValue(rawJson, key), out val))
                return val;
            return 0;
        }

        /// <summary>
        /// The raw value text is trimmed, and then its backslash escapes are decoded by
        /// DecodeJsonString.
        /// </summary>
        public static string GetJsonString(string rawJson, string key)
        {
            return DecodeJsonString(GetJsonValue(rawJson, key).Trim(MailConnection.space_array));
        }

        /// <summary>
        /// Only a value equal to "true", compared without regard to case, gives true; a missing key
        /// gives false.
        /// </summary>
        public static bool GetJsonBool(string rawJson, string key)
        {
            return string.Compare(GetJsonValue(rawJson, key).Trim(MailConnection.space_array), "true", true) == 0;
        }

        /// <summary>
        /// Extract Json Item from Json string (result of WEB operation)
        /// </summary>
        /// <param name="s">Json string (result of WEB operation)</param>
        /// <param name="key">Json item name. like user.name, it will find sub-item name within item user.</param>
        public static string GetJsonValue(string s, string key)
        {
            int pos = 0;
            int itemStart = 0;
            string sRet = s;
            // Each dot-separated segment is looked up inside the value text found for the segment
            // before it. For "user.name", the code first finds the value of "user" in s, then
            // finds "name" within that value.
            while ((pos = key.IndexOf('.', itemStart)) != -1)
            {
                // get Key text
                string sKey = key.Substring(itemStart, pos - itemStart);

                // remove space chars
                sKey = sKey.Trim(MailConnection.empty_array);

                // if the key is empty, return empty
                if (sKey.Length == 0)
                    return "";

                bool bFind = false;
                string ss = GetJsonItem(sRet, sKey, ref bFind).Trim(MailConnection.eq_array);
                if (!bFind)
                {
                    // GetJsonItem returns "" for a missing key, so a missing segment makes the
                    // whole lookup return "".
                    return ss;
                }
                sRet = ss;

                pos++;
                // A key that ends in '.' has no final segment, so the method falls through and
                // returns "".
                if (pos >= key.Length)
                {
                    itemStart = -1;
                    break;
                }

                itemStart = pos;
            }

            // Handles the last segment, or the whole key when it contains no dot at all.
            if (itemStart != -1)
            {

                // get Key text
                string sKey = key.Substring(itemStart);

                // remove space chars
                sKey = sKey.Trim(MailConnection.empty_array);

                // if the key is empty, return empty
                if (sKey.Length == 0)
                    return "";

                bool bFind = false;
                return GetJsonItem(sRet, sKey, ref bFind).Trim(MailConnection.eq_array);

            }

            return "";

        }

        /// <summary>
        /// Returns the second dot-separated segment of a compact JWT, base64url-decoded and read as
        /// UTF-8. A token with fewer than two dots yields "".
        /// </summary>
        public static string DecodeJwtPlayload(string input)
        {
            int i = 0;
            int j = 0;
            int dotCount = 0;
            string playload = "";
            while ((j = input.IndexOf('.', i)) != -1)
            {
                // dotCount is 1 once the first segment has been passed, so input.Substring(i, j -
                // i) is the payload. For "h.p.s", that is "p".
                if (dotCount == 1)
                {
                    string seg = input.Substring(i, j - i);
                    try
                    {
                        byte[] data = JwtBase64UrlDecode(seg);
                        playload = Encoding.UTF8.GetString(data, 0, data.Length);
                    }
                    catch
                    {
                    }
                    // Any decode failure leaves the result as "".
                    break;
                }

                dotCount++;
                j++;
                i = j;
            }

            return playload;
        }

        /// <summary>
        /// Signs the UTF-8 bytes of playload with SHA-256 through the certificate's handle and
        /// returns the signature in base64url form.
        /// </summary>
        public static string SignRs256(Certificate certificate, string playload)
        {
            CNGSign sign = new CNGSign(certificate.Handle);
            sign.HashAlgorithmType = HashAlgorithmType.SHA256;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(playload);
            sign.Update(data, 0, data.Length);
            // The base64 text from SignHash becomes base64url: padding is dropped, '+' becomes
            // '-', and '/' becomes '_'.
            string signature = sign.SignHash().TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The signer is freed only after the signature string has been taken from it.
            sign.Free();
            return signature;
        }

        /// <summary>
        /// Uses DkimSigner.SignSha256 with the given key text over the UTF-8 bytes, then applies
        /// the same base64url conversion.
        /// </summary>
        public static string SignRs256WithPrivateKey(string rsaPrivateKey, string playload)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(playload);
            return DkimSigner.SignSha256(rsaPrivateKey, data, 0, data.Length).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static long GetEpochUnixSeconds(DateTime date)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The date is converted to UTC first, so local DateTime.Now values measure from the
            // true epoch.
            TimeSpan t = date.ToUniversalTime() - epoch;
            // The cast truncates the fraction, so 1970-01-01T00:01:30.9Z gives 90.
            return (long)t.TotalSeconds;
        }

        /// <summary>
        /// Builds a signed JWT client assertion for the Microsoft identity platform token endpoint
        /// of the given tenant, using the certificate both for the thumbprint and for signing.
        /// </summary>
        public static string CreateAzureClientAssertion(X509Certificate2 certificate2, string clientId, string tenant)
        {
            // The assertion expires ten minutes from now; nbf and iat are both taken from separate
            // reads of the current time.
            DateTime dtExp10M = DateTime.Now.AddMinutes(10);
            long exp = GetEpochUnixSeconds(dtExp10M);
            string aud = @"https://login.microsoftonline.com/" + tenant + @"/oauth2/v2.0/token";
            string iss = clientId;
            string sub = clientId;
            long nbf = GetEpochUnixSeconds(DateTime.Now);
            string jti = Guid.NewGuid().ToString();
            long iat = GetEpochUnixSeconds(DateTime.Now);
            var sha = System.Security.Cryptography.SHA256.Create();
            // The x5t#S256 header value is the base64url SHA-256 hash of the certificate's raw
            // encoded bytes.
            var thumbprint = Convert.ToBase64String(sha.ComputeHash(certificate2.GetRawCertData())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            string header = @"{""alg"":""RS256"",""typ"":""JWT"",""x5t#S256"":""" + thumbprint + @"""}";

            string payload = string.Format(@"{{""aud"":""{0}"",""exp"":{1},""iss"":""{2}"",""jti"":""{3}"",""nbf"":{4},""sub"":""{5}"",""iat"":{6}}}", aud, exp, iss, jti, nbf, sub, iat);

            string headerBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(header)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string payloadBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The signing input is the two base64url parts joined by '.', which is exactly the
            // text RSA_Sign hashes.
            string jwt = headerBase64 + @"." + payloadBase64;
            
            string signature = RSA_Sign(certificate2, jwt);
            // The signature is appended as the third part, giving the compact form
            // header.payload.signature.
            return jwt + @"." + signature;
        }

        /// <summary>
        /// Works the same way as SignRs256, but takes an X509Certificate2; its handle is passed to
        /// CNGSign.
        /// </summary>
        private static string RSA_Sign(X509Certificate2 certificate, string base64)
        {
            CNGSign sign = new CNGSign(certificate.Handle);
            sign.HashAlgorithmType = HashAlgorithmType.SHA256;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(base64);
            sign.Update(data, 0, data.Length);
            string signature = sign.SignHash().TrimEnd('=').Replace('+', '-').Replace('/', '_');
            sign.Free();
            return signature;
        }

        /// <summary>
        /// Builds the same claims as the certificate overload, but signs with private key text
        /// through SignRs256WithPrivateKey.
        /// </summary>
        public static string CreateAzureClientAssertion(string rsaPrivateKey, string base64Sha256Thumbprint, string clientId, string tenant)
        {
            DateTime dtExp10M = DateTime.Now.AddMinutes(10);
            long exp = GetEpochUnixSeconds(dtExp10M);
            string aud = @"https://login.microsoftonline.com/" + tenant + @"/oauth2/v2.0/token";
            string iss = clientId;
            string sub = clientId;
            long nbf = GetEpochUnixSeconds(DateTime.Now);
            string jti = Guid.NewGuid().ToString();
            long iat = GetEpochUnixSeconds(DateTime.Now);
            // The caller's thumbprint is placed into the header verbatim, whereas the certificate
            // overload computes it itself.
            string thumbprint = base64Sha256Thumbprint;
            string header = @"{""alg"":""RS256"",""typ"":""JWT"",""x5t#S256"":""" + thumbprint + @"""}";
            string payload = string.Format(@"{{""aud"":""{0}"",""exp"":{1},""iss"":""{2}"",""jti"":""{3}"",""nbf"":{4},""sub"":""{5}"",""iat"":{6}}}", aud, exp, iss, jti, nbf, sub, iat);
            string headerBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(header)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string payloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string jwt = headerBase64 + @"." + payloadBase64;
            string signature = SignRs256WithPrivateKey(rsaPrivateKey, jwt);
            return jwt + @"." + signature;
        }

        public static byte[] JwtBase64UrlDecode(string input)
        {
            string s = input;
            // The base64url alphabet is mapped back to standard base64 before the padding is
            // restored.
            s = s.Replace('-', '+').Replace('_', '/');
            // A base64 length is a multiple of four, so the remainder tells how much padding to
            // add. For example, "YWI" (remainder 3) becomes "YWI=", which decodes to "ab".
            switch (s.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    s += "==";
                    break;
                case 3:
                    s += "=";
                    break;
                // A remainder of 1 can never come from base64 encoding, so such input is rejected.
                default:
                    throw new Exception("invalid input");
            }

            return Convert.FromBase64String(s);
        }

        public static string Base64UrlEncode(byte[] input)
        {
            // Produces unpadded base64url with no line breaks, the same form the assertion
            // builders write by hand.
            return Convert.ToBase64String(input, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // Returns an empty string if the key wasn't found.
        private static string GetJsonItem(string s, string key, ref bool bFind)
        {
            int itemStart = 0;
            int pos = 0;
            char cActChar;
            string sRestText = "";
            bFind = false;

            // Trims the text, then removes at most one enclosing '{' and '}' pair, so only the
            // top-level members of the object are scanned.
            s = s.Trim(MailConnection.keyspace_array);
            if (s.Length == 0)
            {
                return "";
            }
            if (s[0] == '{')
            {
                s = s.Substring(1);
            }
            if (s.Length == 0)
            {
                return "";
            }
            if (s[s.Length - 1] == '}')
            {
                s = s.Substring(0, s.Length - 1);
            }

            // Members are split at top-level commas. Strings, objects and arrays are skipped
            // whole, so a key inside a nested value never matches at this level.
            char[] startChars = {'{', '[', '"', ',' };
            while ((pos = s.IndexOfAny(startChars, pos)) != -1)
            {
                cActChar = s[pos];
                pos++;

                // Ignore strings
                if (cActChar == '"')
                {
                    pos = IndexOfStringEnd(ref s,pos);
                    if (pos == -1)
                        break;
                }
                else if (cActChar == '{')
                {
                    // Ignore embedded objects
                    if ((pos = IndexOfGroupEnd(ref s, '{', '}', pos)) == -1)
                        break;
                }
                else if (cActChar == '[')
                {
                    // Ignore embedded arrays
                    if ((pos = IndexOfGroupEnd(ref s, '[', ']', pos)) == -1)
                        break;

                }
                else
                {
                    string item = s.Substring(itemStart, pos - itemStart);
                    item = item.Trim(MailConnection.keyspace_array);
                    if (item.Length > 0)
                    {
                        // remove ending ','
                        if (item[item.Length - 1] == ',')
                        {
                            item = item.Substring(0, item.Length - 1);
                        }
                        string sKey = "";
                        string sValue = "";
                        // The member is split at its first colon outside quotes. The first member
                        // whose key matches, ignoring case, wins, so any later duplicates are
                        // never reached.
                        if (GetKeyValue(item, ref sKey, ref sValue))
                        {
                            // ignore the case
                            if (string.Compare(sKey, key, true) == 0)
                            {
                                bFind = true;
                                return sValue;
                            }

                        }
                    }
                    itemStart = pos;
                }
            }

            // The final member has no comma after it, so it is tested here in the same way.
            sRestText = s.Substring(itemStart);
            sRestText = sRestText.Trim(MailConnection.keyspace_array);
            if (sRestText.Length > 0)
            {
                // remove ending ','
                if (sRestText[sRestText.Length - 1] == ',')
                {
                    sRestText = sRestText.Substring(0, sRestText.Length - 1);
                }

                string sKey = "";
                string sValue = "";
                if (GetKeyValue(sRestText, ref sKey, ref sValue))
                {
                    // ignore the case
                    if (string.Compare(sKey, key, true) == 0)
                    {
                        bFind = true;
                        return sValue;
                    }
                }
            }
            return "";

        }

        /// <summary>
        /// Gets the index just after the 'endChar' that closes the group, starting after its 'beginChar'.
        /// Returns -1 if the group is not closed.
        /// </summary>
        private static int IndexOfGroupEnd(ref string s, char beginChar, char endChar,
                                    int beginIndex)
        {
            // Only this group's own bracket pair and quotes are tracked, so the other bracket kind
            // inside the group is treated as plain text.
            char[] tempCharArray = new char[] { beginChar, endChar, '"' };

            int endPos = beginIndex;
            while ((endPos = s.IndexOfAny(tempCharArray, endPos)) != -1)
            {
                char cTemp = s[endPos];
                endPos++;

                if (cTemp == endChar)
                {
                    return endPos;
                }

                // skip strings and inner groups
                if (cTemp == '"')
                {
                    endPos = IndexOfStringEnd(ref s, endPos);
                }
                else
                {
                    // A nested opening bracket recurses, so inner closers do not end the outer
                    // group. For "[1,[2],3]x" starting after index 0, the inner call returns 6,
                    // and the outer ']' gives 9, the index of 'x'.
                    endPos = IndexOfGroupEnd(ref s, beginChar, endChar, endPos);
                }

                // If a nested group or string is left unclosed, the whole group counts as
                // unclosed.
                if (endPos == -1)
                    break;
            }

            return -1;
        }

        /// <summary>
        /// beginQuot is the index just after the opening quote. The result is the index just after
        /// the closing quote.
        /// </summary>
        private static int IndexOfStringEnd(
                            ref string s,
                            int beginQuot)
        {
            int endQuot = beginQuot;
            char[] quotChars = new char[] { '"', '\\' };

            while ((endQuot = s.IndexOfAny(quotChars, endQuot)) != -1)
            {
                char c = s[endQuot];
                endQuot++;
                if (c == '"')
                    return endQuot;

                // skip escaped quot or backslash
                if (endQuot < s.Length && (s[endQuot] == '"' || s[endQuot] == '\\'))
                    endQuot++;
            }
            // Reaching this line means IndexOfAny found no closing quote, so endQuot is -1 and the
            // string counts as unclosed.
            return endQuot;
        }

        // Return false in case of error.
        private static bool GetKeyValue(string s, ref string sKey, ref string sValue)
        {

            if (s.Length == 0)
                return false;

            int pos = 0;
            char[] keyEndChars = new char[] { '"', ':' };

            // The loop looks for the first colon that lies outside quoted text, so a key
            // containing ':' inside quotes is not split.
            while ((pos = s.IndexOfAny(keyEndChars, pos)) != -1)
            {
                // skip quoted text
                if (s[pos] == '"')
                {
                    pos++;
                    if ((pos = IndexOfStringEnd(ref s, pos)) == -1)
                        return false;
                    continue;
                }

                // The key is everything before that colon, trimmed. The value is everything after
                // it and is left untrimmed here; GetJsonValue trims it later.
                sKey = s.Substring(0, pos);

                sValue = s.Substring(pos + 1);

                sKey = sKey.Trim(MailConnection.eq_array);

                return true;
            }

            // A member with no colon, or with an unclosed quote, gives false, and GetJsonItem then
            // skips it.
            return false;
        }
    }
}
