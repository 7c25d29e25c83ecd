/// <summary>
/// Collects timestamped log entries in an in-memory buffer and, when LogFilePath is set, appends
/// the same bytes to that file. Every public writer formats its entry and passes it through
/// WriteText, which encodes it to UTF-8, and then WriteBytes, which appends it to the buffer and
/// the file while holding a lock on the instance. WriteBytes adds CRLF when an entry does not end
/// in a line feed. Begin empties the buffer and writes a separator and a header line. Length, Clear
/// and GetText read or reset the buffer under the same lock.
/// </summary>
internal class SessionLog
{
	private string _logFilePath = "";

	private System.Text.StringBuilder _buffer = new System.Text.StringBuilder();

	public string LogFilePath
	{
		get
		{
			return this._logFilePath;
		}
		set
		{
			this._logFilePath = value;
		}
	}

	public void Begin()
	{
		lock (this)
		{
			if (this._buffer.Length > 0)
			{
				this._buffer = new System.Text.StringBuilder();
			}
		}
		this.WriteSeparator();
		// The header uses the full date-and-time form. Only the buffer was emptied; the file is
		// appended to, so earlier sessions stay in it.
		this.WriteText(string.Format("#Version: 7.9.2.7 - {0}\r\n", SessionLog.FormatTimestamp(false)));
	}

	public void WriteVerbose(string message)
	{
		this.WriteText(string.Format("[{0}:Verbose] {1}\r\n", SessionLog.FormatTimestamp(true), message.Trim()));
	}

	public void WriteException(string message)
	{
		this.WriteText(string.Format("{0}[Exception] {1}\r\n", SessionLog.FormatTimestamp(true), message.Trim()));
	}

	public void WriteRaw(string message)
	{
		this.WriteText(message);
	}

	public void WriteSection(string message)
	{
		this.WriteSeparator();
		this.WriteText(message);
		this.WriteSeparator();
	}

	public void WriteClient(string message)
	{
		this.WriteText(string.Format("[{0}:C] {1}", SessionLog.FormatTimestamp(true), message));
	}

	public void WriteServer(string message)
	{
		// Server text starts on the line after the timestamp, unlike client entries, which share
		// the timestamp's line.
		this.WriteText(string.Format("[{0}:S]\r\n{1}", SessionLog.FormatTimestamp(true), message));
	}

	public void WriteServerLines(string[] lines)
	{
		// A single line stays on the timestamp's line. Otherwise the lines go under a header line
		// and are joined as given, so each must carry its own line break; an empty array writes
		// only the header.
		if (lines.Length == 1)
		{
			this.WriteText(string.Format("[{0}:S] {1}", SessionLog.FormatTimestamp(true), lines[0]));
			return;
		}
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(string.Format("[{0}:S]\r\n", SessionLog.FormatTimestamp(true)));
		for (int index = 0; index < lines.Length; index++)
		{
			stringBuilder.Append(lines[index]);
		}
		this.WriteText(stringBuilder.ToString());
	}

	private void WriteSeparator()
	{
		this.WriteText(new string('=', 76));
	}

	private static string FormatTimestamp(bool timeOnly)
	{
		System.DateTime now = System.DateTime.Now;
		if (timeOnly)
		{
			// For example, 9:05:03.042 gives "09:05:03:042", with the milliseconds after a colon,
			// not a dot.
			return string.Format("{0:00}:{1:00}:{2:00}:{3:000}", new object[]
			{
				now.Hour,
				now.Minute,
				now.Second,
				now.Millisecond
			});
		}
		return string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}:{6:000}", new object[]
		{
			now.Year,
			now.Month,
			now.Day,
			now.Hour,
			now.Minute,
			now.Second,
			now.Millisecond
		});
	}

	private void WriteText(string text)
	{
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
		this.WriteBytes(bytes, 0, bytes.Length);
	}

	private void WriteBytes(byte[] data, int offset, int count)
	{
		// Returning on empty input keeps the last-byte checks below from reading data[offset - 1].
		if (count == 0)
		{
			return;
		}
		lock (this)
		{
			this._buffer.Append(System.Text.Encoding.UTF8.GetString(data, offset, count));
			// Byte 10 is the line feed. An entry ending in "\n" gets nothing added; any other
			// entry gets CRLF in both the buffer and the file, so each entry ends its own line.
			if (data[offset + count - 1] != 10)
			{
				this._buffer.Append("\r\n");
			}
			if (!string.IsNullOrEmpty(this.LogFilePath))
			{
				// OpenOrCreate followed by a seek to the end appends. The file is opened and
				// closed for each entry, so no handle is held between writes.
				System.IO.FileStream fileStream = new System.IO.FileStream(this.LogFilePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
				try
				{
					fileStream.Seek(0L, System.IO.SeekOrigin.End);
					fileStream.Write(data, offset, count);
					if (data[offset + count - 1] != 10)
					{
						fileStream.Write(new byte[]
						{
							13,
							10
						}, 0, 2);
					}
					fileStream.Close();
				}
				finally
				{
					if (fileStream != null)
					{
						fileStream.Dispose();
					}
				}
			}
		}
	}

	public int Length
	{
		get
		{
			lock (this)
			{
				return this._buffer.Length;
			}
		}
	}

	public void Clear()
	{
		lock (this)
		{
			this._buffer = new System.Text.StringBuilder();
		}
	}

	public string GetText()
	{
		lock (this)
		{
			return this._buffer.ToString();
		}
	}
}
