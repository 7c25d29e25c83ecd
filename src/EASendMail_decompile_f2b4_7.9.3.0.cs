/*
 * Records a protocol session as text, and maps charset names to Windows code page numbers in both
 * directions. Each public ProtocolLogger write method formats its text, with a time stamp where
 * the method adds one, and passes it to RawWrite. RawWrite appends it to an in-memory buffer and,
 * when a file name is set, also to that file, both under a lock on the logger instance.
 * WriteHeader clears the buffer before writing, so GetCurrentLog and CurrentLength reflect only
 * what came after the last header or ResetCurrentLog. CharsetTable is a pair of static
 * dictionaries built once, with utf-8 / 65001 returned for any unknown key.
 */
using System;

internal class ProtocolLogger {
    /// <summary>
    /// A null or empty name turns file output off. RawWrite reads it on every call, so a change
    /// takes effect on the next write.
    /// </summary>
    private string _fileName = "";
    /// <summary>
    /// Replaced with a new builder rather than cleared, and only read or swapped while holding the
    /// lock on this instance.
    /// </summary>
    private System.Text.StringBuilder _currentLog = new System.Text.StringBuilder();
    public ProtocolLogger() {
    }
    public string FileName {
        get {
            return _fileName;
        }
        set {
            _fileName = value;
        }
    }
    /// <summary>
    /// Starts a new section: drops the buffered text, then writes a separator line and a header
    /// line stamped with the full local date and time.
    /// </summary>
    public void WriteHeader() {
        ProtocolLogger obj = this;
        System.Threading.Monitor.Enter((object)obj);
        try  {
            // An empty buffer is kept as it is; only one that holds text is swapped for a fresh
            // one.
            if (_currentLog.Length > 0) {
                _currentLog = new System.Text.StringBuilder();
            }
        }
        finally  {
            System.Threading.Monitor.Exit((object)obj);
        }
        // Called after the lock is released. RawWrite takes the same lock again for each write.
        WriteLine();
        RawWrite(String.Format("#Version: 7.9.2.7 - {0}\r\n", (object)GetLogString(false)));
    }
    public void WriteVerbose(string text) {
        // The text is trimmed, so its own trailing line break is removed and RawWrite adds CRLF. A
        // null text throws before anything is written.
        RawWrite(String.Format("[{0}:Verbose] {1}\r\n", (object)GetLogString(true), (object)text.Trim()));
    }
    public void WriteException(string text) {
        RawWrite(String.Format("{0}[Exception] {1}\r\n", (object)GetLogString(true), (object)text.Trim()));
    }
    public void Write(string text) {
        RawWrite(text);
    }
    /// <summary>
    /// Surrounds the text with separator lines, making three separate RawWrite calls.
    /// </summary>
    public void WriteBlock(string text) {
        WriteLine();
        RawWrite(text);
        WriteLine();
    }
    public void WriteCommand(string text) {
        // The text is not trimmed. A command that already ends in LF gets no extra line break, and
        // one without a line ending gets CRLF added by RawWrite.
        RawWrite(String.Format("[{0}:C] {1}", (object)GetLogString(true), (object)text));
    }
    public void WriteServerText(string text) {
        // The stamp line ends with CRLF, so the server text always starts on its own line.
        RawWrite(String.Format("[{0}:S]\r\n{1}", (object)GetLogString(true), (object)text));
    }
    public void WriteResponse(string[] lines) {
        // A single line shares the stamp line, giving a line such as "[09:05:03:007:S] 250 OK".
        if ((lines.Length == 1)) {
            RawWrite(String.Format("[{0}:S] {1}", (object)GetLogString(true), (object)lines[0]));
            return;
        }
        // An empty array also takes this path and writes only the stamp line. A null array throws
        // on the Length check.
        System.Text.StringBuilder log = new System.Text.StringBuilder();
        log.Append(String.Format("[{0}:S]\r\n", (object)GetLogString(true)));
        // Lines are joined with no separator, so each element must carry its own line ending. Only
        // the final byte of the whole block is checked for one.
        for (int i = 0; i < lines.Length; i++) {
            log.Append(lines[i]);
        }
        RawWrite(log.ToString());
    }
    private void WriteLine() {
        // 76 '=' characters with no line break; RawWrite adds CRLF because the last byte is not
        // LF.
        string textline = new string('=', 76);
        RawWrite(textline);
    }
    /// <summary>
    /// Uses local time. With true it gives time only, such as hour 9, minute 5, second 3,
    /// millisecond 7 giving "09:05:03:007". With false it puts a four-digit year, month and day
    /// before the same time.
    /// </summary>
    private static string GetLogString(bool blog) {
        System.DateTime now = System.DateTime.Now;
        return (blog) ? String.Format("{0:00}:{1:00}:{2:00}:{3:000}", new object[]{
            now.Hour,
            now.Minute,
            now.Second,
            now.Millisecond
        }) : String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}:{6:000}", new object[]{
            now.Year,
            now.Month,
            now.Day,
            now.Hour,
            now.Minute,
            now.Second,
            now.Millisecond
        });
    }
    /// <summary>
    /// Encodes as UTF-8 so the same bytes go to the file and, decoded again, to the buffer.
    /// </summary>
    private void RawWrite(string text) {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        RawWrite(bytes, 0, bytes.Length);
    }
    private void RawWrite(byte[] data, int offset, int count) {
        // An empty string produces zero bytes and is ignored entirely, so it adds no line break
        // either.
        if ((count == 0)) {
            return;
        }
        ProtocolLogger obj = this;
        System.Threading.Monitor.Enter((object)obj);
        try {
            _currentLog.Append(System.Text.Encoding.UTF8.GetString(data, offset, count));
            // Byte 10 is LF. Text not ending in LF gets CRLF appended, so each write ends on a
            // line boundary. Text ending in a lone CR still gets CRLF after it.
            if ((data[offset + count - 1] != 10)) {
                _currentLog.Append("\r\n");
            }
            // The buffer is updated before the file is touched. If opening or writing the file
            // throws, the text stays buffered, the exception propagates, and the outer finally
            // still releases the lock.
            if ((!System.String.IsNullOrEmpty(FileName))) {
                System.IO.FileStream f = null;
                try {
                    // The file is opened and closed on every write. OpenOrCreate with the seek to
                    // End makes each write an append and creates the file if it is absent.
                    f = new System.IO.FileStream(FileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                    f.Seek(0, System.IO.SeekOrigin.End);
                    f.Write(data, offset, count);
                    // The same check as for the buffer, so the file and the buffer get the same
                    // line breaks.
                    if ((data[offset + count - 1] != 10)) {
                        f.Write(new byte[]{13, 10}, 0, 2);
                    }
                    f.Close();
                } finally {
                    if ((f != null)) {
                        ((System.IDisposable)f).Dispose();
                    }
                }
            }
        } finally {
            System.Threading.Monitor.Exit((object)obj);
        }
    }
    /// <summary>
    /// Counts characters in the buffer, not bytes in the file.
    /// </summary>
    public int CurrentLength {
        get {
            ProtocolLogger obj = this;
            System.Threading.Monitor.Enter((object)obj);
            try {
                return _currentLog.Length;
            } finally {
                System.Threading.Monitor.Exit((object)obj);
            }
        }
    }
    /// <summary>
    /// Clears only the in-memory text; the log file is left as it is.
    /// </summary>
    public void ResetCurrentLog() {
        ProtocolLogger obj = this;
        System.Threading.Monitor.Enter((object)obj);
        try  {
            _currentLog = new System.Text.StringBuilder();
        } finally {
            System.Threading.Monitor.Exit((object)obj);
        }
    }
    /// <summary>
    /// Returns a snapshot string taken under the lock. Later writes do not change it.
    /// </summary>
    public string GetCurrentLog() {
        ProtocolLogger obj = this;
        System.Threading.Monitor.Enter((object)obj);
        try {
            return _currentLog.ToString();
        } finally {
            System.Threading.Monitor.Exit((object)obj);
        }
    }
}
/// <summary>
/// Two static lookup tables, filled by the static constructor before first use. Every lookup falls
/// back to the UTF-8 defaults when the key is not found.
/// </summary>
internal sealed class CharsetTable {
    /// <summary>
    /// Charset name to code page, compared ignoring case.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> _codePageByCharset;
    /// <summary>
    /// Code page to charset name; keys must match exactly.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> _charsetByCodePage;
    private static readonly int DEFAULT_CODEPAGE;
    private static readonly string DEFAULT_CHARSET;
    /// <summary>
    /// An unlisted code page returns "utf-8" rather than failing.
    /// </summary>
    public static string GetCharsetByCodePage(int codepage) {
        return (!_charsetByCodePage.ContainsKey(codepage)) ? DEFAULT_CHARSET : _charsetByCodePage[codepage];
    }
    /// <summary>
    /// An unknown name returns 65001. A null name throws ArgumentNullException from the dictionary
    /// lookup.
    /// </summary>
    public static int GetCodePageByCharset(string charset) {
        return (!_codePageByCharset.ContainsKey(charset)) ? DEFAULT_CODEPAGE : _codePageByCharset[charset];
    }
    public CharsetTable() {
    }
    static CharsetTable() {
        // Case-insensitive keys let "UTF-8" and "utf-8" both find 65001. Several names share a
        // code page, such as "ks_c_5601" and "ks_c_5601-1987" both giving 949.
        _codePageByCharset = new System.Collections.Generic.Dictionary<string, int>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.InvariantCultureIgnoreCase) {
            {
                "DIN_66003",
                20106
            },
            {
                "NS_4551-1",
                20108
            },
            {
                "SEN_850200_B",
                20107
            },
            {
                "_autodetect",
                50932
            },
            {
                "_autodetect_kr",
                50949
            },
            {
                "big5",
                950
            },
            {
                "csISO2022JP",
                50221
            },
            {
                "euc-kr",
                51949
            },
            {
                "gb2312",
                936
            },
            {
                "ibm852",
                852
            },
            {
                "ibm866",
                866
            },
            {
                "irv",
                20105
            },
            {
                "iso-2022-jp",
                50222
            },
            {
                "iso-2022-kr",
                50225
            },
            {
                "iso-8859-1",
                28591
            },
            {
                "iso-8859-2",
                28592
            },
            {
                "iso-8859-3",
                28593
            },
            {
                "iso-8859-4",
                28594
            },
            {
                "iso-8859-5",
                28595
            },
            {
                "iso-8859-6",
                28596
            },
            {
                "iso-8859-7",
                28597
            },
            {
                "iso-8859-8",
                28598
            },
            {
                "iso-8859-9",
                28599
            },
            {
                "iso-8859-15",
                28605
            },
            {
                "koi8-r",
                20866
            },
            {
                "ks_c_5601",
                949
            },
            {
                "ks_c_5601-1987",
                949
            },
            {
                "shift-jis",
                932
            },
            {
                "unicode",
                1200
            },
            {
                "unicodeFEFF",
                1201
            },
            {
                "utf-7",
                65000
            },
            {
                "utf-8",
                65001
            },
            {
                "windows-1250",
                1250
            },
            {
                "windows-1251",
                1251
            },
            {
                "windows-1252",
                1252
            },
            {
                "windows-1253",
                1253
            },
            {
                "windows-1254",
                1254
            },
            {
                "windows-1255",
                1255
            },
            {
                "windows-1256",
                1256
            },
            {
                "windows-1257",
                1257
            },
            {
                "windows-1258",
                1258
            },
            {
                "windows-874",
                874
            },
            {
                "gb18030",
                54936
            },
            {
                "hz-gb-2312",
                52936
            },
            {
                "x-euc",
                51932
            }
        };
        // Not an exact inverse of the first table. 949 maps back only to "ks_c_5601", and both
        // 50220 and 50222 map to "iso-2022-jp". So a code page of 50220 round-trips to 50222.
        _charsetByCodePage = new System.Collections.Generic.Dictionary<int, string>() {
            {
                20106,
                "DIN_66003"
            },
            {
                20108,
                "NS_4551-1"
            },
            {
                20107,
                "SEN_850200_B"
            },
            {
                50932,
                "_autodetect"
            },
            {
                50949,
                "_autodetect_kr"
            },
            {
                950,
                "big5"
            },
            {
                50221,
                "csISO2022JP"
            },
            {
                51949,
                "euc-kr"
            },
            {
                936,
                "gb2312"
            },
            {
                852,
                "ibm852"
            },
            {
                866,
                "ibm866"
            },
            {
                20105,
                "irv"
            },
            {
                50222,
                "iso-2022-jp"
            },
            {
                50220,
                "iso-2022-jp"
            },
            {
                50225,
                "iso-2022-kr"
            },
            {
                28591,
                "iso-8859-1"
            },
            {
                28592,
                "iso-8859-2"
            },
            {
                28593,
                "iso-8859-3"
            },
            {
                28594,
                "iso-8859-4"
            },
            {
                28595,
                "iso-8859-5"
            },
            {
                28596,
                "iso-8859-6"
            },
            {
                28597,
                "iso-8859-7"
            },
            {
                28598,
                "iso-8859-8"
            },
            {
                28599,
                "iso-8859-9"
            },
            {
                28605,
                "iso-8859-15"
            },
            {
                20866,
                "koi8-r"
            },
            {
                949,
                "ks_c_5601"
            },
            {
                932,
                "shift-jis"
            },
            {
                1200,
                "unicode"
            },
            {
                1201,
                "unicodeFEFF"
            },
            {
                65000,
                "utf-7"
            },
            {
                65001,
                "utf-8"
            },
            {
                1250,
                "windows-1250"
            },
            {
                1251,
                "windows-1251"
            },
            {
                1252,
                "windows-1252"
            },
            {
                1253,
                "windows-1253"
            },
            {
                1254,
                "windows-1254"
            },
            {
                1255,
                "windows-1255"
            },
            {
                1256,
                "windows-1256"
            },
            {
                1257,
                "windows-1257"
            },
            {
                1258,
                "windows-1258"
            },
            {
                874,
                "windows-874"
            },
            {
                54936,
                "gb18030"
            },
            {
                52936,
                "hz-gb-2312"
            },
            {
                51932,
                "x-euc"
            }
        };
        // Set in the same static constructor as the tables, so both defaults are ready before any
        // public lookup runs.
        DEFAULT_CODEPAGE = 65001;
        DEFAULT_CHARSET = "utf-8";
    }
}
