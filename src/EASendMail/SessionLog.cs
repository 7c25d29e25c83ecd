/*
 * Keeps a session log in a StringBuilder and, when LogFilePath is set, also appends the same bytes
 * to that file. Every public writer formats its text, usually with a timestamp prefix, and passes
 * it to WriteText. WriteText encodes the text as UTF-8 and hands it to WriteBytes, which does all
 * buffer and file work under lock(this). BeginSession resets the buffer and writes a separator and
 * a full date stamp.
 */
using System;
using System.IO;
using System.Text;

namespace EASendMail
{
    internal class SessionLog
    {
        private string logFilePath = "";
        private StringBuilder buffer = new StringBuilder();

        public SessionLog()
        {
        }

        public string LogFilePath
        {
            get { return logFilePath; }
            set { logFilePath = value; }
        }

        /// <summary>
        /// Only the in-memory buffer is reset; the log file keeps earlier sessions. The separator
        /// and stamp are written after the lock is released, so another thread's write can land
        /// between the reset and them.
        /// </summary>
        public void BeginSession()
        {
            lock(this)
            {
                if (buffer.Length > 0)
                {
                    buffer = new StringBuilder();
                }
            }

            WriteSeparator();
            WriteText(String.Format(dblabat.zxaaqwex(31132), FormatTimestamp(false)));
        }

        public void WriteClientLine(string text)
        {
            // Trim strips surrounding whitespace, trailing line breaks included, before
            // formatting; null text throws.
            WriteText(String.Format(dblabat.zxaaqwex(31229),
                FormatTimestamp(true), text.Trim()));
        }

        public void WriteServerLine(string text)
        {
            WriteText(String.Format(dblabat.zxaaqwex(31185),
                FormatTimestamp(true), text.Trim()));
        }

        public void WriteRaw(string text)
        {
            WriteText(text);
        }

        public void WriteSection(string text)
        {
            WriteSeparator();
            WriteText(text);
            WriteSeparator();
        }

        public void WriteInfo(string text)
        {
            WriteText(String.Format(dblabat.zxaaqwex(30989),
                FormatTimestamp(true), text));
        }

        public void WriteError(string text)
        {
            WriteText(String.Format(dblabat.zxaaqwex(31001), 
                FormatTimestamp(true), text));
        }

        /// <summary>
        /// A single line uses its own template. Otherwise a header is written and the lines are
        /// concatenated with no separator added, so each must carry its own line break. An empty
        /// array writes only the header.
        /// </summary>
        public void WriteLines(string[] lines)
        {
            if (lines.Length == 1)
            {
                WriteText(string.Format(dblabat.zxaaqwex(31472),
                    FormatTimestamp(true), lines[0]));
                return;
            }

            StringBuilder text = new StringBuilder();

            text.Append(string.Format(dblabat.zxaaqwex(31484), FormatTimestamp(true)));

            for (int i = 0; i < lines.Length; i++)
            {
                text.Append(lines[i]);
            }

            WriteText(text.ToString());
        }

        private void WriteSeparator()
        {
            string separator = new String('=', 76);
            WriteText(separator);
        }

        /// <summary>
        /// Uses local time; the time-only template receives four values and the full one seven.
        /// </summary>
        private static string FormatTimestamp(bool timeOnly)
        {
            DateTime now = DateTime.Now;

            if (timeOnly)
            {
                return String.Format(dblabat.zxaaqwex(31436),
                            now.Hour,
                            now.Minute,
                            now.Second,
                            now.Millisecond);
            }
            return String.Format(dblabat.zxaaqwex(31273),
                now.Year,
                now.Month,
                now.Day,
                now.Hour,
                now.Minute,
                now.Second,
                now.Millisecond);
        }

        private void WriteText(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            WriteBytes(data, 0, data.Length);
        }

        /// <summary>
        /// When count is zero nothing is written at all. When the last byte is not '\n', the buffer
        /// gets fragment 31261 and the file gets CR LF (13, 10). For example, "abc" is stored in
        /// the file as "abc\r\n", while "abc\n" is stored as is.
        /// </summary>
        private void WriteBytes(byte[] data, int offset, int count)
        {
            if (0 == count)
            {
                return;
            }

            lock(this)
            {
                buffer.Append(Encoding.UTF8.GetString(data, offset, count));

                if (data[offset + count - 1] != '\n')
                {
                    buffer.Append(dblabat.zxaaqwex(31261));
                }

                if (string.IsNullOrEmpty(LogFilePath))
                {
                    return;
                }

                // The file is opened on every write with OpenOrCreate and positioned at its end,
                // so text is appended across calls and sessions. A file error propagates after the
                // buffer has already been updated.
                using (FileStream stream = new FileStream(LogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    stream.Seek(0, SeekOrigin.End);

                    stream.Write(data, offset, count);

                    if (data[offset + count - 1] != '\n')
                    {
                        stream.Write(new byte[] { 13, 10 }, 0, 2);
                    }

                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Counts UTF-16 characters in the buffer, not the bytes written to the file.
        /// </summary>
        public int Length
        {
            get
            {
                lock(this)
                {
                    return buffer.Length;
                }
            }
        }

        /// <summary>
        /// Replaces only the in-memory buffer; the log file is left untouched.
        /// </summary>
        public void Clear()
        {
            lock(this)
            {
                buffer = new StringBuilder();
            }
        }

        public string GetText()
        {
            lock(this)
            {
                return buffer.ToString();
            }
        }
    }
}
