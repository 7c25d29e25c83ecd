/// <summary>
/// Wraps a byte array with a movable read offset, giving pointer-style stepping, scanning and
/// string comparison over raw bytes. Implicit casts from a byte array or a string create a pointer
/// at offset zero. Find, FindAny and the line helpers return new pointers that share the same
/// array. The ++, -- and + operators move the offset of the very instance they are applied to.
/// Comparison and search methods clone their arguments first, so the caller's offsets stay where
/// they were. The line helpers treat CR, LF or CR LF as a line end and locate the blank line that
/// separates a block of lines from what follows.
/// </summary>
internal sealed class BytePointer
{
    /// <summary>
    /// Every clone and every pointer returned by a search refers to this same array, so a write
    /// through SetCurrent is seen through all of them.
    /// </summary>
    internal byte[] m_data;
    /// <summary>
    /// May equal the array length, meaning the end; Current and CurrentLower then yield 0 instead
    /// of indexing.
    /// </summary>
    internal int m_offset;

    #region Constructor

    public BytePointer()
    {   
    }

    #endregion

    public byte[] Data
    {
        get
        {
            return m_data;
        }
    }

    #region Cast operator

    /// <summary>
    /// The pointer holds the caller's array reference itself, starting at offset 0.
    /// </summary>
    public static implicit operator BytePointer( byte[] buffer )
    {
        BytePointer p = new BytePointer();
        p.m_data = buffer;

        return p;
    }

    /// <summary>
    /// The string is encoded with Encoding.Default into a new array, so later writes do not touch
    /// the string.
    /// </summary>
    public static implicit operator BytePointer( string buffer )
    {
        BytePointer p = new BytePointer();
        p.m_data = System.Text.Encoding.Default.GetBytes( buffer );

        return p;
    }

    #endregion

    #region Property

    /// <summary>
    /// Exact complement of HasMore; both compare the offset with the array length.
    /// </summary>
    public bool IsEnd
    {
        get
        {
            return m_offset >= m_data.Length;
        }
    }

    public bool HasMore
    {
        get
        {
            return m_offset < m_data.Length;
        }
    }

    public int Position
    {
        get
        {
            return m_offset;
        }
    }

    /// <summary>
    /// Returning 0 at the end acts like a C string terminator, so a real zero byte in the data and
    /// the end look the same to callers that compare Current.
    /// </summary>
    public byte Current
    {
        get
        {
            if( m_offset == m_data.Length ) return 0;

            return m_data[ m_offset ];
        }
    }

    /// <summary>
    /// Only ASCII A to Z (65 to 90) is folded by adding 32, for example 'G' 71 becomes 103 'g';
    /// every other byte is returned unchanged.
    /// </summary>
    public byte CurrentLower
    {
        get
        {
            if( m_offset == m_data.Length ) return 0;

            byte ch = m_data[ m_offset ];

            if( ch < 65 || ch > 90 )
            {
                return ch;
            }

            ch += 32;

            return ch;
        }
    }

    public bool IsNull()
    {
        return m_data == null;
    }

    #endregion

    #region Operator

    /// <summary>
    /// The relational operators require both pointers to hold the same array object, tested with
    /// array Equals (reference equality), and throw ArgumentException otherwise; then they compare
    /// offsets.
    /// </summary>
    public static bool operator >( BytePointer p1, BytePointer p2 )
    {
        if( p1.m_data.Equals( p2.m_data ) == false ) 
            throw new System.ArgumentException();

        return ( p1.m_offset > p2.m_offset );
    }

    public static bool operator >=( BytePointer p1, BytePointer p2 )
    {
        if( p1.m_data.Equals( p2.m_data ) == false )
            throw new System.ArgumentException();

        return ( p1.m_offset >= p2.m_offset );
    }

    public static bool operator <( BytePointer p1, BytePointer p2 )
    {
        if( p1.m_data.Equals( p2.m_data ) == false )
            throw new System.ArgumentException();

        return ( p1.m_offset < p2.m_offset );
    }

    public static bool operator <=( BytePointer p1, BytePointer p2 )
    {
        if( p1.m_data.Equals( p2.m_data ) == false )
            throw new System.ArgumentException();

        return ( p1.m_offset <= p2.m_offset );
    }
    #endregion

    /// <summary>
    /// Clamps count to the bytes left and copies them without moving the offset, for example length
    /// 10, offset 7 and count 5 copy 3 bytes.
    /// </summary>
    public byte[] ReadBytes( int count )
    {
        if( count > ( m_data.Length - m_offset ) ) 
            count = ( m_data.Length - m_offset );

        byte[] buffer = new byte[ count ];

        System.Buffer.BlockCopy( m_data, m_offset, buffer, 0, count );

        return buffer;
    }

    public byte[] GetRemainingBytes()
    {
        // reserver the remain buffer
        int nRemainingLen = ( m_data.Length - m_offset );

        // step 1: try allocating
        byte[] buffer = new byte[ nRemainingLen ];

        // step 2: memcpy( szRetval, m_pData, iRetLen );
        System.Buffer.BlockCopy( m_data, m_offset, buffer, 0, nRemainingLen );

        // step 3: return
        return buffer;
    }

    public byte GetCurrent()
    {
        if( m_offset == m_data.Length ) return 0;
        return m_data[ m_offset ];
    }

    /// <summary>
    /// Reads relative to the current offset and returns 0 only when the peeked index equals the
    /// array length exactly.
    /// </summary>
    public byte PeekAt( int offset )
    {
        if( ( m_offset + offset ) == m_data.Length ) return 0;
        return m_data[ m_offset + offset ];
    }

    /// <summary>
    /// Mutates this instance and returns it, so every variable holding the same object moves too;
    /// take a Clone first to keep a position.
    /// </summary>
    public static BytePointer operator++( BytePointer ptr )
    {
        ptr.m_offset++;
        return ptr;
    }

    public static BytePointer operator+( BytePointer ptr, int offset )
    {
        ptr.m_offset += offset;
        return ptr;
    }

    public static BytePointer operator--( BytePointer ptr )
    {
        ptr.m_offset--;
        return ptr;
    }

    /// <summary>
    /// Gives the distance in bytes between offsets, without the same-array check the relational
    /// operators make.
    /// </summary>
    public static int operator-( BytePointer p1, BytePointer p2 )
    {
        return ( p1.m_offset - p2.m_offset );
    }

    /// <summary>
    /// The new pointer shares the array and starts offset bytes from this one; this pointer is not
    /// moved.
    /// </summary>
    public BytePointer CloneAt( int offset )
    {
        BytePointer p = new BytePointer();
        p.m_data = m_data;
        p.m_offset = m_offset + offset;
        return p;
    }

    public BytePointer Clone()
    {
        BytePointer p = new BytePointer();
        p.m_data = m_data;
        p.m_offset = m_offset;
        return p;
    }

    public int RemainingLength
    {
        get
        {
            return m_data.Length - m_offset;
        }
    }

    public BytePointer Find( char value )
    {
        return Find( System.Convert.ToByte( value ) );
    }

    public BytePointer FindLast( char value )
    {
        return FindLast( System.Convert.ToByte( value ) );
    }


    /// <summary>
    /// Scans backward from the last byte down to the current offset and returns a new pointer at
    /// the match, or null.
    /// </summary>
    public BytePointer FindLast( byte value )
    {
        BytePointer p = null;
        for( int i = m_data.Length - 1; i >= m_offset; i-- )
        {
            if( m_data[ i ] == value )
            {
                p = new BytePointer();
                p.m_data = m_data;
                p.m_offset = i;
                break;
            }
        }
        return p;
    }

    /// <summary>
    /// Scans forward from the current offset and returns a new pointer at the first match, or null;
    /// this pointer is not moved.
    /// </summary>
    public BytePointer Find( byte value )
    {
        int bufLen = m_data.Length;
        int i = m_offset;
        BytePointer p = null;
        while( i < bufLen )
        {
            if( m_data[ i ] == value )
            {
                p = new BytePointer();
                p.m_data = m_data;
                p.m_offset = i;

                break;
            }
            i++;
        }

        return p;
    }

    /// <summary>
    /// Returns a pointer at the first byte, at or after the offset, that equals any byte in chars,
    /// for example "ab\ncd" with "\r\n" gives offset 2.
    /// </summary>
    public BytePointer FindAny( byte[] chars )
    {
        int bufLen = m_data.Length;
        int charsLen = chars.Length;
        int i = m_offset;

        BytePointer p = null;

        while( i < bufLen )
        {
            byte ch = m_data[ i ];

            for( int k = 0; k < charsLen; k++ )
            {
                if( ch == chars[ k ] )
                {
                    p = new BytePointer();
                    p.m_data = m_data;
                    p.m_offset = i;

                    return p;
                }
            }
            i++;
        }

        return p;
    }

    public BytePointer FindAny( string chars )
    {
        byte[] buffer = System.Text.Encoding.Default.GetBytes( chars );
        return FindAny( buffer );
    }

    /// <summary>
    /// Returns the start of the following line past one CR LF, lone CR or lone LF, for example
    /// "ab\r\ncd" from offset 0 gives offset 4, or null when no line end remains. Stepping pEnd
    /// moves only the pointer FindAny created, not this one.
    /// </summary>
    public BytePointer NextLine()
    {
        BytePointer pEnd = FindAny( "\r\n" );
        if( pEnd == null ) return null;

        // Find \r\n
        if( pEnd.Current == '\r' )
        {
            pEnd++;
            if( pEnd.Current == '\n' ) pEnd++;

            return pEnd;
        }

        pEnd++;

        return pEnd;
    }

    public BytePointer FindLineEnd()
    {
        return FindAny( "\r\n" );
    }

	/// <summary>
	/// Steps past each line end and stops when the next byte is another CR or LF, returning the
	/// start of the blank line, for example "A\r\n\r\nB" gives offset 3. A line end at the very end
	/// of the data yields Current 0, so the search goes on and then returns null.
	/// </summary>
	public BytePointer FindEmptyLine()
	{
        BytePointer pThis = Clone();

        while( true )
        {
            pThis = pThis.FindLineEnd();

            // didn't find any more ->
            if( pThis == null )
                return null;

            if( pThis.Current == '\r' )
            {
                pThis++;
                if( pThis.Current == '\n' ) pThis++;
            }
            else
            {
                pThis++;
            }

            // Testing both bytes lets blank lines ending in CR LF and in bare LF both end the
            // search.
            if( pThis.Current == '\r' )
            {
                break;
            }

            if( pThis.Current == '\n' )
            {
                break;
            }
        }

        return pThis;
	}

	/// <summary>
	/// Runs the same blank-line search, then also skips the blank line's own end, for example
	/// "A\r\n\r\nB" gives offset 5, at 'B'.
	/// </summary>
	public BytePointer FindAfterEmptyLine()
	{
        BytePointer pThis = Clone();

        while( true )
        {
            pThis = pThis.FindLineEnd();

            // didn't find any more ->
            if( pThis == null )
                return null;

            if( pThis.Current == '\r' )
            {
                pThis++;
                if( pThis.Current == '\n' ) pThis++;
            }
            else
            {
                pThis++;
            }

            if( pThis.Current == '\r' )
            {
                break;
            }

            if( pThis.Current == '\n' )
            {
                break;
            }
        }

        // eat trailing EOLs
        if( pThis.Current == '\r' )
        {
            pThis++;
            if( pThis.Current == '\n' ) pThis++;
        }
        else
        {
            pThis++;
        }

        return pThis;
	}

	/// <summary>
	/// pStart is cloned before stepping, so the result is the line end just before the blank line,
	/// for example "A\r\n\r\nB" gives offset 1.
	/// </summary>
	public BytePointer FindBeforeEmptyLine()
	{
        BytePointer pThis = Clone();

        BytePointer pStart = null;

        while( true )
        {
            pThis = pThis.FindLineEnd();

            // didn't find any more ->
            if( pThis == null )
                return null;

            pStart = pThis.Clone();

            if( pThis.Current == '\r' )
            {
                pThis++;
                if( pThis.Current == '\n' ) pThis++;
            }
            else
            {
                pThis++;
            }

            if( pThis.Current == '\r' )
            {
                break;
            }

            if( pThis.Current == '\n' )
            {
                break;
            }
        }

        return pStart;
	}

	public static int Compare( BytePointer left, string right )
	{
		BytePointer p2 = ( BytePointer )System.Text.Encoding.Default.GetBytes( right );
		return Compare( left, p2 );
	}

	/// <summary>
	/// Walks both pointers while their bytes match and left has more. It returns 0 when left ends
	/// on a matching byte, -1 when left still has bytes but right has ended, and 1 in the reverse
	/// case. At a differing byte it returns 1 when left's byte is lower or equal, so "abc" against
	/// "abd" stops at 99 against 100 and returns 1.
	/// </summary>
	public static int Compare( BytePointer left, BytePointer right )
	{
        BytePointer p1 = left.Clone();
        BytePointer p2 = right.Clone();

        while( p1.Current == p2.Current && p1.HasMore == true )
        {
            p1++;
            p2++;
        }

        if( p1.Current == p2.Current && p1.IsEnd == true ) return 0;
        if( p1.HasMore == true && p2.IsEnd == true ) return -1;
        if( p2.HasMore == true && p1.IsEnd == true ) return 1;
        if( p1.Current <= p2.Current ) return 1;

        return -1;
	}

	public static int CompareNoCase( BytePointer left, string right )
	{
		BytePointer p2 = ( BytePointer )System.Text.Encoding.Default.GetBytes( right );
		return CompareNoCase( left, p2 );
	}

	/// <summary>
	/// Same steps as Compare but through CurrentLower, so "HOST" and "host" give 0.
	/// </summary>
	public static int CompareNoCase( BytePointer left, BytePointer right )
	{
        BytePointer p1 = left.Clone();
        BytePointer p2 = right.Clone();

        while( p1.CurrentLower == p2.CurrentLower && p1.HasMore == true )
        {
            p1++;
            p2++;
        }

        if( p1.CurrentLower == p2.CurrentLower && p1.IsEnd == true ) return 0;
        if( p1.HasMore == true && p2.IsEnd == true ) return -1;
        if( p2.HasMore == true && p1.IsEnd == true ) return 1;
        if( p1.CurrentLower <= p2.CurrentLower ) return 1;

        return -1;
	}

	public static int CompareN( BytePointer left, string right, int count )
	{
		BytePointer p2 = ( BytePointer )System.Text.Encoding.Default.GetBytes( right );
		return CompareN( left, p2, count );
	}

	/// <summary>
	/// nnum is the 1-based position being compared. "Content" against "Cont" with count 4 reaches
	/// nnum 4 on matching 't' and returns 0. "ab" against "ab" with count 5 stops at nnum 3 with
	/// both ended, and the next check returns 0.
	/// </summary>
	public static int CompareN( BytePointer left, BytePointer right, int count )
	{
        BytePointer p1 = left.Clone();
        BytePointer p2 = right.Clone();

        int nnum = 1;

        while( p1.Current == p2.Current && p1.HasMore == true && nnum < count )
        {
            p1++;
            p2++;
            nnum++;
        }

        if( p1.Current == p2.Current && nnum == count )
            return 0;

        if( p1.IsEnd == true && p2.IsEnd == true && nnum > 1 )
            return 0;

        if( p1.HasMore == true && p2.IsEnd == true ) return -1;
        if( p2.HasMore == true && p1.IsEnd == true ) return 1;
        if( p1.Current <= p2.Current ) return 1;

        return -1;
	}

	public static int CompareNNoCase( BytePointer left, string right, int count )
	{
		BytePointer p2 = ( BytePointer )System.Text.Encoding.Default.GetBytes( right );
		return CompareNNoCase( left, p2, count );
	}

	/// <summary>
	/// Tries CompareN at each offset with the value's full length as count and returns a new
	/// pointer at the first match, for example "GET /x" with "/x" gives offset 4. It returns null
	/// when there is no match and leaves source unmoved.
	/// </summary>
	public static BytePointer Search( BytePointer source, string value )
	{
		BytePointer p2 = ( BytePointer )System.Text.Encoding.Default.GetBytes( value );
        BytePointer p1 = source.Clone();

        while( p1.IsEnd == false )
        {
            if( CompareN( p1, p2, p2.RemainingLength ) != 0 )
            {
                p1++;
                continue;
            }

            return p1;
        }

        return null;
	}

	/// <summary>
	/// Same steps as CompareN but through CurrentLower, so case differences in ASCII letters are
	/// ignored.
	/// </summary>
	public static int CompareNNoCase( BytePointer left, BytePointer right, int count )
	{
        BytePointer p1 = left.Clone();
        BytePointer p2 = right.Clone();

        int nnum = 1;

        while( p1.CurrentLower == p2.CurrentLower && p1.HasMore == true && nnum < count )
        {
            p1++;
            p2++;
            nnum++;
        }

        if( p1.CurrentLower == p2.CurrentLower && nnum == count )
            return 0;

        if( p1.IsEnd == true && p2.IsEnd == true && nnum > 1 )
            return 0;

        if( p1.HasMore == true && p2.IsEnd == true ) return -1;
        if( p2.HasMore == true && p1.IsEnd == true ) return 1;
        if( p1.CurrentLower <= p2.CurrentLower ) return 1;

        return -1;
	}

	/// <summary>
	/// Decodes from the current offset to the end with Encoding.Default.
	/// </summary>
	public override string ToString()
	{
        return System.Text.Encoding.Default.GetString( m_data, m_offset, RemainingLength );
	}

    /// <summary>
    /// Writes into the shared array, so the change shows through every pointer and through the
    /// caller's original buffer.
    /// </summary>
    internal void SetCurrent( byte value )
    {
        m_data[ m_offset ] = value;
    }

    /// <summary>
    /// Clamps length to the bytes left like ReadBytes and does not move the offset.
    /// </summary>
    public string GetString( int length )
	{
        if( ( m_data.Length - m_offset ) < length ) 
			length = ( m_data.Length - m_offset );
        return System.Text.Encoding.Default.GetString( m_data, m_offset, length );
	}
}
