/*
 * Keeps a text log of a mail session in a StringBuilder and, when LogFilePath is set, appends the
 * same text to that file. Every public writer formats its text, often with a timestamp from
 * GetTimestamp, and passes it through WriteText into WriteBytes, which is the only place that adds
 * to the buffer and the file. WriteBytes ends each entry with a line break, adding a terminator
 * when the bytes do not already end in a line feed. The buffer is guarded by lock(this), and
 * BeginLog, Clear, Length and GetContent replace or read it under the same lock.
 */
using System;
using System.Text;
using System.IO;

/// <summary>
/// Session log kept in memory and optionally appended to a file.
/// </summary>
class SessionLog
{
    /// <summary>
    /// An empty path means memory-only logging, because WriteBytes skips the file whenever this
    /// value is null or empty.
    /// </summary>
    String logFilePath = "";

    private StringBuilder logBuffer = new StringBuilder();

    public SessionLog()
    {

    }

    /// <summary>
    /// Log file path
    /// </summary>
    public String LogFilePath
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
    /// Begin log with separator line.
    /// </summary>
    public void BeginLog()
    {
        // An existing buffer is discarded so each session starts empty in memory. The file is not
        // truncated, so earlier sessions stay in it. The lock is released before the separator and
        // header are written.
        lock (this)
        {
            if (logBuffer.Length > 0)
            {
                logBuffer = new StringBuilder();
            }
        }
        WriteSeparator();

        WriteText(String.Format(
                                kfkkeru.zkqothuf(39173),
                                GetTimestamp(false)));
    }

    /// <summary>
    /// Write client command into log.
    /// </summary>
    public void WriteClientCommand(String command)
    {
        // Trim removes leading and trailing whitespace, such as a trailing CRLF, so the entry's
        // line ending comes only from WriteBytes.
        WriteText(String.Format(
                                kfkkeru.zkqothuf(39601),
                                GetTimestamp(true),
                                command.Trim()));
    }

    /// <summary>
    /// Write server returned into log.
    /// </summary>
    public void WriteServerResponse(String response)
    {
		WriteText(String.Format( 
									kfkkeru.zkqothuf(39652),
                                    GetTimestamp(true), 
                                    response.Trim())
                );
    }

    /// <summary>
    /// Write string into log.
    /// </summary>
    public void Write(String text)
    {
        WriteText(text);
    }

    /// <summary>
    /// Write string into log between separator lines.
    /// </summary>
    public void WriteSection(String text)
    {
        WriteSeparator();
        WriteText(text);
        WriteSeparator();
    }

    /// <summary>
    /// Write string into log with timestamp.
    /// </summary>
    public void WriteWithTime(String text)
    {
        WriteText(String.Format(
                                kfkkeru.zkqothuf(33954),
                                GetTimestamp(true), 
                                text
                                ));
    }

    /// <summary>
    /// Write info string into log with timestamp.
    /// </summary>
    public void WriteInfo(String text)
    {
        WriteText(String.Format(
                                kfkkeru.zkqothuf(33154),
                                GetTimestamp(true), 
                                text));
    }

    /// <summary>
    /// Write array into log.
    /// </summary>
    public void WriteArray(String[] items)
    {
        // A single item is written with a one-item format on the timestamp line. Otherwise the
        // items are concatenated after a header with nothing between them, and an empty array
        // writes just the header.
        if (items.Length == 1)
        {
            WriteText(String.Format(
                                    kfkkeru.zkqothuf(33246),
                                    GetTimestamp(true), 
                                    items[0]));
            return;
        }

        StringBuilder builder = new StringBuilder();
        builder.Append(
                        String.Format(
                                        kfkkeru.zkqothuf(33258),
                                        GetTimestamp(true)));

        for (int i = 0; i < items.Length; i++)
        {
            builder.Append(items[i]);
        }

        WriteText(builder.ToString());
    }

    private void WriteSeparator()
    {
        // Seventy-six '=' characters form the rule that is written at BeginLog and before and
        // after each WriteSection text.
        String separator = new String('=', 76);
        WriteText(separator);
    }

    /// <summary>
    /// With timeOnly, four values (hour, minute, second, millisecond) go to one format; otherwise
    /// seven values, starting with year, month and day, go to another. Both read local time from
    /// DateTime.Now.
    /// </summary>
    private static String GetTimestamp(bool timeOnly)
    {
        DateTime now = DateTime.Now;

        if (timeOnly == true)
        {
            return String.Format(
                                kfkkeru.zkqothuf(33277),
                                    now.Hour, now.Minute, now.Second, now.Millisecond);
        }
        else
        {
            return String.Format(
                                    kfkkeru.zkqothuf(33472),
                                    now.Year, now.Month, now.Day,
                                    now.Hour, now.Minute, now.Second, now.Millisecond);
        }
    }

    private void WriteText(String text)
    {
        // Text is UTF-8 encoded so the same bytes can go to the file unchanged, and WriteBytes
        // decodes them back for the in-memory buffer.
        byte[] buf = UTF8Encoding.UTF8.GetBytes(text);
        WriteBytes(buf, 0, buf.Length);
    }

    private void WriteBytes(byte[] buffer, int offset, int count)
    {
        // Besides skipping empty writes, this return keeps buffer[offset + count - 1] from reading
        // index offset - 1.
        if (count == 0)
        { 
            return; 
        }

        lock (this)
        {

            while (true)
            {
                // 0x0A is a line feed. For "abc" the last byte is 0x63, so the memory copy gets a
                // looked-up terminator and the file gets CR LF (13, 10). Text that already ends in
                // "\n" is stored as is.
                if (buffer[offset + count - 1] != 0x0A)
                {
                    logBuffer.Append(Encoding.UTF8.GetString(buffer, offset, count));
                    logBuffer.Append(kfkkeru.zkqothuf(33529));
                }
                else
                {
                    logBuffer.Append(Encoding.UTF8.GetString(buffer, offset, count));
                }

                if (!String.IsNullOrEmpty(LogFilePath))
                {
                    // The file is opened on every write. OpenOrCreate creates it if it is missing,
                    // and the seek to End makes each write an append after existing content.
                    using (FileStream stream = new FileStream(LogFilePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                    {
                        stream.Seek(0, System.IO.SeekOrigin.End);
                        if (buffer[offset + count - 1] != 0x0A)
                        {
                            stream.Write(buffer, offset, count);

                            byte[] temp = new byte[2];
                            temp[0] = 13;
                            temp[1] = 10;
                            stream.Write(temp, 0, 2);
                        }
                        else
                        {
                            stream.Write(buffer, offset, count);
                        }
                        stream.Close();
                    }
                }
                break;

            }
        }
    }

    /// <summary>
    /// Get the length of log
    /// </summary>
    public int Length
    {
        get
        {
            // The count is in characters of the in-memory log, not bytes written to the file.
            lock (this)
            {
                return logBuffer.Length;
            }
        }
    }

    /// <summary>
    /// Clear log
    /// </summary>
    public void Clear()
    {
        lock (this)
        {
            // Only the in-memory log is reset; the file keeps everything already appended to it.
            logBuffer = new StringBuilder();
        }
    }

    /// <summary>
    /// Get the content of log
    /// </summary>
    public String GetContent()
    {
        lock (this)
        {
            // Returns a snapshot string, so later writes do not change what the caller holds.
            return logBuffer.ToString();
        }
    }

}
