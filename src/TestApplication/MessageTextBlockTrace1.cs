/*
 * Collects log text in memory and, when Path is set, also appends each entry to that file. Every
 * public logging method formats its text and passes it through LogMessage to TextReceived.
 * TextReceived encodes the text as UTF-8, adds CRLF when the entry does not already end with a
 * line feed, and writes under a lock on the instance. Reset, Clear, Length and GetLog take the
 * same lock to replace or read the buffer.
 */
using System;
using System.Text;
using System.IO;

namespace TestApplication
{
    //Logger for debugging
    class MessageTextBlockTrace1
    {
        /// <summary>
        /// An empty path keeps logging in memory only.
        /// </summary>
        string m_Path = "";
        StringBuilder m_sb = new System.Text.StringBuilder();

        public MessageTextBlockTrace1()
        {

        }

        public string Path
        {
            get { return m_Path; }
            set { m_Path = value; }
        }

        /// <summary>
        /// Starts a session by dropping buffered text, then writes a separator and a full date-time
        /// header. The file at Path is not truncated, so earlier sessions remain in it.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                if (m_sb.Length > 0)
                {
                    m_sb = new System.Text.StringBuilder();
                }
            }
            LogSeparator();
            LogMessage(string.Format("Log session starts at {0} :", GetTimeStamp(false)));
        }

        public void LogMessageAction(string strMessage)
        {
            LogMessage(string.Format("--------------------------------------------------------------------" + "\n" + "Action ({0}): {1}" + "\n" + "--------------------------------------------------------------------", GetTimeStamp(true), strMessage.Trim()));
        }

        public void LogMessageResult(string strMessage)
        {
            LogMessage(string.Format("------------------------------Response ({0})----------------------------" + "\n" + "{1}" + "\n" + "--------------------------------------------------------------------", GetTimeStamp(true), strMessage.Trim()));
        }

        public void LogMessageText(string strMessage)
        {
            LogMessage(strMessage);
        }

        public void LogMessageBlock(string strMessage)
        {
            LogSeparator();
            LogMessage(strMessage);
            LogSeparator();
        }

        public void LogMessageSent(string strMessage)
        {
            LogMessage(string.Format("Send ({0}): {1}", GetTimeStamp(true), strMessage));
        }

        public void LogMessageReceived(string strMessage)
        {
            LogMessage(string.Format("Receive ({0}): {1}", GetTimeStamp(true), strMessage));
        }

        public void LogMessageLines(string[] lines)
        {
            // A single line is logged inline after the header. Any other count, an empty array
            // included, gets a header ending in CRLF, followed by the lines joined as given with
            // no separator added between them.
            if (lines.Length == 1)
            {
                LogMessage(string.Format("Lines ({0}): {1}", GetTimeStamp(true), lines[0]));
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("Lines ({0}):\r\n", GetTimeStamp(true)));
            for (int i = 0; i < lines.Length; i++)
            {
                sb.Append(lines[i]);
            }

            LogMessage(sb.ToString());
        }

        void LogSeparator()
        {
            string strSeparator = new string('=', 76);
            LogMessage(strSeparator);
        }

        /// <summary>
        /// Fields are not zero-padded, so 9:05:03.007 gives "9-5-3:7" in the time-only form. The
        /// full form puts year, month and day, separated by dashes, in front of it.
        /// </summary>
        static string GetTimeStamp(bool bOnlyTime)
        {
            DateTime dtNow = DateTime.Now;

            if (bOnlyTime)
            {
                return string.Format("{0}-{1}-{2}:{3}", dtNow.Hour, dtNow.Minute, dtNow.Second, dtNow.Millisecond);
            }

            return string.Format("{0}-{1}-{2} {3}:{4}:{5}:{6}", dtNow.Year, dtNow.Month, dtNow.Day, dtNow.Hour, dtNow.Minute, dtNow.Second, dtNow.Millisecond);
        }

        void LogMessage(string strMessage)
        {
            byte[] byteMessage = System.Text.Encoding.UTF8.GetBytes(strMessage);
            TextReceived(byteMessage, 0, byteMessage.Length);
        }

        /// <summary>
        /// Empty entries are ignored. The line-feed test looks at the last UTF-8 byte, so text
        /// ending in "\n" or "\r\n" gets no extra break, while text ending in a lone "\r" still
        /// gets CRLF appended.
        /// </summary>
        void TextReceived(byte[] recData, int iOffset, int dwCount)
        {
            if (dwCount == 0)
            {
                return;
            }

            lock (this)
            {
                m_sb.Append(System.Text.Encoding.UTF8.GetString(recData, iOffset, dwCount));
                if (recData[iOffset + dwCount - 1] != 10)
                {
                    m_sb.Append("\r\n");
                }
                if (string.IsNullOrEmpty(m_Path))
                {
                    return;
                }

                // OpenOrCreate plus a seek to the end appends to an existing file or creates a new
                // one. The file is opened and closed for each entry inside the lock, so entries
                // from this instance are not interleaved.
                using (FileStream output = new FileStream(m_Path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    output.Seek(0, SeekOrigin.End);
                    output.Write(recData, iOffset, dwCount);
                    if (recData[iOffset + dwCount - 1] != 10)
                    {
                        output.Write(new byte[] { 0x0D, 0x0A }, 0, 2);
                    }
                    output.Close();
                }
            }
        }

        public int Length
        {
            get
            {
                lock (this)
                {
                    return m_sb.Length;
                }
            }
        }

        /// <summary>
        /// Unlike Reset, this writes no separator or header and leaves the file untouched.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                m_sb = new System.Text.StringBuilder();
            }
        }

        public string GetLog()
        {
            lock (this)
            {
                return m_sb.ToString();
            }
        }
    }

}
