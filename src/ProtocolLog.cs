/*
 * Keeps a running in-memory transcript of protocol traffic and, when LogFileName is non-empty,
 * appends each entry to that file too. Public Write methods build a timestamped line and pass it
 * to WriteText, which encodes it as UTF-8 for WriteBytes. Under a lock on the instance, WriteBytes
 * adds the text to the buffer and then to the file. Length, Clear and GetText read or reset the
 * buffer under the same lock.
 */
#pragma warning disable 1591

using System;
using System.Text;
using System.IO;

class ProtocolLog
{    
    private string _logFileName = "";
    private StringBuilder _buffer = new StringBuilder();

    public ProtocolLog()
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

    public void StartSession()
    {
        // Only the buffer is reset; the file is never truncated, so successive sessions pile up in
        // it after separator lines.
        lock (this)
        {
            if (_buffer.Length > 0)
                _buffer = new StringBuilder();
        }

        WriteSeparator();
        WriteText(string.Format(hdrvvqk.zowyhdpz(22076), FormatTimestamp(false)));
    }

    public void WriteCommand(string text)
    {
        WriteText(string.Format(hdrvvqk.zowyhdpz(22129), FormatTimestamp(true), text.Trim()));
    }
	
	public void WriteReply(string text)
	{
        WriteText(string.Format(hdrvvqk.zowyhdpz(22125), FormatTimestamp(true), text.Trim()));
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
        WriteText(string.Format(hdrvvqk.zowyhdpz(22183), FormatTimestamp(true), text));
	}
	
	public void WriteError(string text)
	{
        WriteText(string.Format(hdrvvqk.zowyhdpz(22187), FormatTimestamp(true), text));
	}
	
    public void WriteList(string[] text)
    {
        // An empty array skips this branch and yields just the timestamp header.
        if (text.Length == 1)
        {
            WriteText(string.Format(hdrvvqk.zowyhdpz(22174), FormatTimestamp(true), text[0]));
            return;
        }

        StringBuilder builder = new StringBuilder();
        builder.Append(string.Format(hdrvvqk.zowyhdpz(22146), FormatTimestamp(true)));
        for (int i = 0; i < text.Length; i++)
        {
            // Items are joined with nothing between them, so any line breaks must already be
            // inside the items.
            builder.Append(text[i]);
        }

        WriteText(builder.ToString());
    }
	
    private void WriteSeparator()
    {
        string s = new string('=', 76);
        WriteText(s);
    }

    private static string FormatTimestamp(bool timeOnly)
    {
        DateTime dt = DateTime.Now;
        if (timeOnly)
            return string.Format(hdrvvqk.zowyhdpz(22252), dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        else
            return string.Format(hdrvvqk.zowyhdpz(22217), dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
    }

    private void WriteText(string text)
    {
        // The bytes are UTF-8, so WriteBytes can test the last byte for a line feed without
        // decoding.
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        WriteBytes(bytes, 0, bytes.Length);
    }

    private void WriteBytes(byte[] data, int offset, int count)
    {
        // An empty entry leaves both buffer and file unchanged.
        if (count == 0)
            return;

        lock (this)
        {
            _buffer.Append(Encoding.UTF8.GetString(data, offset, count));
            // Byte 10 is a line feed; an entry not ending in one gets a terminator so the next
            // entry starts on a new line.
            if (data[(offset + count) - 1] != 10)
                _buffer.Append(hdrvvqk.zowyhdpz(22277));

            if (string.IsNullOrEmpty(LogFileName))
                return;

            // Each write reopens the file; OpenOrCreate plus the seek to the end appends. Doing
            // this inside the lock keeps concurrent entries from this instance from interleaving.
            using (FileStream stream = new FileStream(LogFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                stream.Seek(0, SeekOrigin.End);
                stream.Write(data, offset, count);
                if (data[(offset + count) - 1] != 10)
                    stream.Write(new byte[] { 13, 10 }, 0, 2);

                stream.Close();
            }
        }
    }

    public int Length
    {
        get
        {
            lock (this)
            {
                // This counts chars in the buffer, not bytes in the file.
                return _buffer.Length;
            }
        }
    }

    public void Clear()
    {
        lock (this)
        {
            _buffer = new StringBuilder();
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
#pragma warning restore 1591
