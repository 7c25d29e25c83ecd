/*
 * Splits a raw header block into HeaderItem entries. A line feed ends a field unless the next byte
 * is a space or tab, so folded lines stay in one segment, and TryParseHeader splits each segment
 * into key and value.
 */
using EASendMail;
internal sealed class HeaderParser
{
	public static HeaderCollection Parse(byte[] buffer, int offset, int count)
	{
		var lines = new HeaderCollection();
		int end, begin;
		zwcymdry str;
		HeaderItem item;
		HeaderItem item2;

		end = offset + count;
		begin = offset;

		while (offset < end)
		{
			if (buffer[offset++] == 10 /* \n */)
			{
				if (offset < end)
				{
					if (buffer[offset] == 32 /* space */)
					{
						continue;
					}

					if (buffer[offset] == 9 /* \t */)
						continue;
				}

				str = new zwcymdry(buffer, begin, offset - begin);
				begin = offset;

				// A blank line ends the header block. Setting begin to end also skips the
				// trailing-field step below.
				if (zwcymdry.zvnkelkc(str))
				{
					offset = end;
					begin = end;
					break;
				}

				if (TryParseHeader(str, out item))
				{
					lines.Add(item);
				}
			}
		}

		// Bytes after the last line feed form a final field when no blank line was seen.
		if (begin < end)
		{
			str = new zwcymdry(buffer, begin, end - begin);

			if (TryParseHeader(str, out item2))
			{
				lines.Add(item2);
			}
		}

		return lines;
	}

	private static bool TryParseHeader(zwcymdry line, out HeaderItem item)
	{
		int i = 0;
		item = null;

		i = line.zvnkelkr(58 /* : */);
		// Segments with no colon or with an empty key are dropped, and parsing goes on with the
		// next segment.
		if (i == -1)
		{
			return false;
		}

		zwcymdry key = line.zvnkelld(0, i).zvnkeljy();
		zwcymdry value = line.zvnkellc(i + 1).zvnkeljy();

		if (key.zmjxdiqt == 0)
		{
			return false;
		}

		item = new HeaderItem(key.ToString(), value.ToString());

		return true;
	}
}
