/// <summary>
/// Pairs a start offset with a length to mark a span of bytes.
/// </summary>
internal struct ByteRange
{
	public int Offset;

	public int Length;
}
