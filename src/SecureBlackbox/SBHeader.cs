/*
 * Splits a raw header block into name/value items, joining lines that start with a space or tab to
 * the previous item and stopping at a blank line.
 */
using System;
using SecureBlackbox;
using EASendMail;

namespace SecureBlackbox
{
	internal sealed class SBHeader
	{
		public static HeaderCollection Parse(byte[] data, int ofs, int count)
		{
			int end = ofs + count;
			int item_start = ofs;
			SBStringPtr h = null;
			HeaderCollection res = new HeaderCollection();

			while (ofs < end)
			{
				if (data[ofs++] != '\n')
					continue;

				// A following space or tab continues the current item, so its slice keeps growing.
				if (
					ofs < end &&
					(data[ofs] == ' ' || data[ofs] == '\t'))
					continue;

				h = new SBStringPtr(data, item_start, ofs - item_start);
				item_start = ofs;

				// a blank line ends the header block
				if (SBStringPtr.IsBlank(h))
				{
					ofs = end;
					item_start = end;
					break;
				}

				HeaderItem item;
				if (ParseItem(h, out item))
					res.Add(item);
			}

			// Whatever remains without a closing newline becomes the last item.
			if (item_start < end)
			{
				HeaderItem item;
				if (ParseItem(new SBStringPtr(data, item_start, end - item_start), out item))
					res.Add(item);
			}

			return res;
		}

		static bool ParseItem(SBStringPtr s, out HeaderItem item)
		{
			item = null;
			// Splits at the first colon, so "Subject: a:b" yields name Subject and value a:b; a
			// line with no colon or an empty name is dropped.
			int separator = s.IndexOf(':');

			if (separator == -1)
				return false;

			SBStringPtr name = s.Substring(0, separator).Trim();
			SBStringPtr value = s.Substring(separator + 1).Trim();

			if (name.Length == 0)
				return false;

			item = new HeaderItem(name.ToString(), value.ToString());
			return true;
		} // ParseItem

	}
}
