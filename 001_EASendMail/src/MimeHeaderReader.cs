/// <summary>
/// Reads the header field at a given index of a header block: the GetHeader of the util class
/// (EASendMail/MailHelper.cs, not built: core writes EmailUtil from its callers), under the name
/// DkimSigner.3.cs calls, on BytePointer.3.cs. end is the offset just past the raw field value.
/// </summary>
internal static class MimeHeaderReader
{
	public static bool ReadField(BytePointer source, ref string name, ref string value, int index, ref int end)
	{
		int count = 0;
		bool first = true;
		BytePointer current = source.Clone();
		value = "";
		name = "";
		if (current.IsNull())
		{
			return false;
		}
		if (current.Length == 0)
		{
			return false;
		}
		while (true)
		{
			if (!first)
			{
				if (current.IsEnd)
				{
					return false;
				}
				current = current.Find(10);
				if (current == null)
				{
					return false;
				}
			}
			first = false;
			if (current.Current == 10)
			{
				current++;
				// A line starting with space or tab is a continuation of the previous field,
				// so it is not read as a new field.
				if (current.Current == 32 || current.Current == 9)
				{
					continue;
				}
				// A blank line ends the header block, so fields after it are never returned.
				if (BytePointer.Compare(current, "\r\n", "\r\n".Length) == 0)
				{
					return false;
				}
			}
			BytePointer colon = current.Find(58);
			if (colon == null)
			{
				current++;
				continue;
			}
			name = current.GetString(colon - current);
			current = colon.Clone();
			if (current.Current != 58)
			{
				continue;
			}
			current++;
			if (count == index)
			{
				break;
			}
			count++;
		}
		BytePointer line = current.Clone();
		while (true)
		{
			BytePointer next = line.Find(10);
			if (next == null)
			{
				value = current.ToString();
				break;
			}
			next++;
			// The value takes in each following line that starts with space or tab, keeping
			// folded fields whole.
			if (next.Current != 32 && next.Current != 9)
			{
				value = current.GetString(next - current);
				break;
			}
			line = next.Clone();
		}
		end = current - source + value.Length;
		name = name.Trim("\r\n\t ".ToCharArray());
		value = value.Trim("\r\n\t ".ToCharArray());
		return true;
	}
}
