/*
 * Collects a session transcript in memory and, when LogFile is set, also appends the same text to
 * that file. Every write goes through WriteText and WriteBytes, which encode to UTF-8, add the
 * text to the buffer and end any non-empty entry with a line break. Begin starts a session by
 * clearing the buffer and writing a separator and a header line with a full date stamp. The other
 * writers tag entries with a time-of-day stamp and a C, S, Verbose or Exception marker. Buffer and
 * file writes share one lock on the instance, and GetText, Length and Clear read or reset only the
 * buffer.
 */
using System;
using System.IO;
using System.Text;
using EASendMail;

namespace EASendMail
{
    internal class SessionLogger
    {
        /// <summary>
        /// An empty value turns file output off; text then goes only to the buffer.
        /// </summary>
        private string _logFile = "";
        private StringBuilder _buffer = new StringBuilder();

        public SessionLogger()
        {
        }

        public string LogFile
        {
            get => _logFile;
            set => _logFile = value;
        }

        /// <summary>
        /// Resets the buffer so GetText returns only this session, then writes the separator and a
        /// header stamped with date and time.
        /// </summary>
        public void Begin()
        {
            lock (this)
            {
                if (_buffer.Length > 0)
                {
                    _buffer = new StringBuilder();
                }
            }

            WriteSeparator();
            WriteText(string.Format("#Version: 7.9.2.7 - {0}\r\n", GetTimeStamp(false)));
        }

        public void WriteVerbose(string text)
        {
            WriteText(string.Format("[{0}:Verbose] {1}\r\n", GetTimeStamp(true), text.Trim()));
        }

        public void WriteException(string text)
        {
            // The stamp sits directly before the tag, giving lines such as
            // "09:05:03:007[Exception] message".
            WriteText(string.Format("{0}[Exception] {1}\r\n", GetTimeStamp(true), text.Trim()));
        }

        public void Write(string text)
        {
            WriteText(text);
        }

        public void WriteBlock(string text)
        {
            WriteSeparator();
            WriteText(text);
            WriteSeparator();
        }

        /// <summary>
        /// No line break is added here; WriteBytes appends CRLF when the text does not already end
        /// in a line feed.
        /// </summary>
        public void WriteClient(string text)
        {
            WriteText(string.Format("[{0}:C] {1}", GetTimeStamp(true), text));
        }

        public void WriteServer(string text)
        {
            WriteText(string.Format("[{0}:S]\r\n{1}", GetTimeStamp(true), text));
        }

        /// <summary>
        /// A single line is logged on the stamp line. Otherwise the stamp gets its own line and the
        /// lines follow back to back with nothing inserted between them, so any breaks must come
        /// from the lines themselves. An empty array logs only the stamp.
        /// </summary>
        public void WriteServerLines(string[] lines)
        {
            if (lines.Length == 1)
            {
                WriteText(string.Format("[{0}:S] {1}", GetTimeStamp(true), lines[0]));
            }
            else
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.Append(string.Format("[{0}:S]\r\n", GetTimeStamp(true)));
                
                for (int i = 0; i < lines.Length; i++)
                {
                    stringBuilder.Append(lines[i]);
                }

                WriteText(stringBuilder.ToString());
            }
        }

        private void WriteSeparator()
        {
            // A line of 76 '=' characters; having no line feed, it gets CRLF from WriteBytes.
            var text = new string('=', 76);
            WriteText(text);
        }

        /// <summary>
        /// Uses local time; hour 9, minute 5, second 3, millisecond 7 gives "09:05:03:007", and the
        /// full form puts a four-digit year, two-digit month and day and a space before that.
        /// </summary>
        private static string GetTimeStamp(bool timeOnly)
        {
            var now = DateTime.Now;
            if (timeOnly)
            {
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

        
        /// <summary>
        /// Encodes to UTF-8 so the same bytes can go to the file; an empty string writes nothing,
        /// not even a line break.
        /// </summary>
        private void WriteText(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            WriteBytes(bytes, 0, bytes.Length);
        }

        private void WriteBytes(byte[] data, int offset, int count)
        {
            if (count == 0)
            {
                return;
            }

            lock (this)
            {
                _buffer.Append(Encoding.UTF8.GetString(data, offset, count));
                // Byte 10 is the line feed, so text ending in "\n" or "\r\n" is left as is while
                // "abc" gets "\r\n" added.
                if (data[offset + count - 1] != 10)
                {
                    _buffer.Append("\r\n");
                }

                if (string.IsNullOrEmpty(LogFile))
                {
                    return;
                }

                // The file is opened on every call and positioned at its end, so entries are
                // appended; it is closed before the lock is released, keeping each entry whole.
                using (var fileStream =
                       new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    fileStream.Seek(0L, SeekOrigin.End);

                    fileStream.Write(data, offset, count);

                    if (data[offset + count - 1] != 10)
                    {
                        // Bytes 13 and 10 are CR and LF, matching the line end added to the buffer
                        // above.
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

        /// <summary>
        /// Counts characters in the buffer, not bytes in the log file.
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
        /// Empties only the in-memory buffer; the log file is left untouched.
        /// </summary>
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
}
