/// <summary>
/// Keeps session log text in an in-memory buffer and also appends every write to a file when
/// LogFilePath is set. The public log methods add a timestamp to the text and route it through
/// WriteText to WriteBytes, which appends to both targets while holding a lock on the instance. If
/// the text does not end in a newline byte, a line ending is added. BeginSession resets the buffer
/// and writes a header, and Length, Clear and GetText use the same lock.
/// </summary>
internal class MailLogger
{
    /// <summary>
    /// An empty or null path makes WriteBytes keep output in memory only.
    /// </summary>
    private string logFilePath = "";
    private System.Text.StringBuilder logBuffer = new System.Text.StringBuilder();

    public MailLogger()
    {
    }

    public string LogFilePath
    {
        get
        {
            return logFilePath;
        }
        set
        {
            logFilePath = value;
        }
    }

    /// <summary>
    /// Replaces the buffer only when it holds text, then writes a separator and a full date-time
    /// header. These writes happen after the lock is released.
    /// </summary>
    public void BeginSession()
    {
        lock (this)
        {
            if(logBuffer.Length > 0)
            {
                logBuffer = new System.Text.StringBuilder();
            }
        }

        WriteSeparator();
        WriteText(string.Format(kquxusl.zteftmvp(21500),FormatTimestamp(false)));
    }

    public void LogCommand(string text)
    {
        // Command and reply text is trimmed, while info and error text is logged as given.
        WriteText(string.Format(kquxusl.zteftmvp(21305),FormatTimestamp(true),text.Trim()));
    }

    public void LogReply(string text)
    {
        WriteText(string.Format(kquxusl.zteftmvp(21325),FormatTimestamp(true),text.Trim()));
    }

    public void LogRaw(string text)
    {
        WriteText(text);
    }

    public void LogSection(string text)
    {
        WriteSeparator();
        WriteText(text);
        WriteSeparator();
    }

    public void LogInfo(string text)
    {
        WriteText(string.Format(kquxusl.zteftmvp(21363),FormatTimestamp(true),text));
    }

    public void LogError(string text)
    {
        WriteText(string.Format(kquxusl.zteftmvp(21138),FormatTimestamp(true),text));
    }

    /// <summary>
    /// A single line uses the one-line format. Any other count, including zero, writes a
    /// timestamped header followed by the lines concatenated with no separators, so multi-line
    /// input must carry its own line endings.
    /// </summary>
    public void LogLines(string[] lines)
    {
        if( lines.Length == 1)
        {
            WriteText(string.Format(kquxusl.zteftmvp(21170),FormatTimestamp(true),lines[0]));
        }
        else
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(string.Format(kquxusl.zteftmvp(21198),FormatTimestamp(true)));
            for(int i = 0; i < lines.Length; i++)
            {
                stringBuilder.Append(lines[i]);
            }

            WriteText(stringBuilder.ToString());
        }
    }

    private void WriteSeparator()
    {
        // The separator is 76 '=' characters.
        string text = new string('=',76);
        WriteText(text);
    }

    /// <summary>
    /// Uses local time, with hour, minute, second and millisecond when timeOnly is set, and the
    /// year, month and day added otherwise.
    /// </summary>
    private static string FormatTimestamp(bool timeOnly)
    {
        System.DateTime now = System.DateTime.Now;
        if( timeOnly )
        {
            return string.Format(kquxusl.zteftmvp(21208),now.Hour,now.Minute,now.Second,now.Millisecond);
        }

        return string.Format(kquxusl.zteftmvp(21223),now.Year,now.Month,now.Day,now.Hour,now.Minute,now.Second,now.Millisecond);
    }

    private void WriteText(string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        WriteBytes(bytes,0,bytes.Length);
    }

    private void WriteBytes(byte[] data,int offset,int count)
    {
        // Returning on zero count also keeps data[offset + count - 1] inside the array.
        if(count == 0 )
        {
            return;
        }

        lock (this)
        {
            logBuffer.Append(System.Text.Encoding.UTF8.GetString(data,offset,count));
            // Byte 10 is the line feed, so "250 OK\r\n" gets nothing added while "EHLO x" gets a
            // line ending in both the buffer and the file.
            if( data[offset + count - 1] != 10 )
            {
                logBuffer.Append(kquxusl.zteftmvp(21035));
            }

            if( string.IsNullOrEmpty(LogFilePath) )
            { 
                return;
            }

            // OpenOrCreate followed by a seek to the end appends to the file. The file is opened
            // and closed on each write inside the lock, so writes from one instance never
            // interleave.
            using(System.IO.FileStream fileStream = new System.IO.FileStream(LogFilePath,System.IO.FileMode.OpenOrCreate,System.IO.FileAccess.ReadWrite))
            {
                fileStream.Seek(0L,System.IO.SeekOrigin.End);
                fileStream.Write(data,offset,count);
                if( data[offset + count - 1] != 10 )
                {
                    fileStream.Write(new byte[]{13,10},0,2);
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
                return logBuffer.Length;
            }
        }
    }

    /// <summary>
    /// Only the buffer is reset; the log file is left untouched.
    /// </summary>
    public void Clear()
    {
        lock (this)
        {
            logBuffer = new System.Text.StringBuilder();
        }
    }

    public string GetText()
    {
        lock (this)
        {
            return logBuffer.ToString();
        }
    }
}
