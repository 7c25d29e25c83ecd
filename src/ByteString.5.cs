/*
 * Holds a sequence of raw bytes and offers string-like operations on it: splitting, trimming,
 * searching, comparing, slicing and concatenation, plus conversion to and from text through an
 * Encoding. All work goes through the single private data array. The byte[] constructor and the
 * implicit byte[] conversion keep the caller's array, while Substring and the offset constructor
 * copy. The trim helpers and Unquote funnel into Range, which may return the same instance when
 * nothing is removed, and the split helpers build their parts with Substring. Byte tests are ASCII
 * only: whitespace is 9 to 13 and space, case folding touches only A to Z, and the quote byte is
 * 34.
 */
using System;
using System.Collections.Generic;
using System.Text;
 
internal sealed class ByteString
{
    /// <summary>
    /// Empty and CrLf are single shared instances. Replace and the indexer setter write into the
    /// buffer in place, so a change made through either of them is seen by every user of that
    /// instance.
    /// </summary>
    public static readonly ByteString Empty = new ByteString();
    public static readonly ByteString CrLf = new ByteString( new byte[] { 13, 10 } );
     
    /// <summary>
    /// Mode values for TrimWhiteSpace and TrimBytes. Those methods test the mode with !=, so
    /// TrimBoth, being neither of the other two, runs both the start scan and the end scan.
    /// </summary>
    private const int TrimStartOnly = 0;
    private const int TrimEndOnly = 1;
    private const int TrimBoth = 2;
 
    /// <summary>
    /// The one store for the bytes. The constructors replace null with a zero-length array, so data
    /// is not null after construction and Length can be read without a null check.
    /// </summary>
    private byte[] data = new byte[ 0 ];
     
    public ByteString()
    {
    }
     
    /// <summary>
    /// A null text gives an empty value without touching encoding. Otherwise the encoded bytes go
    /// to the byte[] constructor, which keeps that freshly encoded array.
    /// </summary>
    public ByteString( string text, Encoding encoding )
        : this( text == null ? new byte[ 0 ] : encoding.GetBytes( text ) )
    {
    }
     
    public ByteString( byte[] bytes )
    {
        if( bytes == null || bytes.Length == 0 )
        {
            data = new byte[ 0 ];
        }
        else
        {
            // The array is kept as is, not copied, so later writes by the caller to bytes show
            // through this instance, and the reverse.
            data = bytes;
        }
    }
     
    public ByteString( byte[] bytes, int offset, int count )
    {
        if( bytes == null || count == 0 )
        {
            data = new byte[ 0 ];
        }
        else
        {
            // Here the bytes are copied, so the result owns its buffer; Buffer.BlockCopy throws if
            // offset and count do not fit inside bytes.
            data = new byte[ count ];
            Buffer.BlockCopy( bytes, offset, data, 0, count );
        }
    }

    public void Clear()
    {
        // Clear swaps in a new empty array rather than zeroing the old one, so an array handed out
        // earlier by GetBuffer or Bytes keeps its contents.
        data = new byte[ 0 ];
    }

    /// <summary>
    /// Replace changes this instance in place and returns it for chaining, so any other ByteString
    /// or caller array that shares the buffer sees the change.
    /// </summary>
    public ByteString Replace( byte oldValue, byte newValue )
    {
        for( int i = 0; i < data.Length; i++ )
        {
            if( data[ i ] == oldValue )
            {
                data[ i ] = newValue;
            }
        }

        return this;
    }
     
    public ByteString[] Split( byte separator, bool removeEmpty )
    {
        return SplitCore(
            new byte[] { separator },
            removeEmpty
            );
    }
     
    public ByteString[] Split( byte[] separators, bool removeEmpty )
    {
        return SplitCore(
            separators,
            removeEmpty
            );
    }
         
    /// <summary>
    /// Both SplitQuoted overloads fix the opening and the closing quote to byte 34, so separators
    /// between a pair of those bytes do not split.
    /// </summary>
    public ByteString[] SplitQuoted( byte separator, bool removeEmpty )
    {
        return SplitQuotedCore(
            new byte[] { separator },
            34,
            34,
            removeEmpty
            );
    }
     
    public ByteString[] SplitQuoted( byte[] separators, bool removeEmpty )
    {
        return SplitQuotedCore(
            separators,
            34,
            34,
            removeEmpty
            );
    }
     
    /// <summary>
    /// Linear scan. It returns false for an empty values array, so an empty separator set never
    /// splits and the whole value comes back as one part.
    /// </summary>
    private static bool ContainsByte( byte[] values, byte value )
    {
        for( int i = 0; i < values.Length; i++ )
        {
            if( values[ i ] == value )
            {
                return true;
            }
        }

        return false;
    }
     
    /// <summary>
    /// Splits at each separator byte and drops the separators from the parts. With removeEmpty set,
    /// parts that are empty or whitespace only are both left out, because the test is IsBlank
    /// rather than a length check. Example: "a,,b," split on 44 gives "a", "", "b" without
    /// removeEmpty and "a", "b" with it.
    /// </summary>
    private ByteString[] SplitCore( byte[] separators, bool removeEmpty )
    {
        List<ByteString> parts = new List<ByteString>();
        int start = 0;
 
        for( int index = 0; index < Length; index++ )
        {
            if( ContainsByte( separators, this[ index ] ) )
            {
                ByteString part = Substring( 
                    start,
                    index - start
                    );
 
                if( !IsBlank( part ) || !removeEmpty )
                {
                    parts.Add( part );
                }
 
                // The next part starts just past the separator byte.
                start = index + 1;
            }
        }
 
        // The tail after the last separator is added only when it is non-empty, so a trailing
        // separator never yields a trailing empty part, even with removeEmpty false. An empty
        // source returns an empty array.
        if( start < Length )
        {
            ByteString rest = Substring( 
                start
                );
 
            if( !IsBlank( rest ) || !removeEmpty )
            {
                parts.Add( rest );
            }
        }
 
        return parts.ToArray();
    } 

    /// <summary>
    /// Works like SplitCore but tracks whether the scan is inside quotes, and the quote bytes stay
    /// in the parts. Example: a,"b,c",d split on 44 gives a, then "b,c" with its quotes still on,
    /// then d.
    /// </summary>
    private ByteString[] SplitQuotedCore( byte[] separators, byte openQuote, byte closeQuote, bool removeEmpty )
    {
        List<ByteString> parts = new List<ByteString>();
        int start = 0;
        bool inQuotes = false;
 
        for( int i = 0; i < Length; i++ )
        {
            byte current = this[ i ];

            // The separator test comes first, so a byte that is both a separator and a quote
            // splits rather than opening quotes.
            if( !inQuotes && ContainsByte( separators, current ) )
            {
                ByteString part = Substring(
                    start,
                    i - start
                    );

                if( !IsBlank( part ) || !removeEmpty )
                {
                    parts.Add( part );
                }

                start = i + 1;
                continue;
            }

            // The continue keeps a byte that just opened quotes from also being taken as the
            // closing quote when openQuote equals closeQuote.
            if( !inQuotes && current == openQuote )
            {
                inQuotes = true;
                continue;
            }

            // An unclosed quote leaves inQuotes set to the end, so everything after it lands in
            // the tail part.
            if( inQuotes && current == closeQuote )
            {
                inQuotes = false;
            }
        }

        if( start < Length )
        {
            ByteString rest = Substring(
                start
                );

            if( !IsBlank( rest ) || !removeEmpty )
            {
                parts.Add( rest );
            }
        }

        return parts.ToArray();
    }
     
    /// <summary>
    /// Finds the first and last kept positions as an inclusive pair and hands them to Range.
    /// Example: "  ab " trimmed both ways gives start 2 and end 3, so Range returns a 2-byte copy.
    /// If every byte is whitespace, start reaches Length and end stays at start - 1, which gives an
    /// empty result.
    /// </summary>
    private ByteString TrimWhiteSpace( int mode )
    {
        int start = 0;
        int end = Length - 1;

        if( mode != TrimEndOnly )
        {
            for( start = 0; start < Length; start++ )
            {
                if( !IsWhiteSpace( this[ start ] ) )
                {
                    break;
                }
            }
        }

        if( mode != TrimStartOnly )
        {
            end = Length - 1;

            // The end scan stops at start, so it never crosses bytes the start scan has already
            // kept.
            for( ; end >= start; end-- )
            {
                if( !IsWhiteSpace( this[ end ] ) )
                {
                    break;
                }
            }
        }

        return Range( 
            start, 
            end 
            );
    }

    /// <summary>
    /// Same scan as TrimWhiteSpace, but a byte is trimmed when it appears in trimBytes. The inner
    /// loop finishes with index equal to trimBytes.Length only when the current byte was not found,
    /// and that is the signal to stop trimming.
    /// </summary>
    private ByteString TrimBytes( byte[] trimBytes, int mode ) 
    {
        int start = 0;
        int index;
        int end = Length - 1;
         
        if( mode != TrimEndOnly )
        {
            for( start = 0; start < Length; start++ )
            {
                byte current = this[ start ];
 
                for( index = 0; index < trimBytes.Length; index++ )
                {
                    if( trimBytes[ index ] == current )
                    {
                        break;
                    }
                }
 
                if( index == trimBytes.Length )
                {
                    break;
                }
            }
        }
 
        if( mode != TrimStartOnly )
        {
            end = Length - 1;
 
            for( ; end >= start; end-- )
            {
                byte current = this[ end ];
 
                for( index = 0; index < trimBytes.Length; index++ )
                {
                    if( trimBytes[ index ] == current )
                    {
                        break;
                    }
                }
 
                if( index == trimBytes.Length )
                {
                    break;
                }
            }
        }

        return Range( 
            start, 
            end 
            );
    }
     
    /// <summary>
    /// Takes an inclusive end, so count is end - start + 1. When nothing was removed it returns
    /// this instance rather than a copy, so the trim methods and Unquote may hand back the same
    /// object. Otherwise the result is a fresh copy made by Substring.
    /// </summary>
    private ByteString Range( int start, int end )
    {
        int count = end - start + 1;
 
        if( count == Length )
        {
            return this;
        }

        if( count == 0 )
        {
            return new ByteString();
        }

        return Substring( start, count );
    }

    public ByteString TrimStart()
    {
        return TrimWhiteSpace( TrimStartOnly );
    }
     
    public ByteString TrimStart( ByteString trimBytes )
    {
        // A null or empty set of bytes falls back to whitespace trimming, here and in each trim
        // overload below.
        if( trimBytes == null || trimBytes.Length == 0 )
        {
            return TrimWhiteSpace( TrimStartOnly );
        }
 
        // GetBuffer passes the other instance's live array; TrimBytes only reads it.
        return TrimBytes(
            trimBytes.GetBuffer(),
            TrimStartOnly
            );
    }
     
    public ByteString TrimStartBytes( byte[] trimBytes )
    {
        if( trimBytes == null || trimBytes.Length == 0 )
        {
            return TrimWhiteSpace( TrimStartOnly );
        }
 
        return TrimBytes(
            trimBytes,
            TrimStartOnly
            );
    }
     
    public ByteString TrimEnd()
    {
        return TrimWhiteSpace( TrimEndOnly );
    }
     
    public ByteString TrimEnd( ByteString trimBytes )
    {
        if( trimBytes == null || trimBytes.Length == 0 )
        {
            return TrimWhiteSpace( TrimEndOnly );
        }
 
        return TrimBytes(
            trimBytes.GetBuffer(),
            TrimEndOnly
            );
    }
     
    public ByteString TrimEndBytes( byte[] trimBytes )
    {
        if( trimBytes == null || trimBytes.Length == 0 )
        {
            return TrimWhiteSpace( TrimEndOnly );
        }
 
        return TrimBytes(
            trimBytes,
            TrimEndOnly
            );
    }
     
    /// <summary>
    /// Strips one pair of surrounding 34 bytes when the value both starts and ends with one. Length
    /// &gt; 1 keeps a lone quote byte from counting as both ends, and exactly two quotes give an
    /// empty result through Range.
    /// </summary>
    public ByteString Unquote() 
    {
        if( Length > 1 &&
            this[ Length - 1 ] == 34 && 
            this[ 0 ] == 34
            )
        {
            return Range( 1, Length - 2 );
        }

        return this;
    }

    public ByteString Trim()
    {
        return TrimWhiteSpace( TrimBoth );
    }
     
    public ByteString Trim( ByteString trimBytes )
    {
        if( trimBytes == null || trimBytes.Length == 0 )
        {
            return TrimWhiteSpace( TrimBoth );
        }
 
        return TrimBytes(
            trimBytes.GetBuffer(),
            TrimBoth
            );
    } 
     
    public ByteString TrimBytes( byte[] trimBytes )
    {
        if( trimBytes == null || trimBytes.Length == 0 )
        {
            return TrimWhiteSpace( TrimBoth );
        }
 
        return TrimBytes(
            trimBytes,
            TrimBoth
            );
    }

    public static bool IsNullOrEmpty( ByteString value )
    {
        return value == null ||
            value.Length == 0;
    }

    /// <summary>
    /// True only for exactly LF (10) or CR LF (13, 10); a lone CR or any longer value is false.
    /// </summary>
    public static bool IsNewLine( ByteString value )
    {
        if( value == null )
        {
            return false;
        }

        if( value.Length == 1 &&
            value[ 0 ] == 10 )
        {
            return true;
        }

        if( value.Length == 2 &&
            value[ 0 ] == 13 &&
            value[ 1 ] == 10 )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Null and empty both count as blank. This is what lets the split methods drop empty and
    /// whitespace-only parts alike.
    /// </summary>
    public static bool IsBlank( ByteString value )
    {
        if( value == null )
        {
            return true;
        }

        for( int i = 0; i < value.Length; i++ )
        {
            if( !IsWhiteSpace( value[ i ] ) )
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The test works on single bytes. It covers 9 through 13 and space only, so the bytes of a
    /// multi-byte UTF-8 character are never treated as whitespace.
    /// </summary>
    private static bool IsWhiteSpace( byte value )
    {
         switch( value )
        {
            case 32:
            case 13:
            case 10:
            case 9:
                return true;
            default:
                // Bytes 11 and 12 reach this branch and are accepted by the range test.
                if( value >= 9 && value <= 13 )
                {
                    return true;
                }
                break;
        }

        return false;
    }

    public static ByteString Concat( ByteString first, ByteString second )
    {
        return first + second;
    }

    public static ByteString ConcatBytes( ByteString first, byte[] second )
    {
        // second must not be null, because second.Length is read before the constructor's null
        // check. The bytes are copied, unlike with the implicit byte[] conversion.
        return first + new ByteString( second, 0, second.Length );
    }

    public static ByteString ConcatRange( ByteString first, byte[] second, int offset, int count )
    {
        // The offset constructor copies count bytes from offset; a count of zero or a null array
        // gives an empty right operand.
        return first + new ByteString( second, offset, count );
    }

    public static implicit operator ByteString( string value )
    {
        // Text is always encoded as UTF-8 here, and a null string becomes an empty value.
        return new ByteString( value, Encoding.UTF8 );
    }

    public static implicit operator ByteString( byte[] value )
    {
        // Keeps the given array without copying, like the byte[] constructor; a null or empty
        // array becomes a fresh empty one.
        return new ByteString( value );
    }
 
    /// <summary>
    /// A null operand counts as empty; if both are null the result is an empty string.
    /// </summary>
    public static ByteString operator +( ByteString left, ByteString right)
    {
        if( left == null && right == null ) 
        {
            return new ByteString();
        }
 
        // The result always gets a fresh array, even when one side is empty, so it never shares a
        // buffer with either operand.
        byte[] combined = new byte[
            ( left == null ? 0 : left.Length ) +
            ( right == null ? 0 : right.Length )
            ];
 
        int offset = 0;
 
        if( left != null && left.Length > 0 ) 
        {
            Buffer.BlockCopy( 
                left.data, 
                0, 
                combined, 
                offset, 
                left.Length 
                );
 
            // offset marks where right's bytes begin in combined.
            offset += left.Length;
        }
 
        if( right != null && right.Length > 0 ) 
        {
            Buffer.BlockCopy( 
                right.data, 
                0, 
                combined, 
                offset, 
                right.Length
                );
        }

        return new ByteString()
        {
            data = combined
        };
    }
     
    /// <summary>
    /// Reads and writes the buffer directly; an index outside 0 to Length - 1 throws
    /// IndexOutOfRangeException from the array access.
    /// </summary>
    public byte this[ int index ] 
    {
        get 
        { 
            return data[ index ]; 
        } 

        set
        {
            data[ index ] = value;
        }
    }

    public int Length 
    {
        get 
        { 
            return data.Length; 
        } 
    } 

    /// <summary>
    /// Returns the first position in the range that holds any byte of values, or -1.
    /// </summary>
    public int IndexOfAny( byte[] values )
    {
        return IndexOfAny( values, 0, Length );
    }
     
    public int IndexOfAny( byte[] values, int startIndex )
    {
        return IndexOfAny( values, startIndex, Length - startIndex );
    }
     
    public int IndexOfAny( byte[] values, int startIndex, int count )
    {
        if( values == null )
        {
            throw new ArgumentNullException();
        }
 
        // An empty values array returns -1 before the range checks run.
        if( values.Length == 0 )
        {
            return -1;
        }
 
        if( startIndex > Length )
        {
            throw new ArgumentOutOfRangeException();
        }
 
        if( startIndex < 0 )
        {
            throw new ArgumentOutOfRangeException();
        }
 
        // Writing the test as startIndex > Length - count instead of startIndex + count > Length
        // avoids int overflow for a large count. Example: with Length 10 and startIndex 4, a count
        // of 6 passes and a count of 7 throws.
        if( count < 0 || startIndex > Length - count )
        {
            throw new ArgumentOutOfRangeException();
        }

        for( int end = startIndex + count, position = startIndex; position < end; position++ )
        {
            byte current = this[ position ];
            int index = 0;

            for( ; index < values.Length; index++ )
            {
                if( values[ index ] == current )
                {
                    break;
                }
            }

            // index stays below values.Length only when the inner loop broke on a match.
            if( index < values.Length )
            {
                return position;
            }
        }

        return -1;
    }
     
    public int IndexOf( ByteString value )
    {
        return IndexOf( value, 0, Length, false );
    }
     
    public int IndexOf( ByteString value, bool ignoreCase )
    {
        return IndexOf( value, 0, Length, ignoreCase );
    }
     
    public int IndexOf( ByteString value, int startIndex )
    {
        return IndexOf( value, startIndex, Length - startIndex, false );
    }
     
    public int IndexOf( ByteString value, int startIndex, bool ignoreCase )
    {
        return IndexOf( value, startIndex, Length - startIndex, ignoreCase );
    }
     
    public int IndexOf( ByteString value, int startIndex, int count )
    {
        return IndexOf( value, startIndex, count, false );
    }

    /// <summary>
    /// Tries each start position from startIndex to end - 1, using CompareRange over the full
    /// length of value. A candidate too close to the end of this string fails, because CompareRange
    /// sorts the shorter remaining side first. Example: "abcab" searching "ab" matches at 0 from
    /// startIndex 0, and at 3 from startIndex 1.
    /// </summary>
    public int IndexOf( ByteString value, int startIndex, int count, bool ignoreCase )
    {
        if( value == null )
        {
            throw new ArgumentNullException();
        }

        if( startIndex > Length )
        {
            throw new ArgumentOutOfRangeException();
        }

        // An empty source matches only an empty value, at 0. This check runs before the
        // negative-startIndex and count checks, so those are skipped for an empty source.
        if( Length == 0 )
        {
            if( value.Length == 0 )
            {
                return 0;
            }

            return -1;
        }

        if( startIndex < 0 )
        {
            throw new ArgumentOutOfRangeException();
        }

        if( count < 0 || startIndex > Length - count )
        {
            throw new ArgumentOutOfRangeException();
        }

        int end = startIndex + count;

        // When end equals Length, an empty value is handled by the loop instead: CompareRange with
        // length 0 returns 0, so startIndex comes back if count is positive and -1 if count is
        // zero.
        if( value.Length == 0 && end < Length )
        {
            return startIndex;
        }

        for( int i = startIndex; i < end; i++ )
        {
            if( CompareRange( 
                this, 
                i, 
                value, 
                0, 
                value.Length,
                ignoreCase
                ) == 0 )
            {
                return i;
            }
        }

        return -1;
    }

    public int IndexOfByte( byte value )
    {
        return IndexOfByte( 
            value, 
            0,
            Length,
            false
            );
    }

    public int IndexOfByte( byte value, bool ignoreCase )
    {
        return IndexOfByte( 
            value, 
            0,
            Length,
            ignoreCase
            );
    }

    public int IndexOfByte( byte value, int startIndex )
    {
        return IndexOfByte( 
            value, 
            startIndex, 
            Length - startIndex,
            false
            );
    }

    public int IndexOfByte( byte value, int startIndex, bool ignoreCase )
    {
        return IndexOfByte( 
            value, 
            startIndex, 
            Length - startIndex,
            ignoreCase
            );
    }

    public int IndexOfByte( byte value, int startIndex, int count )
    {
        return IndexOfByte( 
            value, 
            startIndex, 
            count,
            false
            );
    }

    /// <summary>
    /// Validation mirrors IndexOfAny. Each byte is matched through CompareByte, so ignoreCase folds
    /// only ASCII A to Z.
    /// </summary>
    public int IndexOfByte( byte value, int startIndex, int count, bool ignoreCase )
    {
        if( startIndex > Length )
        {
            throw new ArgumentOutOfRangeException();
        }
 
        if( startIndex < 0 )
        {
            throw new ArgumentOutOfRangeException();
        }

        if( count < 0 || startIndex > Length - count )
        {
            throw new ArgumentOutOfRangeException();
        }

        for( int end = startIndex + count, position = startIndex; position < end; position++ )
        {
            if( CompareByte( 
                this[ position ],
                value,
                ignoreCase
                ) == 0 )
            {
                return position;
            }
        }

        return -1;
    }
     
    public static int Compare( ByteString first, ByteString second )
    {
        return Compare( first, second, false );
    }
     
    /// <summary>
    /// Lexicographic byte comparison returning -1, 0 or 1. first == second is reference equality,
    /// since the class defines no == operator, so the same instance returns 0 at once. A null sorts
    /// before any non-null value.
    /// </summary>
    public static int Compare( ByteString first, ByteString second, bool ignoreCase )
    {
        if( first == second )
        {
            return 0;
        }
 
        if( first == null )
        {
            if( second == null )
            {
                return 0;
            }
 
            return -1;
        }
        else if( second == null )
        {
            return 1;
        }
 
        int firstRemaining = first.Length;
        int secondRemaining = second.Length;
 
        int count = firstRemaining > secondRemaining ? firstRemaining : secondRemaining;
 
        byte secondByte;
        int result;
 
        // The loop bound is the longer length, but the loop stops as soon as either side runs out,
        // so only the common prefix is compared.
        for( int i = 0; i < count; i++ )
        {
            if( firstRemaining <= 0 || secondRemaining <= 0 )
            {
                break;
            }
 
            byte firstByte = first[ i ];
            secondByte = second[ i ];
            result = CompareByte(
                firstByte,
                secondByte,
                ignoreCase
                );
 
            if( result != 0 )
            {
                return result;
            }
 
            firstRemaining--;
            secondRemaining--;
        }
 
        // Once the prefix matches, the side with bytes left over sorts later. Example: "ab"
        // against "abc" ends with 0 against 1 remaining, giving -1.
        if( firstRemaining == secondRemaining )
        {
            return 0;
        }
 
        if( firstRemaining < secondRemaining )
        {
            return -1;
        }
        else if( firstRemaining > secondRemaining )
        {
            return 1;
        }
 
        return 0;
    }
     
    public static int CompareRange( ByteString first, int firstIndex, ByteString second, int secondIndex, int length )
    {
        return CompareRange( 
            first,
            firstIndex,
            second,
            secondIndex,
            length,
            false
            );
    }
     
    /// <summary>
    /// Compares up to length bytes starting at firstIndex and secondIndex. Each side is clamped to
    /// the bytes it actually has, and if one side runs out before a difference is found, that
    /// shorter side sorts first. Example: "abc" from 1 against "bx" from 0 with length 2 compares b
    /// with b, then c with x, giving -1.
    /// </summary>
    public static int CompareRange( ByteString first, int firstIndex, ByteString second, int secondIndex, int length, bool ignoreCase )
    {
        // The same instance at the same index returns 0 before any argument check.
        if( first == second && firstIndex == secondIndex )
        {
            return 0;
        }

        // A null operand is allowed only with a length of zero or less; in that case null sorts
        // before non-null.
        if( first == null || second == null )
        {
            if( length > 0 )
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        if( first == null )
        {
            if( second == null )
            {
                return 0;
            }
            return -1;
        }
        else if( second == null )
        {
            return 1;
        }

        // An index equal to Length is accepted and leaves zero bytes on that side.
        if( firstIndex > first.Length ||
            secondIndex > second.Length ||
            firstIndex < 0 || 
            secondIndex < 0 ||
            length < 0 )
        {
            throw new ArgumentOutOfRangeException();
        }

        int firstRemaining = length;
        int secondRemaining = length;
 
        if( first.Length - firstIndex < firstRemaining )
        {
            firstRemaining = first.Length - firstIndex;
        }
 
        if( second.Length - secondIndex < secondRemaining )
        {
            secondRemaining = second.Length - secondIndex;
        }
 
        byte secondByte;
        int result;
 
        for( int i = 0; i < length; i++ )
        {
            if( firstRemaining <= 0 || secondRemaining <= 0 )
            {
                break;
            }
 
            byte firstByte =
                first[ i + firstIndex ];
 
            secondByte =
                second[ i + secondIndex ];
 
            result = CompareByte(
                firstByte,
                secondByte,
                ignoreCase
                );
 
            if( result != 0 )
            {
                return result;
            }

            firstRemaining--;
            secondRemaining--;
        }
 
        if( firstRemaining == secondRemaining )
        {
            return 0;
        }
 
        if( firstRemaining < secondRemaining )
        {
            return -1;
        }
        else if( firstRemaining > secondRemaining )
        {
            return 1;
        }
 
        return 0;
    }
     
    /// <summary>
    /// Case folding adds 32 to bytes 65 to 90, the ASCII capitals, so 'A' (65) and 'a' (97) compare
    /// equal. Other bytes, including non-ASCII ones, compare by raw value.
    /// </summary>
    private static int CompareByte( byte first, byte second, bool ignoreCase )
    {
        if( ignoreCase )
        {
            if( first >= 65 && first <= 90 )
            {
                first += 32;
            }
 
            if( second >= 65 && second <= 90 )
            {
                second += 32;
            }
        }

        if( first == second )
        {
            return 0;
        }
 
        if( first < second )
        {
            return -1;
        }
        else if( first > second )
        {
            return 1;
        }
 
        return 0;
    }

    public ByteString Substring( int start )
    {
        return Substring( start, Length - start );
    }

    /// <summary>
    /// Checks the arguments in this order and then copies through the offset constructor, so the
    /// result never shares this buffer. start may equal Length when length is 0.
    /// </summary>
    public ByteString Substring( int start, int length )
    {
        if( start < 0 )
        {
            throw new ArgumentOutOfRangeException( "Start" );
        }

        if( start > Length )
        {
            throw new ArgumentOutOfRangeException( "Start" );
        }

        if( length < 0 )
        {
            throw new ArgumentOutOfRangeException( "Length" );
        }

        // Subtracting instead of adding avoids overflow. Example: with Length 5 and start 3,
        // length may be at most 2.
        if( start > Length - length )
        {
            throw new ArgumentOutOfRangeException( "Length" );
        }

        if( length == 0 )
        {
            return new ByteString();
        }

        return new ByteString( 
            data, 
            start, 
            length 
            );
    }
     
    /// <summary>
    /// Returns the live internal array, not a copy, so writes to it change this instance. Bytes
    /// does the same.
    /// </summary>
    public byte[] GetBuffer()
    {
        return data;
    }

    public byte[] CopyBytes( int start, int length )
    {
        // Unlike Substring, CopyBytes returns a bare array copy rather than a ByteString.
        if( start < 0 || start > Length || start > Length - length)
        {
            throw new ArgumentOutOfRangeException( "Index and length must refer to a location within the byte[]" );
        }

        // A negative length normally passes the first test, because Length - length is then larger
        // than Length, so it is caught here instead.
        if( length < 0 )
        {
            throw new ArgumentOutOfRangeException( "The length cannot be negative" );
        }

        byte[] result = new byte[ length ];
 
        Buffer.BlockCopy( data, start, result, 0, length );
 
        return result;
    }
     
    public byte[] Bytes 
    { 
        get 
        { 
            return data; 
        } 
    } 

    public override string ToString()
    {
        // Decodes the whole buffer as UTF-8; GetString below lets the caller choose the encoding.
        return Encoding.UTF8.GetString(
            data,
            0,
            data.Length
            );
    }

    public string GetString( Encoding encoding )
    {
        return encoding.GetString( 
            data,
            0,
            data.Length
            );
    }
}
