using System;
using System.Text;
using System.Collections.Generic;

namespace EASendMail {
    /// <summary>
    /// A byte string which provides a rich set of methods for locating and retrieving sub-strings
    /// </summary>
    internal sealed class ByteString {
        /// <summary>
        /// Mode values for TrimWhiteSpace and TrimBytes; TrimLeft skips the end scan, TrimRight
        /// skips the start scan, and any other value runs both.
        /// </summary>
        private const int TrimLeft = 0;
        private const int TrimRight = 1;
        private const int TrimBoth = 2;
        /// <summary>
        /// Never null: every constructor and Release leave at least a zero-length array here, so
        /// Length and the indexer need no null check.
        /// </summary>
        byte[] buffer = new byte[0];
        /// <summary>
        /// Creates an empty ByteString.
        /// </summary>
        public ByteString ( ) {
        }
        /// <summary>
        /// Creates a ByteString from a string by converting the string into bytes using Encoding
        /// </summary>
        /// <param name="s">string to convert to bytes</param>
        /// <param name="enc">specific encoding to use when converting to bytes</param>
        public ByteString ( string s, Encoding enc ) : this ( s == null ? new byte[] { } : enc.GetBytes ( s ) ) {
        }
        /// <summary>
        /// Creates a ByteString from a byte array
        /// </summary>
        /// <param name="b">byte array to wrap</param>
        public ByteString ( byte[] b ) {
            if ( b == null || b.Length == 0 ) {
                buffer = new byte[0];
            }
            else {
                // The caller's array is wrapped, not copied, so Replace, the indexer setter and
                // later writes to the array are seen on both sides.
                buffer = b;
            }
        }
        /// <summary>
        /// Creates a ByteString from a part of a byte array
        /// </summary>
        /// <param name="b">byte array</param>
        /// <param name="offset">begin location of byte string</param>
        /// <param name="length">length of byte string</param>
        public ByteString ( byte[] b, int offset, int length ) {
            // Only a zero length gives an empty string; other offset or length values are passed
            // straight to Buffer.BlockCopy, which throws if they fall outside b.
            if ( b == null || length == 0 ) {
                buffer = new byte[0];
            }
            else {
                // This constructor always copies, so Substring results never share storage with
                // their source.
                buffer = new byte[length];
                Buffer.BlockCopy ( b, offset, buffer, 0, length );
            }
        }
        /// <summary>
        /// Releases the underlying buffer.
        /// </summary>
        public void Release ( ) {
            // Drops the reference rather than clearing it, so a caller still holding the old array
            // from GetBuffer or Bytes keeps its contents.
            buffer = new byte[0];
        }
        /// <summary>
        /// replaces all occurances of oldbyte with newbyte
        /// </summary>
        /// <param name="oldByte">byte which will be replaced</param>
        /// <param name="newByte">byte which will replace oldbyte</param>
        public ByteString Replace ( byte oldByte, byte newByte ) {
            // Changes this instance in place and returns it for chaining; a caller that passed its
            // own array to the wrapping constructor sees the change too.
            for ( int i = 0; i < buffer.Length; i++ ) {
                if ( buffer[i] == oldByte ) {
                    buffer[i] = newByte;
                }
            }
            return this;
        }
        /// <summary>
        /// Splits the byte string by the separator byte and returns an array of byte strings
        /// </summary>
        public ByteString[] Split ( byte separator, bool removeEmpty ) {
            return SplitInternal ( new byte[] { separator }, removeEmpty );
        }
        /// <summary>
        /// Splits the byte string by the separator bytes and returns an array of byte strings
        /// </summary>
        public ByteString[] Split ( byte[] separators, bool removeEmpty ) {
            return SplitInternal ( separators, removeEmpty );
        }
        /// <summary>
        /// Splits the byte string by the separator byte and returns an array of byte strings
        /// escapeBegin = 34 and escapeEnd = 34 ( " )
        /// </summary>
        public ByteString[] SplitQuoted ( byte separator, bool removeEmpty ) {
            return SplitQuotedInternal ( new byte[] { separator }, 34, 34, removeEmpty );
        }
        /// <summary>
        /// Splits the byte string by the separator bytes and returns an array of byte strings
        /// escapeBegin = 34 and escapeEnd = 34 ( " )
        /// </summary>
        public ByteString[] SplitQuoted ( byte[] separators, bool removeEmpty ) {
            return SplitQuotedInternal ( separators, 34, 34, removeEmpty );
        }
        /// <summary>
        /// Check whether one of the items in a byte[] array is byte
        /// </summary>
        /// <param name="array">byte[] which contains a list of bytes to be searched</param>
        /// <param name="b">search byte</param>
        /// <returns>return true if byte is in byte[] array</returns>
        private static bool Contains ( byte[] array, byte b ) {
            for ( int i = 0; i < array.Length; i++ ) {
                if ( array[i] == b ) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Splits a ByteString by a separator into multiple ByteString instances
        /// </summary>
        /// <param name="separators">separator</param>
        /// <param name="removeEmpty">blank parts are dropped</param>
        private ByteString[] SplitInternal ( byte[] separators, bool removeEmpty ) {
            // i marks the start of the current part and j is already one past the byte just read,
            // so a separator at j - 1 gives a part of length j - i - 1.
            int i = 0, j = 0;
            List<ByteString> list = new List<ByteString> ( );
            while ( j < Length ) {
                byte c = this[j];
                j++;
                if ( Contains ( separators, c ) ) {
                    // Two separators in a row yield an empty part here, kept unless removeEmpty is
                    // set; with removeEmpty, parts of only white space are dropped as well, not
                    // just empty ones.
                    ByteString b = Substring ( i, j - i - 1 );
                    if ( !IsBlank ( b ) || !removeEmpty ) {
                        list.Add ( b );
                    }
                    i = j;
                }
            }
            // A trailing separator leaves i equal to Length, so no empty last part is added even
            // when removeEmpty is false. For "a,b," split on ',' the result is "a" and "b"; for
            // "a,,b" it is "a", "", "b".
            if ( i < Length ) {
                ByteString last = Substring ( i );
                if ( !IsBlank ( last ) || !removeEmpty ) {
                    list.Add ( last );
                }
            }
            return list.ToArray ( );
        }
        /// <summary>
        /// Splits the byte string by the separator bytes and returns an array of byte strings;
        /// separators between escapeBegin and escapeEnd are ignored
        /// </summary>
        /// <param name="escapeBegin">byte which begins an escaped part</param>
        /// <param name="escapeEnd">byte which ends an escaped part</param>
        /// <param name="removeEmpty">blank parts are dropped</param>
        private ByteString[] SplitQuotedInternal ( byte[] separators, byte escapeBegin, byte escapeEnd, bool removeEmpty ) {
            // Same scan as SplitInternal, but quote suppresses separator handling until escapeEnd
            // is met; the quote bytes stay in the returned parts.
            int i = 0, j = 0;
            bool quote = false;
            List<ByteString> list = new List<ByteString> ( );
            while ( j < Length ) {
                byte c = this[j];
                j++;
                // The separator test comes first, so when a separator byte equals escapeBegin it
                // still splits and never opens a quote.
                if ( !quote && Contains ( separators, c ) ) {
                    ByteString b = Substring ( i, j - i - 1 );
                    if ( !IsBlank ( b ) || !removeEmpty ) {
                        list.Add ( b );
                    }
                    i = j;
                    // After a separator or an opening quote the rest of the loop is skipped, so
                    // with escapeBegin equal to escapeEnd the opening byte is not taken as the
                    // closing one.
                    continue;
                }
                if ( !quote && c == escapeBegin ) {
                    quote = true;
                    continue;
                }
                if ( quote && c == escapeEnd ) {
                    quote = false;
                }
            }
            // An unclosed quote runs to the end, and everything from the last separator onward
            // becomes one final part. For a,"b,c",d on ',' the parts are a, "b,c" and d.
            if ( i < Length ) {
                ByteString last = Substring ( i );
                if ( !IsBlank ( last ) || !removeEmpty ) {
                    list.Add ( last );
                }
            }
            return list.ToArray ( );
        }
        /// <summary>
        /// Removes white space from the start, the end or both ends
        /// </summary>
        private ByteString TrimWhiteSpace ( int mode ) {
            int i = 0;
            // j starts at the last index so that a left-only trim keeps everything up to the end.
            int j = Length - 1;
            if ( mode != TrimRight ) {
                while ( i < Length && IsWhiteSpace ( this[i] ) ) {
                    i++;
                }
            }
            if ( mode != TrimLeft ) {
                j = Length - 1;
                // Stopping at i keeps the two scans from crossing: an all-white-space string gives
                // j = i - 1, which Range turns into an empty result.
                while ( j >= i && IsWhiteSpace ( this[j] ) ) {
                    j--;
                }
            }
            // May return this same instance when nothing was removed, so callers must not assume a
            // new object.
            return Range ( i, j );
        }
        /// <summary>
        /// Removes the given bytes from the start, the end or both ends
        /// </summary>
        private ByteString TrimBytes ( byte[] trimBytes, int mode ) {
            int i = 0;
            int j = Length - 1;
            if ( mode != TrimRight ) {
                while ( i < Length && Contains ( trimBytes, this[i] ) ) {
                    i++;
                }
            }
            if ( mode != TrimLeft ) {
                j = Length - 1;
                while ( j >= i && Contains ( trimBytes, this[j] ) ) {
                    j--;
                }
            }
            return Range ( i, j );
        }
        /// <summary>
        /// begin and end are both inclusive. With end = begin - 1 the length is 0 and a fresh empty
        /// instance is returned; with the full length, this is returned unchanged.
        /// </summary>
        private ByteString Range ( int begin, int end ) {
            int j = end - begin + 1;
            if ( j == Length ) {
                return this;
            }
            else if ( j == 0 ) {
                return new ByteString ( );
            }
            return Substring ( begin, j );
        }
        /// <summary>
        /// Removes white space from the start
        /// </summary>
        public ByteString TrimStart ( ) {
            return TrimWhiteSpace ( TrimLeft );
        }
        /// <summary>
        /// Removes the given bytes from the start; white space if none are given
        /// </summary>
        public ByteString TrimStart ( ByteString trimBytes ) {
            // A null or empty set means white space, not no trimming at all.
            if ( trimBytes == null || trimBytes.Length == 0 ) {
                return TrimWhiteSpace ( TrimLeft );
            }
            return TrimBytes ( trimBytes.GetBuffer ( ), TrimLeft );
        }
        /// <summary>
        /// Removes the given bytes from the start; white space if none are given
        /// </summary>
        public ByteString TrimStart ( byte[] trimBytes ) {
            if ( trimBytes == null || trimBytes.Length == 0 ) {
                return TrimWhiteSpace ( TrimLeft );
            }
            return TrimBytes ( trimBytes, TrimLeft );
        }
        /// <summary>
        /// Removes white space from the end
        /// </summary>
        public ByteString TrimEnd ( ) {
            return TrimWhiteSpace ( TrimRight );
        }
        /// <summary>
        /// Removes the given bytes from the end; white space if none are given
        /// </summary>
        public ByteString TrimEnd ( ByteString trimBytes ) {
            if ( trimBytes == null || trimBytes.Length == 0 ) {
                return TrimWhiteSpace ( TrimRight );
            }
            return TrimBytes ( trimBytes.GetBuffer ( ), TrimRight );
        }
        /// <summary>
        /// Removes the given bytes from the end; white space if none are given
        /// </summary>
        public ByteString TrimEnd ( byte[] trimBytes ) {
            if ( trimBytes == null || trimBytes.Length == 0 ) {
                return TrimWhiteSpace ( TrimRight );
            }
            return TrimBytes ( trimBytes, TrimRight );
        }
        /// <summary>
        /// If a ByteString has begin and end quotes (")
        /// then this method removes the quotes
        /// </summary>
        public ByteString Unquote ( ) {
            // Length must be at least 2 so a lone '"' is not taken as both quotes; "\"\"" gives
            // Range(1, 0), which is empty. Only one pair is removed and inner quotes are kept.
            if ( Length > 1 && this[0] == 34 && this[Length - 1] == 34 ) {
                return Range ( 1, Length - 2 );
            }
            return this;
        }
        /// <summary>
        /// Removes white space from both ends
        /// </summary>
        public ByteString Trim ( ) {
            return TrimWhiteSpace ( TrimBoth );
        }
        /// <summary>
        /// Removes the given bytes from both ends; white space if none are given
        /// </summary>
        public ByteString Trim ( ByteString trimBytes ) {
            if ( trimBytes == null || trimBytes.Length == 0 ) {
                return TrimWhiteSpace ( TrimBoth );
            }
            return TrimBytes ( trimBytes.GetBuffer ( ), TrimBoth );
        }
        /// <summary>
        /// Removes the given bytes from both ends; white space if none are given
        /// </summary>
        public ByteString Trim ( byte[] trimBytes ) {
            if ( trimBytes == null || trimBytes.Length == 0 ) {
                return TrimWhiteSpace ( TrimBoth );
            }
            return TrimBytes ( trimBytes, TrimBoth );
        }
        /// <summary>
        /// Returns true if the string is null or 0 length
        /// </summary>
        public static bool IsNullOrEmpty ( ByteString value ) {
            // A string of only white space is not empty here; IsBlank treats it as blank.
            if ( value == null || value.Length == 0 ) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// This method tests whether the ByteString is exactly "\n" or "\r\n"
        /// </summary>
        public static bool IsNewLine ( ByteString value ) {
            if ( value == null ) {
                return false;
            }
            // A lone "\r" does not count as a new line.
            if ( value.Length == 1 && value[0] == 10 ) {
                return true;
            }
            if ( value.Length == 2 && value[0] == 13 && value[1] == 10 ) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// This method tests for blank ByteString or null
        /// </summary>
        public static bool IsBlank ( ByteString value ) {
            // null, the empty string and any run of IsWhiteSpace bytes all count as blank.
            if ( value == null ) {
                return true;
            }
            for ( int i = 0; i < value.Length; i++ ) {
                if ( !IsWhiteSpace ( value[i] ) ) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// This method tests for space " ", tab "\x09", newline "\x0A", vertical tab "\x0B",
        /// formfeed "\x0C" or carriage return "\x0D"
        /// </summary>
        private static bool IsWhiteSpace ( byte b ) {
            // This covers bytes 9 to 13 and space, so a multi-byte UTF-8 sequence is never seen as
            // white space.
            switch ( b ) {
                case 32:
                    return true;
                default:
                    if ( b >= 9 && b <= 13 ) {
                        return true;
                    }
                    return false;
            }
        }
        /// <summary>
        /// Adds two ByteStrings and returns a combined string.
        /// </summary>
        public static ByteString Concat ( ByteString a, ByteString b ) {
            return a + b;
        }
        /// <summary>
        /// Adds a ByteString with a byte[] array and returns a combined string.
        /// </summary>
        public static ByteString Concat ( ByteString a, byte[] b ) {
            // b must not be null, since b.Length is read before any check.
            return a + new ByteString ( b, 0, b.Length );
        }
        /// <summary>
        /// Adds a ByteString with a 'length' sized byte[] array and returns a combined ByteString
        /// </summary>
        public static ByteString Concat ( ByteString a, byte[] b, int offset, int length ) {
            return a + new ByteString ( b, offset, length );
        }
        /// <summary>
        /// Converts a string into a ByteString using UTF8 encoding.
        /// </summary>
        public static implicit operator ByteString ( string value ) {
            // A null string gives an empty ByteString, not null.
            return new ByteString ( value, Encoding.UTF8 );
        }
        /// <summary>
        /// Wraps a byte array into a ByteString.
        /// </summary>
        public static implicit operator ByteString ( byte[] value ) {
            return new ByteString ( value );
        }
        /// <summary>
        /// Adds two ByteStrings and returns a combined ByteString
        /// </summary>
        public static ByteString operator  + ( ByteString a, ByteString b ) {
            // A null side counts as empty; if both sides are null the result is empty.
            if ( a == null && b == null ) {
                return new ByteString ( );
            }
            byte[] c = new byte[( a == null ? 0 : a.Length ) + ( b == null ? 0 : b.Length )];
            int offset = 0;
            if ( a != null ) {
                if ( a.Length > 0 ) {
                    Buffer.BlockCopy ( a.buffer, 0, c, offset, a.Length );
                }
                offset += a.Length;
            }
            if ( b != null&& b.Length > 0 ) {
                Buffer.BlockCopy ( b.buffer, 0, c, offset, b.Length );
            }
            // The result owns the new array c, so it shares storage with neither operand.
            return new ByteString ( ) {
                buffer = c
            };
        }
        /// <summary>
        /// Gets a byte from a ByteString
        /// </summary>
        public byte this[int index] {
            get {
                return buffer[index];
            }
            set {
                buffer[index] = value;
            }
        }
        /// <summary>
        /// Length of byte string
        /// </summary>
        public int Length {
            get {
                return buffer.Length;
            }
        }
        /// <summary>
        /// Begin search from left, and returns the location of the first byte found in 'bytes'
        /// </summary>
        public int IndexOfAny ( byte[] bytes ) {
            return IndexOfAny ( bytes, 0, Length );
        }
        /// <summary>
        /// Begin search from location 'begin', and returns the location of the first byte found in 'bytes'
        /// </summary>
        public int IndexOfAny ( byte[] bytes, int begin ) {
            // begin must be in 0..Length; begin == Length searches an empty range and returns -1.
            return IndexOfAny ( bytes, begin, Length - begin );
        }
        /// <summary>
        /// Searches location begin for length within ByteString
        /// </summary>
        public int IndexOfAny ( byte[] bytes, int begin, int length ) {
            if ( bytes == null ) {
                throw new System.ArgumentNullException ( );
            }
            // An empty set matches nothing and returns -1 before begin and length are checked.
            if ( bytes.Length == 0 ) {
                return -1;
            }
            if ( begin > Length ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            if ( begin < 0 ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            // Written as begin > Length - length so that begin + length cannot overflow int.
            if ( length < 0 || begin > Length - length ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            for ( int k = begin + length, j = begin; j < k; j++ ) {
                if ( Contains ( bytes, this[j] ) ) {
                    return j;
                }
            }
            return -1;
        }
        /// <summary>
        /// Begin search from left, and returns start location of a substring
        /// </summary>
        public int IndexOf ( ByteString value ) {
            return IndexOf ( value, 0, Length, false );
        }
        /// <summary>
        /// Begin search from left, and returns start location of a substring and 'ignoreCase' boolean
        /// for better flexibility to apply case sensitive or insensitive search
        /// </summary>
        public int IndexOf ( ByteString value, bool ignoreCase ) {
            return IndexOf ( value, 0, Length, ignoreCase );
        }
        /// <summary>
        /// Begin search from location 'begin', and returns start location of a substring
        /// </summary>
        public int IndexOf ( ByteString value, int begin ) {
            return IndexOf ( value, begin, Length - begin, false );
        }
        /// <summary>
        /// Begin search from location 'begin', and returns start location of a substring and 'ignoreCase'
        /// for better flexibility to apply case sensitive or insensitive search
        /// </summary>
        public int IndexOf ( ByteString value, int begin, bool ignoreCase ) {
            return IndexOf ( value, begin, Length - begin, ignoreCase );
        }
        /// <summary>
        /// Searches location begin for length within ByteString
        /// </summary>
        public int IndexOf ( ByteString value, int begin, int length ) {
            return IndexOf ( value, begin, length, false );
        }
        /// <summary>
        /// Searches location begin for length within ByteString and 'ignoreCase'
        /// for better flexibility to apply case sensitive or insensitive search
        /// </summary>
        public int IndexOf ( ByteString value, int begin, int length, bool ignoreCase ) {
            if ( value == null ) {
                throw new System.ArgumentNullException ( );
            }
            if ( begin > Length ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            // On an empty instance this returns before the begin < 0 check, so a negative begin
            // gives 0 or -1 here instead of throwing.
            if ( Length == 0 ) {
                if ( value.Length == 0 ) {
                    return 0;
                }
                return -1;
            }
            if ( begin < 0 ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            if ( length < 0 || begin > Length - length ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            int k = begin + length;
            // An empty value matches at begin, but only when the range ends before Length. When it
            // reaches the end, the loop below returns begin if length > 0, or -1 if length is 0.
            if ( value.Length == 0 && k < Length ) {
                return begin;
            }
            // Each match may run past k. Compare clips it at Length, and a shorter tail counts as
            // a mismatch, so a value that only partly fits is never reported.
            for ( int j = begin; j < k; j++ ) {
                if ( Compare ( this, j, value, 0, value.Length, ignoreCase ) == 0 ) {
                    return j;
                }
            }
            return -1;
        }
        /// <summary>
        /// Begin search from left, and returns location of a byte
        /// </summary>
        public int IndexOf ( byte value ) {
            return IndexOf ( value, 0, Length, false );
        }
        /// <summary>
        /// Begin search from left, and returns location of a byte and 'ignoreCase' boolean
        /// for better flexibility to apply case sensitive or insensitive search
        /// </summary>
        public int IndexOf ( byte value, bool ignoreCase ) {
            return IndexOf ( value, 0, Length, ignoreCase );
        }
        /// <summary>
        /// Begin search from location 'begin', and returns location of a byte
        /// </summary>
        public int IndexOf ( byte value, int begin ) {
            return IndexOf ( value, begin, Length - begin, false );
        }
        /// <summary>
        /// Begin search from location 'begin', and returns location of a byte and 'ignoreCase'
        /// for better flexibility to apply case sensitive or insensitive search
        /// </summary>
        public int IndexOf ( byte value, int begin, bool ignoreCase ) {
            return IndexOf ( value, begin, Length - begin, ignoreCase );
        }
        /// <summary>
        /// Searches location begin for length within ByteString
        /// </summary>
        public int IndexOf ( byte value, int begin, int length ) {
            return IndexOf ( value, begin, length, false );
        }
        /// <summary>
        /// Searches location begin for length within ByteString and 'ignoreCase'
        /// for better flexibility to apply case sensitive or insensitive search
        /// </summary>
        public int IndexOf ( byte value, int begin, int length, bool ignoreCase ) {
            // The range rules are the same as in IndexOfAny, but an empty ByteString with begin 0
            // and length 0 returns -1 without error.
            if ( begin > Length ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            if ( begin < 0 ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            if ( length < 0 || begin > Length - length ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            for ( int k = begin + length, j = begin; j < k; j++ ) {
                if ( CompareByte ( this[j], value, ignoreCase ) == 0 ) {
                    return j;
                }
            }
            return -1;
        }
        /// <summary>
        /// Peforms a comparison between two ByteStrings
        /// </summary>
        public static int Compare ( ByteString a, ByteString b ) {
            return Compare ( a, b, false );
        }
        /// <summary>
        /// 'ignoreCase' is used to apply case sensitive or insensitive comparison
        /// </summary>
        public static int Compare ( ByteString a, ByteString b, bool ignoreCase ) {
            // This reference test also returns 0 when both sides are null.
            if ( (object)a == (object)b ) {
                return 0;
            }
            if ( a == null ) {
                if ( b == null ) {
                    return 0;
                }
                return -1;
            }
            if ( b == null ) {
                return 1;
            }
            int aLength = a.Length;
            int bLength = b.Length;
            int max = aLength > bLength ? aLength : bLength;
            // Compares byte by byte up to the shorter length; if one is a prefix of the other, the
            // shorter sorts first. For "ab" against "abc" the result is -1.
            for ( int i = 0; i < max && aLength > 0 && bLength > 0; i++ ) {
                int ret = CompareByte ( a[i], b[i], ignoreCase );
                if ( ret != 0 ) {
                    return ret;
                }
                aLength--;
                bLength--;
            }
            if ( aLength == bLength ) {
                return 0;
            }
            else if ( aLength < bLength ) {
                return -1;
            }
            return 1;
        }
        /// <summary>
        /// Peforms a comparison between two ByteStrings
        /// </summary>
        /// <param name="aStartIndex">start index of comparing a string</param>
        /// <param name="bStartIndex">start index of comparing b string</param>
        /// <param name="length">maximum comparison length</param>
        public static int Compare ( ByteString a, int aStartIndex, ByteString b, int bStartIndex, int length ) {
            return Compare ( a, aStartIndex, b, bStartIndex, length, false );
        }
        /// <summary>
        /// 'ignoreCase' is used to apply case sensitive or insensitive comparison
        /// </summary>
        public static int Compare ( ByteString a, int aStartIndex, ByteString b, int bStartIndex, int length, bool ignoreCase ) {
            // The same instance at the same start is equal for any length, with no range check.
            if ( (object)a == (object)b && aStartIndex == bStartIndex ) {
                return 0;
            }
            // null is accepted only with length 0 or less; any positive length throws.
            if ( a == null || b == null ) {
                if ( length > 0 ) {
                    throw new System.ArgumentOutOfRangeException ( );
                }
            }
            if ( a == null ) {
                if ( b == null ) {
                    return 0;
                }
                return -1;
            }
            if ( b == null ) {
                return 1;
            }
            // A start index equal to Length is allowed and gives an empty window.
            if ( aStartIndex > a.Length || bStartIndex > b.Length || aStartIndex < 0 || bStartIndex < 0 || length < 0 ) {
                throw new System.ArgumentOutOfRangeException ( );
            }
            // Each window is clipped to the bytes left after its start. Windows of unequal clipped
            // length compare unequal even when the overlap matches, which is how IndexOf rejects a
            // match running off the end.
            int aLength = length;
            int bLength = length;
            if ( a.Length - aStartIndex < aLength ) {
                aLength = a.Length - aStartIndex;
            }
            if ( b.Length - bStartIndex < bLength ) {
                bLength = b.Length - bStartIndex;
            }
            for ( int i = 0; i < length && aLength > 0 && bLength > 0; i++ ) {
                int ret = CompareByte ( a[i + aStartIndex], b[i + bStartIndex], ignoreCase );
                if ( ret != 0 ) {
                    return ret;
                }
                aLength--;
                bLength--;
            }
            if ( aLength == bLength ) {
                return 0;
            }
            else if ( aLength < bLength ) {
                return -1;
            }
            return 1;
        }
        /// <summary>
        /// Compare two bytes
        /// </summary>
        private static int CompareByte ( byte a, byte b, bool ignoreCase ) {
            // Only ASCII 'A' to 'Z' are folded to lower case; other bytes, including those above
            // 127, compare by raw value.
            if ( ignoreCase ) {
                if ( a >= 65 && a <= 90 ) {
                    a = ( byte )( a + 32 );
                }
                if ( b >= 65 && b <= 90 ) {
                    b = ( byte )( b + 32 );
                }
            }
            if ( a == b ) {
                return 0;
            }
            else if ( a < b ) {
                return -1;
            }
            else {
                return 1;
            }
        }
        /// <summary>
        /// Returns a sub-string from location 'begin'
        /// </summary>
        public ByteString Substring ( int begin ) {
            return Substring ( begin, Length - begin );
        }
        /// <summary>
        /// Returns a sub-string from location 'begin' and length 'length'
        /// </summary>
        public ByteString Substring ( int begin, int length ) {
            if ( begin < 0 ) {
                // begin == Length is allowed and, with length 0, gives an empty result.
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23198 ) );
            }
            if ( begin > Length ) {
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23198 ) );
            }
            if ( length < 0 ) {
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23678 ) );
            }
            // Written as begin > Length - length so that begin + length cannot overflow.
            if ( begin > Length - length ) {
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23678 ) );
            }
            if ( length == 0 ) {
                return new ByteString ( );
            }
            return new ByteString ( buffer, begin, length );
        }
        /// <summary>
        /// Returns the underlying array.
        /// </summary>
        public byte[] GetBuffer ( ) {
            // This is the live array, not a copy; writing to it changes this ByteString and any
            // instance that wraps the same array.
            return buffer;
        }
        /// <summary>
        /// Returns a copy of 'count' bytes from the 'sourceIndex' from underlying array
        /// </summary>
        /// <param name="sourceIndex">begin index</param>
        /// <param name="count">length of bytes to copy</param>
        public byte[] CopyBytes ( int sourceIndex, int count ) {
            if ( sourceIndex < 0 ) {
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23657 ) );
            }
            if ( sourceIndex > Length ) {
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23657 ) );
            }
            // A negative count is caught by the next check unless this one throws first; both
            // paths throw ArgumentOutOfRangeException, with different parameter text.
            if ( sourceIndex > Length - count ) {
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23657 ) );
            }
            if ( count < 0 ) {
                throw new System.ArgumentOutOfRangeException ( hdrvvqk.zowyhdpz ( 23642 ) );
            }
            byte[] a = new byte[count];
            Buffer.BlockCopy ( buffer, sourceIndex, a, 0, count );
            return a;
        }
        /// <summary>
        /// Returns a reference to the underlying array.
        /// </summary>
        public byte[] Bytes {
            get {
                return buffer;
            }
        }
        /// <summary>
        /// Returns the a string using UTF8 encoding
        /// </summary>
        public override string ToString ( ) {
            // Invalid UTF-8 sequences are replaced by Encoding.UTF8 rather than raising an error.
            return Encoding.UTF8.GetString ( buffer, 0, buffer.Length );
        }
        /// <summary>
        /// Returns the a string using the specific encoding
        /// </summary>
        /// <param name="encoding">encoding type</param>
        public string ToString ( Encoding encoding ) {
            return encoding.GetString ( buffer, 0, buffer.Length );
        }
        /// <summary>
        /// An empty ByteString
        /// </summary>
        public static readonly ByteString Empty = new ByteString ( );
        /// <summary>
        /// A byte representation of '\r\n'
        /// </summary>
        public static readonly ByteString CrLf = new ByteString ( new byte[] { ( byte )'\r', ( byte )'\n' } );
    }
}
