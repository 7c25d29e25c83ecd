/*
 * Wraps a byte array with a movable read position so message text can be scanned byte by byte
 * without copying. Clone, Offset and the Find methods return new pointers that share the same
 * array, while ++, -- and + move the pointer they are given. Because of that sharing, SetByte
 * changes bytes seen by every pointer on that array. The line and header helpers use FindAny to
 * locate a line break, step past a CR, a CR LF or a single other byte, and repeat until a line
 * starts with CR or LF. Comparisons and Search read through Current or CurrentLower, which yield 0
 * when the position is exactly at the end of the array.
 */
using System; 
using System.Text;

namespace EASendMail
{
	internal sealed class BytePointer {
	/// <summary>
	/// The array may be shared with clones and found pointers. It stays null after the
	/// parameterless constructor until a conversion or copy sets it, which IsNull reports.
	/// </summary>
	internal byte[] rawBuffer;
	/// <summary>
	/// Index into rawBuffer. A value equal to rawBuffer.Length means the end, where Current, Peek
	/// and CurrentLower return 0.
	/// </summary>
	internal int position;

	public BytePointer() {
	}

	public byte [] RawBuffer 
	{
		get 
		{
			return this.rawBuffer;
		}
	}

	/// <summary>
	/// Wraps the caller's array itself, so later SetByte calls write into it.
	/// </summary>
	public static implicit operator BytePointer ( /*byte*/byte[] buffer ) {
		BytePointer ptr= new BytePointer();
		ptr.rawBuffer = buffer;
		return ptr;
	}

	public static implicit operator BytePointer ( /*String*/string buffer ) {
		BytePointer ptr= new BytePointer();		
		// Encoding.Default is used, so the bytes produced depend on the platform's default
		// encoding.
		ptr.rawBuffer = System.Text.Encoding.Default.GetBytes(buffer);
		return ptr;
	}

	public bool IsEnd 
	{
		get 
		{
			if( this.position >= this.rawBuffer.Length ) 
				return true;
			return false;
		}
	}

	public bool HasMore 
	{
		get 
		{
			if( this.position < this.rawBuffer.Length ) 
				return true;
			return false;
		}
	}

	public int Position 
	{
		get 
		{
			return position;
		}
	}

	public byte Current 
	{
		get 
		{
			// Returns 0 only when the position equals the length exactly, which lets the
			// comparison loops step one byte past the last real byte.
			if( this.position == this.rawBuffer.Length )
				return 0;
			
			return this.rawBuffer[this.position];
		}
	}

	public byte CurrentLower 
	{
		get 
		{
			if( this.position == this.rawBuffer.Length )
				return 0;
			byte ch= this.rawBuffer[this.position];
			// tolower
			if( ch>=0x41 &&  ch<=0x5a)
				ch += 0x20;

			return ch;
		}
	}

	public bool IsNull() {
		if( this.rawBuffer == null)
			return true;
		return false;
	}



	public static bool operator >( BytePointer p1, BytePointer p2 ) {
		// Arrays compare by reference here, so both pointers must wrap the same array instance or
		// ArgumentException is thrown.
		if( !p1.rawBuffer.Equals( p2.rawBuffer ) )
			throw new ArgumentException();
		return p1.position>p2.position;
	}

	public static bool operator >=( BytePointer p1, BytePointer p2 ) {
		if( !(p1.rawBuffer.Equals( p2.rawBuffer )) )
			throw new ArgumentException();
		return p1.position>=p2.position;
	}

	public static bool operator <( BytePointer p1, BytePointer p2 ) {
		if( !p1.rawBuffer.Equals( p2.rawBuffer ) )
			throw new ArgumentException();
		return p1.position<p2.position;
	}

	public static bool operator <=( BytePointer p1, BytePointer p2 ) {
		if( !p1.rawBuffer.Equals( p2.rawBuffer ) )
			throw new ArgumentException();
		return p1.position<=p2.position;
	}

	/// <summary>
	/// The size is clamped to the bytes left. For example, 10 requested with 4 remaining returns 4
	/// bytes. The position is not advanced.
	/// </summary>
	public byte[] ReadBytes( int size ) {
		byte[] ret;
		if( size > this.rawBuffer.Length - this.position ){
			size = this.rawBuffer.Length - this.position;
		}
		ret = new byte[size];
		Buffer.BlockCopy(this.rawBuffer, this.position, ret, 0, size);
		return ret;
	}

	public byte[] ReadRemaining() {
		int nRem = this.rawBuffer.Length - this.position;
		byte[] ret = null;
		ret = new byte[ nRem ];
		Buffer.BlockCopy(this.rawBuffer, this.position, ret, 0, nRem);
		return ret;
	}

	public byte Peek() {
		if( this.position == this.rawBuffer.Length)
			return 0;
		return this.rawBuffer[this.position];
	}

	public byte PeekAt( int index ) {
		if( (this.position+index) == this.rawBuffer.Length)
			return 0;
		return this.rawBuffer[this.position+index];
	}

	/// <summary>
	/// These operators change the pointer passed in and return that same instance. Offset is the
	/// copying alternative.
	/// </summary>
	public static BytePointer operator ++( BytePointer ptr ) {
		ptr.position++;
		return ptr;
	}

	public static BytePointer operator +( BytePointer ptr, int offset ) {
		ptr.position = ptr.position + offset;
		return ptr;
	}


	public static BytePointer operator --( BytePointer ptr ) {
		ptr.position--;
		return ptr;
	}

	/// <summary>
	/// This is a plain difference of positions, with no check that both pointers share an array.
	/// </summary>
	public static int operator -( BytePointer p1, BytePointer p2 ) {
		return p1.position - p2.position;
	}

	public BytePointer Offset( int offset ) {
		BytePointer ret = new BytePointer();
		ret.rawBuffer = this.rawBuffer;
		ret.position = this.position+offset;
		return ret;
	}

	public BytePointer Clone() {
		BytePointer ret = new BytePointer();
		ret.rawBuffer = this.rawBuffer;
		ret.position = this.position;
		return ret;
	}

	public int Remaining {
		get 
		{
			return this.rawBuffer.Length - this.position;
		}
	}

	/// byte must be unsigned byte
	public BytePointer FindChar( char ch ) {
		return this.Find( System.Convert.ToByte(ch) );
	}

	public BytePointer FindLastChar( char ch ) {
		return FindLast(System.Convert.ToByte(ch));
	}

	public BytePointer FindLast( byte ch ) {
		BytePointer ret= null;
		// Scans from the array's end back down to the current position, so the match nearest the
		// end wins. Returns null if there is none.
		for( int i=this.rawBuffer.Length-1; i>=this.position; i-- ) {
			if( this.rawBuffer[i] == ch ) {
				ret = new BytePointer();
				ret.rawBuffer = this.rawBuffer;
				ret.position = i;						
				break;
			}
		}
		return ret;
	}
	
	public BytePointer Find( byte ch ) {
		int end, i;
		BytePointer ret=null;

		end = this.rawBuffer.Length;
		for( i=this.position; i < end ; i++ ) {
			if( this.rawBuffer[i] == ch ) {
				ret = new BytePointer();
				ret.rawBuffer = this.rawBuffer;
				ret.position = i;
				break;
			}
		}
		return ret;
	}

	/// find the first position holding any of the given bytes
	public BytePointer FindAny( byte[] chs ) {
		int end, n,i;
		BytePointer ret=null;

		end = this.rawBuffer.Length;
		// For each byte from the position onward, the inner loop tests it against every byte in
		// chs. The first hit becomes a new pointer, and null means no byte matched.
		for( n=this.position; n < end ; n++ ) {
			byte ch= this.rawBuffer[n];
			bool isMatch = false;
			i=0;
			for( int j1=chs.Length; i < j1; ) {
				if( ch == chs[i] ) {
					isMatch = true;
					break;
				}
				i++;
			}
			if( !isMatch ) 
				continue;

			ret = new BytePointer();
			ret.rawBuffer = this.rawBuffer;
			ret.position = n;
			return ret;			
		}
		return ret;
	}

	public BytePointer FindAny( string str ) {
		byte[] chs=System.Text.Encoding.Default.GetBytes(str);
		return this.FindAny( chs );
	}

	public BytePointer NextLine() {
		// After the first match, a CR is stepped past along with an LF directly after it, and any
		// other matched byte is stepped past alone. The result is the start of the next line, or
		// null if nothing matched.
		BytePointer ret= this.FindAny( hdrvvqk.zowyhdpz(22840) );
		if( ret == null ) {
			return null;
		}
		if( ret.Current == 0x0D ) {
			ret++;
			if( ret.Current == 0x0A )
				ret++;
		}
		else {
			ret++;
		}
		return ret;
	}

	public BytePointer FindLineBreak() {
		return this.FindAny(hdrvvqk.zowyhdpz(22791));
	}

	/// find the first empty line
	public BytePointer FindEmptyLine() {
		// Each pass skips one line break. The loop stops when the following line begins with CR or
		// LF, so the result points at that empty line. It returns null if the data runs out first.
		BytePointer ptr= this.Clone();
		do {
			ptr = ptr.FindLineBreak();
			if( ptr==null )
				return null;

			if( ptr.Current == 0x0D ) {
				ptr++;
				if( ptr.Current == 0x0A )
					ptr++;
			}
			else {
				ptr++;
			}
		} while( ptr.Current != 0x0D && ptr.Current != 0x0A );

		return ptr;
	}

	public BytePointer FindBodyStart() {
		BytePointer ptr= this.Clone();
		do {
			ptr = ptr.FindLineBreak();
			if( ptr==null )
				return null;

			if( ptr.Current == 0x0D ) {
				ptr++;
				if( ptr.Current == 0x0A )
					ptr++;
			}
			else {
				ptr++;
			}
		} while( ptr.Current != 0x0D && ptr.Current != 0x0A );

		// Steps over the empty line's own break, so the result is the first byte after it. If
		// FindLineBreak stops at the CR at index 4 of "A: b\r\n\r\nbody", the loop halts at 6 and
		// this returns 8.
		if( ptr.Current == 0x0D ) {
			ptr++;
			if( ptr.Current == 0x0A )
				ptr++;
		}
		else {
			ptr++;
		}

		return ptr;
	}

	public BytePointer FindHeaderEnd() {
		BytePointer ptr= this.Clone();
		BytePointer subBegin;
		do {
			ptr = ptr.FindLineBreak();
			if( ptr==null )
				return null;
			// Remembers where the last line break began. The result is therefore the break ending
			// the final header line, which is index 4 in the FindBodyStart example.
			subBegin = ptr.Clone();
			// find CR
			if( ptr.Current == 0x0D) {
				ptr++;
				// find LF
				if( ptr.Current == 0x0A )
					ptr++;
			}
			else {
				ptr++;
			}
		} while( ptr.Current != 0x0D && ptr.Current != 0x0A );

		return subBegin;
	}

	public static int Compare( BytePointer p1, string str ) {

		BytePointer p2 = (BytePointer)System.Text.Encoding.Default.GetBytes(str);
		return Compare(p1, p2);
	}

	public static int Compare( BytePointer p1, BytePointer p2 ) {
		BytePointer pCur,pTail;

		pCur=p1.Clone();
		pTail=p2.Clone();

		// Advances both pointers while their bytes match and p1 has more. Equal data of the same
		// length reaches the shared 0 at the end and returns 0.
		while( pCur.Current == pTail.Current && pCur.HasMore) {
			pCur++;
			pTail++;
		}

		if( pCur.Current == pTail.Current && pCur.IsEnd)
			return 0;

		if( pCur.HasMore && pTail.IsEnd)
			return -1;

		if( pTail.HasMore && pCur.IsEnd)
			return 1;

		// A larger byte in p1 gives -1 and a smaller one gives 1. For "abc" against "abd", 'c' is
		// below 'd', so the result is 1.
		if( pCur.Current>pTail.Current )
			return -1;
		else
			return 1;
	}

	public static int CompareNoCase( BytePointer p1, string str ) {

		BytePointer p2 = (BytePointer)System.Text.Encoding.Default.GetBytes(str);
		return CompareNoCase(p1, p2);
	}

	public static int CompareNoCase( BytePointer p1, BytePointer p2 ) {
		BytePointer pCur,pTail;

		pCur=p1.Clone();
		pTail=p2.Clone();

		while( pCur.CurrentLower == pTail.CurrentLower && pCur.HasMore) {
			pCur++;
			pTail++;
		}

		if( pCur.CurrentLower == pTail.CurrentLower && pCur.IsEnd)
			return 0;

		if( pCur.HasMore && pTail.IsEnd)
			return -1;

		if( pTail.HasMore && pCur.IsEnd)
			return 1;

		if( pCur.CurrentLower>pTail.CurrentLower )
			return -1;
		else
			return 1;
	}

	public static int CompareN( BytePointer p1, string str, int maxchar ) {

		BytePointer p2 = (BytePointer)System.Text.Encoding.Default.GetBytes(str);
		return CompareN(p1, p2, maxchar);
	}

	public static int CompareN( BytePointer p1, BytePointer p2, int maxchar ) {
		BytePointer pTail= null;
		int nMax=0;
		BytePointer pCur=p1.Clone();

		pTail=p2.Clone();
		// nMax counts the bytes matched so far, including the current one. For maxchar 2 with "ab"
		// against "ab...", the loop stops at nMax 2 on matching 'b' bytes and returns 0.
		nMax=1;
		while( pCur.Current == pTail.Current && pCur.HasMore && nMax<maxchar ) {
			pCur++;
			pTail++;
			nMax++;
		}

		if( pCur.Current == pTail.Current && nMax==maxchar)
			return 0;

		// Both reaching the end after more than one step counts as equal even when fewer than
		// maxchar bytes were compared.
		if( pCur.IsEnd && pTail.IsEnd && nMax>1)
			return 0;

		if( pCur.HasMore && pTail.IsEnd)
			return -1;

		if( pTail.HasMore && pCur.IsEnd)
			return 1;

		if( pCur.Current>pTail.Current )
			return -1;
		else
			return 1;
	}

	public static int CompareNNoCase( BytePointer p1, string str, int maxchar ) {

		BytePointer p2 = (BytePointer)System.Text.Encoding.Default.GetBytes(str);
		return CompareNNoCase(p1, p2, maxchar);
	}

	public static BytePointer Search( BytePointer hayStack, string needle )
	{
		BytePointer p2 = (BytePointer)System.Text.Encoding.Default.GetBytes(needle);
		BytePointer pCur=hayStack.Clone();
		// Tries the needle at every position using the needle's full length as maxchar. It returns
		// the first matching clone, or null once the end is reached.
		while( !pCur.IsEnd ) {
			if( CompareN( pCur, p2, p2.Remaining ) == 0 ) {
				return pCur;
			}
			pCur++;
		}		
		return null;
	}

	public static int CompareNNoCase( BytePointer p1, BytePointer p2, int maxchar ) {
		BytePointer pTail = null;
		int nMax=0;
		BytePointer pCur=p1.Clone();

		pTail=p2.Clone();
		nMax=1;
		while( pCur.CurrentLower == pTail.CurrentLower && pCur.HasMore && nMax<maxchar ) {
			pCur++;
			pTail++;
			nMax++;
		}

		if( pCur.CurrentLower == pTail.CurrentLower && nMax==maxchar)
			return 0;

		if( pCur.IsEnd && pTail.IsEnd && nMax>1)
			return 0;

		if( pCur.HasMore && pTail.IsEnd)
			return -1;

		if( pTail.HasMore && pCur.IsEnd==true)
			return 1;

		if( pCur.CurrentLower>pTail.CurrentLower )
			return -1;
		else
			return 1;
	}

	public override string ToString() {
		// Decodes from the position to the end with Encoding.Default.
		return System.Text.Encoding.Default.GetString( this.rawBuffer, this.position, this.Remaining );
	}

	
	internal void SetByte( byte ch ) {
		// Writes into the shared array, so every pointer built on it sees the new byte.
		this.rawBuffer[ this.position ] = ch;
	}

	public string GetString( int size ) {
		if( (this.rawBuffer.Length - this.position) < size ) {
			size = this.rawBuffer.Length - this.position;
		}			
		return System.Text.Encoding.Default.GetString( this.rawBuffer, this.position, size );
	}
}
}
