/// <summary>
/// Keeps a text log of a mail session in an in-memory buffer and, when LogPath is set, appends the
/// same bytes to that file. Public write methods format a message, mostly with a FormatTimestamp
/// prefix, and pass it through WriteText to WriteBytes. WriteBytes alone touches the buffer and the
/// file, under a lock on the instance. Start clears the buffer and writes a separator and a dated
/// header to open a session.
/// </summary>
internal class MailLog
{
	/// <summary>
	/// An empty or null path turns off file output; the buffer is still filled.
	/// </summary>
	private string _logPath = "";

	private System.Text.StringBuilder _buffer = new System.Text.StringBuilder();

	public string LogPath
	{
		get
		{
			return _logPath;
		}
		set
		{
			_logPath = value;
		}
	}

	public void Start()
	{
		// The lock covers only the reset; the separator and header follow in later, separately
		// locked calls.
		lock (this)
		{
			if (_buffer.Length > 0)
			{
				_buffer = new System.Text.StringBuilder();
			}
		}
		WriteSeparator();
		WriteText(string.Format(dbwwhdx.zwpxxbil(28136), FormatTimestamp(shortForm: false)));
	}

	/// <summary>
	/// Command and response text is trimmed; info and notice text is written as given.
	/// </summary>
	public void WriteCommand(string text)
	{
		WriteText(string.Format(dbwwhdx.zwpxxbil(29490), FormatTimestamp(shortForm: true), text.Trim()));
	}

	public void WriteResponse(string text)
	{
		WriteText(string.Format(dbwwhdx.zwpxxbil(31203), FormatTimestamp(shortForm: true), text.Trim()));
	}

	public void WriteRaw(string text)
	{
		WriteText(text);
	}

	public void WriteBlock(string text)
	{
		WriteSeparator();
		WriteText(text);
		WriteSeparator();
	}

	public void WriteInfo(string text)
	{
		WriteText(string.Format(dbwwhdx.zwpxxbil(31108), FormatTimestamp(shortForm: true), text));
	}

	public void WriteNotice(string text)
	{
		WriteText(string.Format(dbwwhdx.zwpxxbil(31120), FormatTimestamp(shortForm: true), text));
	}

	/// <summary>
	/// A single line uses its own format. Otherwise a timed header is followed by all lines joined
	/// with nothing between them, so any line breaks must already be in the strings. An empty array
	/// writes only the header.
	/// </summary>
	public void WriteLines(string[] lines)
	{
		if (lines.Length == 1)
		{
			WriteText(string.Format(dbwwhdx.zwpxxbil(31139), FormatTimestamp(shortForm: true), lines[0]));
			return;
		}
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(string.Format(dbwwhdx.zwpxxbil(31167), FormatTimestamp(shortForm: true)));
		for (int i = 0; i < lines.Length; i++)
		{
			stringBuilder.Append(lines[i]);
		}
		WriteText(stringBuilder.ToString());
	}

	private void WriteSeparator()
	{
		string text = new string('=', 76);
		WriteText(text);
	}

	/// <summary>
	/// Uses local time. The short form holds the time of day with milliseconds; the long form adds
	/// the date.
	/// </summary>
	private static string FormatTimestamp(bool shortForm)
	{
		System.DateTime now = System.DateTime.Now;
		if (shortForm)
		{
			return string.Format(dbwwhdx.zwpxxbil(31157), now.Hour, now.Minute, now.Second, now.Millisecond);
		}
		return string.Format(dbwwhdx.zwpxxbil(30991), now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
	}

	private void WriteText(string text)
	{
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
		WriteBytes(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// A zero count returns before locking, so empty text leaves both the buffer and the file
	/// untouched.
	/// </summary>
	private void WriteBytes(byte[] data, int offset, int count)
	{
		if (count == 0)
		{
			return;
		}
		lock (this)
		{
			_buffer.Append(System.Text.Encoding.UTF8.GetString(data, offset, count));
			// When the last byte is not 10 (line feed), the buffer gets a fetched fragment and the
			// file gets bytes 13, 10.
			if (data[offset + count - 1] != 10)
			{
				_buffer.Append(dbwwhdx.zwpxxbil(31027));
			}
			if (string.IsNullOrEmpty(LogPath))
			{
				return;
			}
			// OpenOrCreate plus a seek to the end keeps existing content and appends. The file is
			// reopened for every entry while the lock is held.
			using (System.IO.FileStream fileStream = new System.IO.FileStream(LogPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
			{
				fileStream.Seek(0L, System.IO.SeekOrigin.End);
				fileStream.Write(data, offset, count);
				if (data[offset + count - 1] != 10)
				{
					fileStream.Write(new byte[2] { 13, 10 }, 0, 2);
				}
				fileStream.Close();
			}
		}
	}

	/// <summary>
	/// Counts characters in the buffer, not bytes written to the file.
	/// </summary>
	public int Length
	{
		get
		{
			lock (this)
			{
				return _buffer.Length;
			}
		}
	}

	/// <summary>
	/// Empties only the buffer; the file at LogPath is left as it is.
	/// </summary>
	public void Clear()
	{
		lock (this)
		{
			_buffer = new System.Text.StringBuilder();
		}
	}

	public string GetText()
	{
		lock (this)
		{
			return _buffer.ToString();
		}
	}
}
