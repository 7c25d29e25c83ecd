/// <summary>
/// Keeps a session log in an in-memory StringBuilder and, when LogFileName is set, appends the same
/// text to that file. Each public write method formats its text, mostly with a timestamp from
/// FormatTime, and passes it to WriteText. WriteText encodes the text as UTF-8 and hands it to
/// WriteBytes. WriteBytes does the shared work under a lock on the instance and adds a line ending
/// when the text lacks one, so buffer and file stay in step. BeginSession resets the buffer and
/// writes a separator and a dated header; the buffer can be read, measured or cleared without
/// touching the file.
/// </summary>
internal class SessionLogger
{
    /// <summary>
    /// Null or empty means logging to the buffer only; WriteBytes checks this on every write.
    /// </summary>
    private string _logFileName = "";
    private System.Text.StringBuilder _buffer = new System.Text.StringBuilder();

    public SessionLogger()
    {
    }

    public string LogFileName
    {
        get
        {
            return _logFileName;
        }
        set
        {
            _logFileName = value;
        }
    }

    // clear log
    public void BeginSession()
    {
        lock (this)
        {
            // The buffer is replaced only when it holds text. The log file is never truncated, so
            // a new session is appended after earlier ones.
            if (_buffer.Length > 0)
                _buffer = new System.Text.StringBuilder();
        }

        WriteSeparator();

        // The session header carries the full date and time, unlike the time-only stamps of the
        // other write methods.
        WriteText(string.Format(xwdievd.zyxyxwot(27284), 
            FormatTime(false)));
    }

    // Write connect information
    public void WriteConnect(string text)
    {
        WriteText(string.Format(xwdievd.zyxyxwot(27225), 
            FormatTime(true), text.Trim()));
    }

    // Write end of connection information
    public void WriteDisconnect(string text)
    {
        WriteText(string.Format(xwdievd.zyxyxwot(27186), 
            FormatTime(true), text.Trim()));
    }

    // Write the official server response string
    public void WriteResponse(string text)
    {
        WriteText(text);
    }

    // Write the server request string
    public void WriteRequest(string text)
    {
        // Requests are framed by separators above and below, while WriteResponse writes its text
        // raw with no timestamp.
        WriteSeparator();
        WriteText(text);
        WriteSeparator();
    }

    // write text into local buffer and log file
    public void WriteInfo(string text)
    {
        WriteText(string.Format(xwdievd.zyxyxwot(27175), FormatTime(true), text));
    }

    public void WriteMessage(string text)
    {
        WriteText(string.Format(xwdievd.zyxyxwot(27155), FormatTime(true), text));
    }

    // write header information
    public void WriteLines(string[] lines)
    {
        // A single line gets its own timestamped format. Otherwise a timestamp header is followed
        // by all lines concatenated with nothing added between them, and an empty array writes
        // just the header.
        if (lines.Length == 1)
        {
            WriteText(string.Format(xwdievd.zyxyxwot(27684), FormatTime(true), lines[0]));
            return;
        }

        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

        stringBuilder.Append(string.Format(xwdievd.zyxyxwot(28137), 
            FormatTime(true)));

        for (int i = 0; i < lines.Length; i++)
        {
            stringBuilder.Append(lines[i]);
        }

        WriteText(stringBuilder.ToString());
    }

    private void WriteSeparator()
    {
        // 0x4c is 76, so the separator is a line of 76 equals signs.
        string separator = new string('=', 0x4c);

        this.WriteText(separator);
    }

    private static string FormatTime(bool timeOnly)
    {
        // Uses local time: the time-only form takes hour, minute, second and millisecond, and the
        // full form adds year, month and day.
        System.DateTime now = System.DateTime.Now;
        if (timeOnly)
            return string.Format(xwdievd.zyxyxwot(28113)
                , now.Hour, now.Minute
                , now.Second, now.Millisecond);
        else
            return string.Format(xwdievd.zyxyxwot(25808)
                , now.Year, now.Month, now.Day, now.Hour
                , now.Minute, now.Second, now.Millisecond);
    }

    // Local log file
    private void WriteText(string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        WriteBytes(bytes, 0, bytes.Length);
    }

    // Local log file
    private void WriteBytes(byte[] data, int offset, int count)
    {
        // Zero bytes write nothing, which also keeps the last-byte checks below from indexing
        // before offset.
        if (count == 0)
            return;

        lock (this)
        {
            _buffer.Append(System.Text.Encoding.UTF8.GetString(data, offset, count));
            // A missing final line feed (0x0A) is supplied: the buffer gets a looked-up piece and
            // the file gets CR LF. Text ending in 'K' gets the extra ending; text ending in a line
            // feed does not.
            if (data[offset + count - 1] != 0xa)
                _buffer.Append(xwdievd.zyxyxwot(25726));

            if (string.IsNullOrEmpty(LogFileName))
                return;

            // The file is opened and closed on every write; OpenOrCreate plus a seek to the end
            // appends, creating the file when absent.
            using (System.IO.FileStream fileStream = new System.IO.FileStream(LogFileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
            {
                fileStream.Seek(0L, System.IO.SeekOrigin.End);
                fileStream.Write(data, offset, count);
                if (data[offset + count - 1] != 0xa)
                {
                    fileStream.Write(new byte[]
                    {
                        0xd,
                        0xa
                    }, 0, 0x2);
                }

                fileStream.Close();
            }
        }
    }

    public int BufferLength
    {
        get
        {
            lock (this)
            {
                return _buffer.Length;
            }
        }
    }

    public void ClearBuffer()
    {
        lock (this)
        {
            // Only the in-memory buffer is dropped; text already written to LogFileName stays.
            _buffer = new System.Text.StringBuilder();
        }
    }

    public string GetBufferText()
    {
        lock (this)
        {
            // Returns a copy taken under the lock, so later writes do not change it.
            return _buffer.ToString();
        }
    }
}
