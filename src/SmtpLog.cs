/// <summary>
/// Keeps an in-memory log of SMTP session text and, when LogFileName is set, appends the same text
/// as UTF-8 bytes to that file. Every public write method builds its text, often with a timestamp
/// from the local clock, and passes it through WriteText to WriteBytes. WriteBytes holds a lock on
/// the instance while it updates the buffer and the file, and adds a line end when the text lacks
/// one. Begin empties the buffer and writes a separator and a full date-time header. GetBuffer,
/// BufferLength and ClearBuffer read or reset the same buffer under the same lock.
/// </summary>
internal class SmtpLog {
    /// <summary>
    /// When empty, WriteBytes updates only the in-memory buffer and skips the file.
    /// </summary>
    private string logFileName = "";
    /// <summary>
    /// Holds the text written since the last Begin or ClearBuffer. It is replaced rather than
    /// cleared, and every access locks on this.
    /// </summary>
    private System.Text.StringBuilder logBuffer = new System.Text.StringBuilder();
    public SmtpLog() {
    }

    public string LogFileName {
        get => logFileName;
        set => logFileName = value;
    }

    /// <summary>
    /// Only the buffer is reset. Text already in the file stays, and new entries are appended after
    /// it.
    /// </summary>
    public void Begin() {
        lock (this) {
            if (logBuffer.Length > 0) {
                logBuffer = new System.Text.StringBuilder();
            }
        }

        WriteSeparator();
        WriteText(string.Format(pceythk.zvovwjul(10231), FormatTimestamp(false)));
    }

    public void WriteRequest(string text) {
        // Trim strips the trailing CRLF that a protocol line usually carries, so WriteBytes adds
        // exactly one line end.
        WriteText(string.Format(pceythk.zvovwjul(10020), FormatTimestamp(true), text.Trim()));
    }

    public void WriteResponse(string text) {
        WriteText(string.Format(pceythk.zvovwjul(9992), FormatTimestamp(true), text.Trim()));
    }

    public void WriteRaw(string text) => WriteText(text);

    public void WriteSection(string text) {
        WriteSeparator();
        WriteText(text);
        WriteSeparator();
    }

    public void WriteInfo(string text) {
        WriteText(string.Format(pceythk.zvovwjul(10054), FormatTimestamp(true), text));
    }

    public void WriteError(string text) {
        WriteText(string.Format(pceythk.zvovwjul(9891), FormatTimestamp(true), text));
    }

    /// <summary>
    /// A single line uses its own format. Otherwise the timestamp prefix is written once and the
    /// elements are joined with no separator, so each element must carry its own line end. An empty
    /// array produces an empty string, and WriteBytes then writes nothing.
    /// </summary>
    public void WriteLines(string[] lines) {
        if (lines.Length == 1) {
            WriteText(string.Format(pceythk.zvovwjul(9918), FormatTimestamp(true), lines[0]));
        } else {
            var stringBuilder1 = new System.Text.StringBuilder();
            for (int index = 0; index < lines.Length; ++index) {
                if (index == 0) {
                    stringBuilder1.Append(string.Format(pceythk.zvovwjul(9863), FormatTimestamp(true)));
                }

                stringBuilder1.Append(lines[index]);
            }

            WriteText(stringBuilder1.ToString());
        }
    }

    private void WriteSeparator() {
        // 76 '=' characters.
        string str = new string('=', 76);
        WriteText(str);
    }

    private static string FormatTimestamp(bool timeOnly) {
        System.DateTime now = System.DateTime.Now;
        // True gives hour, minute, second and millisecond. False adds year, month and day for the
        // Begin header.
        return timeOnly
            ? string.Format(pceythk.zvovwjul(9970), now.Hour, now.Minute, now.Second, now.Millisecond)
            : string.Format(pceythk.zvovwjul(9939), now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second,
                now.Millisecond);
    }

    private void WriteText(string text) {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        WriteBytes(bytes, 0, bytes.Length);
    }

    private void WriteBytes(byte[] data, int offset, int count) {
        // Empty text writes nothing, not even a line end. The check also keeps data[offset + count
        // - 1] from reading before the array.
        if (count == 0)
            return;
        lock (this) {
            logBuffer.Append(System.Text.Encoding.UTF8.GetString(data, offset, count));
            // Byte 10 is '\n'. "abc" gets a terminator in both buffer and file (CR LF in the
            // file), while "abc\r\n" is left unchanged, so every entry ends on its own line.
            if (data[offset + count - 1] != 10)
                logBuffer.Append(pceythk.zvovwjul(9749));
            if (string.IsNullOrEmpty(LogFileName))
                return;
            // Opening with OpenOrCreate and seeking to the end appends, creating the file if
            // needed. Doing this inside the lock keeps concurrent entries from interleaving.
            using (var fileStream = new System.IO.FileStream(LogFileName, System.IO.FileMode.OpenOrCreate,
                       System.IO.FileAccess.ReadWrite)) {
                fileStream.Seek(0L, System.IO.SeekOrigin.End);
                fileStream.Write(data, offset, count);
                if (data[offset + count - 1] != 10) {
                    fileStream.Write(new byte[]
                    {
                        13,
                        10
                    }, 0, 2);
                }

                fileStream.Close();
            }
        }
    }

    public int BufferLength {
        get {
            lock (this) {
                return logBuffer.Length;
            }
        }
    }

    /// <summary>
    /// The file is not touched.
    /// </summary>
    public void ClearBuffer() {
        lock (this) {
            logBuffer = new System.Text.StringBuilder();
        }
    }

    public string GetBuffer() {
        lock (this) {
            return logBuffer.ToString();
        }
    }
}
