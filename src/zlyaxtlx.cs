/*
 * Collects log entries in memory and, when a file path is set, also appends the same bytes to that
 * file. Each public writer formats its text, mostly with a timestamp and a tag, and passes it to
 * Write, which converts it to UTF-8 for WriteBytes. WriteBytes updates the in-memory text and the
 * file under a lock on the instance. zjviumxp clears the memory and starts a section with a
 * separator and a dated version line.
 */
using System;
using System.Text;
using System.IO;

internal class zlyaxtlx
{
    private string logFilePath = "";
    private StringBuilder logText = new StringBuilder();

    public zlyaxtlx()
    {

    }
    public string zfxxyumh
    {
        get { return logFilePath; }
        set { logFilePath = value; }
    }

    /// <summary>
    /// Clearing happens before the header is written, so the in-memory text then begins with the
    /// separator.
    /// </summary>
    public void zjviumxp()
    {
        lock (this)
        {
            if (logText.Length > 0)
            {
                logText = new StringBuilder();
            }
        }        

        WriteSeparator();
        Write(String.Format("#Version: 7.9.2.7 - {0}\r\n", FormatNow(false)));
    }

    public void zjviumxq(string info)
    {
        Write(String.Format("[{0}:Verbose] {1}\r\n", FormatNow(true), info.Trim()));
    }

    public void zjviumxr(string info)
    {
        Write(String.Format("{0}[Exception] {1}\r\n", FormatNow(true), info.Trim()));
    }

    public void zjviumxs(string log)
    {
        Write(log);
    }

    public void zjviumxt(string log)
    {                
        WriteSeparator();
        Write(log);
        WriteSeparator();
    }

    public void zjviumxu(string info)
    {
        Write(String.Format("[{0}:C] {1}", FormatNow(true), info));
    }

    public void zjviumxv(string respText)
    {
        Write(String.Format("[{0}:S]\r\n{1}", FormatNow(true), respText));
    }

    /// <summary>
    /// A single response goes on the tag line. Several are joined under it with nothing added
    /// between them, and an empty array logs only the tag line.
    /// </summary>
    public void zjviumxw(string[] respArray)
    {
        if (respArray.Length == 1)
        {
            Write(String.Format("[{0}:S] {1}", FormatNow(true), respArray[0]));
        }
        else
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(String.Format("[{0}:S]\r\n", FormatNow(true)));
            for (int i = 0; i < respArray.Length; i++)
            {
                builder.Append(respArray[i]);
            }

            Write(builder.ToString());
        }

    }

    private void WriteSeparator()
    {
        string breakLine = new string('=',76);
        Write(breakLine);        
    }

    /// <summary>
    /// Time only gives 09:05:03:007 for 9:05:03.007, with milliseconds after a colon; the full form
    /// puts the four-digit year, month and day before it.
    /// </summary>
    private static string FormatNow(bool timeOnly)
    {
        
        DateTime now = DateTime.Now;        
        if (timeOnly)
        {            
            return String.Format("{0:00}:{1:00}:{2:00}:{3:000}", now.Hour, now.Minute, now.Second, now.Millisecond); 
        }

        return String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}:{6:000}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
   
    }

    private void Write(string info)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(info); 
        WriteBytes(bytes, 0, bytes.Length);
    }

    private void WriteBytes(byte[] buffer, int offset, int count)
    {
        // An empty entry is dropped entirely, so it adds no line break either.
        if (count == 0)
        {
            return;
        }

        lock (this)
        {
            // append logtext first
            logText.Append(Encoding.UTF8.GetString(buffer, offset, count));
            // Entries that do not end in a line feed get a CRLF, both in memory and in the file,
            // so each entry sits on its own line.
            if(buffer[offset+count-1] != 0x0A)
            {
                logText.Append("\r\n");
            }

            // Without a path, the entry stays only in memory.
            if (String.IsNullOrEmpty(zfxxyumh))
            {
                return;
            }

            // open in read-write mode, if the log file doesn't exist, create a new one
            using (FileStream fs = new FileStream(zfxxyumh, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // set the stream to the end of file
                fs.Seek(0, SeekOrigin.End);

                // append log text
                fs.Write(buffer, offset, count);
                if (buffer[offset + count - 1] != 0x0A)
                {
                    fs.Write(new byte[] { 13, 10 }, 0, 2);
                }
                fs.Close();						
            }
        }
    }

    /// <summary>
    /// Length in characters of the in-memory log, not of the file.
    /// </summary>
    public int zfxxyumi
    {
        get
        {
            lock (this)
            {
                return logText.Length;
            }
        }
    }

    public void zjviumyb()
    {
        lock (this)
        {
            logText = new StringBuilder();
        }
    }

    public string zjviumyc()
    {
        lock (this)
        {
            return logText.ToString();
        }
    }
}
