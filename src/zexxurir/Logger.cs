using System;
using System.IO;
using System.Text;

namespace zexxurir
{
    /// <summary>
    /// Logger provide a simple way to log your SMTP communication to file
    /// <seealso cref="LogFileName"/>
    /// <seealso cref="LogBeginTime"/>
    /// </summary>
    internal class Logger
    {
        string _logFileName = "";
        System.Text.StringBuilder _sbLog = new System.Text.StringBuilder();

        public Logger()
        {
        }

        /// <summary>
        /// LogFileName is used to specify log file name, also you can
        /// include absolute path in the LogFileName. 
        /// 
        /// Simple log name
        /// LogFileName = "test.log";
        /// you can include absolute path in the LogFileName.
        /// LogFileName = @"x:\directory\testlog.log";
        /// </summary>
        public string LogFileName
        {
            get {
                return _logFileName;
            }
            set {
                _logFileName = value;
            }
        }


        /// <summary>
        /// LogBeginTime is used to specify the begin time to log, this time
        /// will be automatically wrote to log file.
        /// </summary>
        public void LogBeginTime() {

            // Starting a session drops any earlier in-memory text. The log file, if set, is not
            // truncated and keeps all sessions.
            lock (this)
            {
                if (_sbLog.Length > 0)
                {
                    _sbLog = new StringBuilder();
                }
            }

            LOG_WriteSeparator();
            // The begin line carries the full date, while later entries carry only the time of
            // day.
            AddTextToLog(String.Format(exxurir.zgmntffc(5128), GetDateStr(false)));
        }

        public void LogMessageMasked(string text)
        {
            // Trim throws on null text and removes surrounding whitespace. LogWriteLine and
            // LogSendCommand keep the text as given.
            AddTextToLog(String.Format(exxurir.zgmntffc(5351), GetDateStr(true), text.Trim()));
        }


        public void LogReadLine(string text)
        {
            AddTextToLog(String.Format(exxurir.zgmntffc(5305), GetDateStr(true), text.Trim()));
        }

        /// <summary>
        /// Used to log the message without time.
        /// </summary>
        public void LogBinary(string text)
        {
            AddTextToLog(text);
        }

        /// <summary>
        /// Used to log the message without time between two separator lines.
        /// </summary>
        public void LogBinaryNET(string text)
        {
            LOG_WriteSeparator();
            AddTextToLog(text);
            LOG_WriteSeparator();
        }


        public void LogWriteLine(string text)
        {
            AddTextToLog(String.Format(exxurir.zgmntffc(5292),GetDateStr(true), text));
        }

        public void LogSendCommand(string text)
        {
            AddTextToLog(String.Format(exxurir.zgmntffc(5272), GetDateStr(true), text));
        }

        public void LogCommandSequences(string [] commands) {

            if (commands.Length == 1)
            {
                // A single command is logged on its own line with its own format.
                AddTextToLog(String.Format(exxurir.zgmntffc(5259), GetDateStr(true), commands[0]));
                return;
            }

            // Several commands go after one timestamp header and are appended as they are, with
            // nothing between them. Each must end with its own line break to show on a separate
            // line. An empty array logs just the header.
            StringBuilder sbContent = new StringBuilder();
            sbContent.Append(String.Format(exxurir.zgmntffc(5255), GetDateStr(true)));

            for (int i = 0; i < commands.Length; i++)
            {
                sbContent.Append(commands[i]);
            }

            AddTextToLog(sbContent.ToString());
        }

        private void LOG_WriteSeparator()
        {
            string separator = new string('=', 76);
            AddTextToLog(separator);
        }


        /// <summary>
        /// Uses local time. With timeOnly set, only hour, minute, second and millisecond are
        /// passed. Otherwise year, month and day come first.
        /// </summary>
        private static string GetDateStr(bool timeOnly)
        {
            DateTime now = DateTime.Now;

            if (timeOnly)
            {
                return String.Format(exxurir.zgmntffc(6074), now.Hour, now.Minute, now.Second, now.Millisecond);
            }
            else
            {
                return String.Format(exxurir.zgmntffc(5720),
                    now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
            }
        }

        private void AddTextToLog(string text) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            WriteLog(bytes, 0, bytes.Length);
        }

        private void WriteLog(byte[] buffer, int offset, int count)
        {
            // Empty text writes nothing, not even a line break. This also keeps the last-byte
            // checks below from reading before offset.
            if (count == 0)
            {
                return;
            }

            // One lock guards both the buffer and the file, so entries from different threads are
            // not interleaved.
            lock (this)
            {
                _sbLog.Append(Encoding.UTF8.GetString(buffer, offset, count));

                // Byte 10 is the line feed. Text not ending in one gets a terminator, so every
                // entry ends its own line.
                if (buffer[offset + count - 1] != 10)
                {
                    _sbLog.Append(exxurir.zgmntffc(5648));
                }

                if (string.IsNullOrEmpty(_logFileName))
                {
                    return;
                }

                // The file is opened, appended to at its end and closed for every entry.
                // OpenOrCreate creates it on first use.
                using (FileStream fs = new FileStream(_logFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    fs.Seek(0, SeekOrigin.End);
                    fs.Write(buffer, offset, count);
                    if (buffer[offset + count - 1] != 10)
                    {
                        fs.Write(new byte[] { 13, 10 }, 0, 2);
                    }

                    fs.Close();
                }
            }
        }


        /// <summary>
        /// Counts UTF-16 characters held in memory, not bytes written to the file.
        /// </summary>
        public int LogLength
        {
            get
            {
                lock (this)
                {
                    return _sbLog.Length;
                }
            }
        }

        /// <summary>
        /// Clears only the in-memory text. The log file is left unchanged.
        /// </summary>
        public void LOG_Reset()
        {
            lock (this)
            {
                _sbLog = new StringBuilder();
            }
        }

        /// <summary>
        /// GetLogContent is used to retrive all log content
        /// </summary>
        public string GetLogContent()
        {
            lock (this)
            {
                return _sbLog.ToString();
            }
        }


    }
}
