using System;
using System.Collections;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// The header fields of a MIME part in the order they were added. Names compare ignoring case.
	/// </summary>
	public sealed class HeaderCollection : ArrayList
	{
		public HeaderCollection()
		{
		}

		public int Add(HeaderItem item)
		{
			return base.Add(item);
		}

		/// <summary>
		/// The value of the first field with this name, or "" when there is none.
		/// </summary>
		public string GetValueOfKey(string key)
		{
			foreach (HeaderItem item in this)
			{
				if (string.Compare(item.HeaderKey, key, true) == 0)
				{
					return item.HeaderValue;
				}
			}
			return "";
		}

		/// <summary>
		/// Removes every field with this name.
		/// </summary>
		public void RemoveKey(string key)
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				if (string.Compare(((HeaderItem)this[i]).HeaderKey, key, true) == 0)
				{
					RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Puts the item in place of the first field with its name (later ones are removed), or
		/// adds it at the end.
		/// </summary>
		public void ReplaceHeader(HeaderItem item)
		{
			int index = -1;
			for (int i = 0; i < Count; i++)
			{
				if (string.Compare(((HeaderItem)this[i]).HeaderKey, item.HeaderKey, true) == 0)
				{
					index = i;
					break;
				}
			}
			if (index == -1)
			{
				Add(item);
				return;
			}
			RemoveKey(item.HeaderKey);
			Insert(index, item);
		}

		/// <summary>
		/// Replaces from a raw "Name: value" line; a line without ':' is ignored.
		/// </summary>
		public void ReplaceHeader(string header)
		{
			int pos = header.IndexOf(':');
			if (pos <= 0)
			{
				return;
			}
			ReplaceHeader(new HeaderItem(header.Substring(0, pos).Trim(), header.Substring(pos + 1).Trim()));
		}

		/// <summary>
		/// "Name: value" lines, each ended by a line break; fields with an empty value are not
		/// written.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (HeaderItem item in this)
			{
				if (item.HeaderValue.Length == 0)
				{
					continue;
				}
				sb.Append(item.HeaderKey).Append(": ").Append(item.HeaderValue).Append(MailHelper.NewLine);
			}
			return sb.ToString();
		}
	}
}
