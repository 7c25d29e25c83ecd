/*
 * Collects a text trace of an SMTP session and builds a JSON summary of a sent message.
 * ProtocolTrace's public Trace methods format an entry with a time stamp and pass it through
 * WriteText to WriteBytes. Under a lock on the instance, WriteBytes appends the text to an
 * in-memory buffer and, when TracelogFile is set, appends the same bytes to that file.
 * BeginSession clears the buffer and starts a new section, while Length, Reset and ToString read
 * or replace the buffer under the same lock. ProtocolJsonLog is static: BuildMessageLog walks an
 * SmtpMail's addresses, MIME parts, body and subject, and passes each string value through
 * EscapeJson before quoting it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EASendMail
{
    #region ProtocolTrace
    /// <summary>
    /// Keeps the trace text in memory and, optionally, in a file; every read or change of the
    /// in-memory buffer happens under lock(this).
    /// </summary>
    internal class ProtocolTrace
    {
        #region Trace file
        /// <summary>
        /// Empty by default, which makes WriteBytes keep the trace only in memory.
        /// </summary>
        private string _tracelogFile = "";

        /// <summary>
        ///  gets/sets trace file name
        /// </summary>
        /// <overloads>public string TracelogFile {get; set;}</overloads>
        public string TracelogFile
        {
            get { return _tracelogFile; }
            set { _tracelogFile = value; }
        }
        #endregion
        #region Trace methods
        /// <summary>
        /// Replaced rather than cleared by BeginSession and Reset; callers see it only through the
        /// locked Length and ToString.
        /// </summary>
        private StringBuilder _buffer = new StringBuilder();

        /// <summary>
        ///  Clear all trace strings in buffer and begin a new session.
        /// </summary>
        public void BeginSession()
        {
            // The lock covers only the swap; the separator and header below each take the lock
            // again inside WriteBytes.
            lock (this)
            {
                // An empty buffer is kept as is, so a new builder is allocated only when there is
                // something to discard.
                if (_buffer.Length > 0)
                    _buffer = new StringBuilder();
            }
            DrawSeparator();
            // The session header uses the full date-and-time stamp, while per-entry lines use the
            // time only.
            WriteText(String.Format("Begin new session: {0}\r", FormatTime(false)));
        }

        /// <summary>
        /// Trace command send to server
        /// </summary>
        public void TraceSend(string command)
        {
            // Trim removes the CRLF a command usually carries, so the entry ends with the single
            // '\r' added here, and WriteBytes then adds its end marker because the last byte is
            // not '\n'. Example: TraceSend("QUIT\r\n") stores "Send 10:15:02.041 command: QUIT\r"
            // followed by "[END_OF_DATA_SEQUENCE]\r\n".
            WriteText(String.Format("Send {0} command: {1}\r", FormatTime(true), command.Trim()));
        }

       /// <summary>
        /// Trace received response
        /// </summary>
        public void TraceReceive(string response)
        {
            // Formatted like TraceSend, with "Recv" and "response" in place of "Send" and
            // "command".
            WriteText(String.Format("Recv {0} response: {1}\r", FormatTime(true), response.Trim()));
        }

        /// <summary>
        /// Trace command, for example, "WriteLine()"
        /// </summary>
        /// <param name="command"></param>
        public void TraceCommand(string command)
        {
            // Written as given, with no time stamp and no added line ending.
            WriteText(command);
        }

        /// <summary>
        /// Write text framed by separator lines to the log
        /// </summary>
        public void TraceFramed(string text)
        {
                // The text is preceded and followed by a line of 76 '=' characters.
                DrawSeparator();
                WriteText(text);
                DrawSeparator();
        }

        /// <summary>
        /// Write exception text to the log, displayed as [Exception]: exception_text
        /// </summary>
        /// <param name="exception"></param>
        public void TraceException(string exception)
        {
            // Logged with the "Recv" prefix, and unlike TraceSend the text is not trimmed.
            WriteText(String.Format("Recv {0} [Exception]: {1}\r", FormatTime(true), exception));
        }

        /// <summary>
        /// Trace debug text with Debug: text
        /// </summary>
        /// <param name="str"></param>
        public void TraceDebug(string str)
        {
            // No direction prefix: the entry starts directly with the time stamp.
            WriteText(String.Format("{0} [Debug]: {1}\r", FormatTime(true), str));
        }

        /// <summary>
        /// Write array of strings 
        /// </summary>
        /// <param name="strs"></param>
        public void TraceLines(string[] strs)
        {
            // A single line gets a time stamp and a trailing '\r' but no "Send" prefix.
            if (strs.Length == 1)
            {
                WriteText(String.Format("{0} {1}\r", FormatTime(true), strs[0]));
                return;
            }

            StringBuilder builder = new StringBuilder();
            // Two or more strings, or an empty array, land here: one "Send" prefix, then the
            // strings joined with no separator and no added line ending, so any breaks must
            // already be in the strings.
            builder.Append(String.Format("Send {0} ", FormatTime(true)));
            for (int i = 0; i < strs.Length; i++)
            {
                builder.Append(strs[i]);
            }

            WriteText(builder.ToString());
        }
        #endregion

        #region Separator
        private void DrawSeparator()
        {
            // No line ending is added, so WriteBytes appends the end marker to the buffer and CRLF
            // to the file after it.
            string separator = new string('=', 76);
            WriteText(separator);	// Draw separator line
        }
        #endregion
        #region Time
        #region Time stamp
        /// <summary>
        /// timeOnly true gives hours, minutes, seconds and milliseconds, so 9 h 5 min 3 s 7 ms
        /// becomes "09:05:03.007"; false puts year, month and day joined by dots in front, all in
        /// local time.
        /// </summary>
        private static string FormatTime(bool timeOnly)
        {
            DateTime now = DateTime.Now;
            if (timeOnly)
            {
                return String.Format("{0:00}:{1:00}:{2:00}.{3:000}", 
                    now.Hour, now.Minute, now.Second, now.Millisecond);
            }

            return String.Format("{0:0000}.{1:00}.{2:00} {3:00}:{4:00}:{5:00}.{6:000}",
                now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
        }
        #endregion
        #endregion

        #region Write
        /// <summary>
        /// The text is encoded once, so the in-memory copy and the file copy come from the same
        /// bytes.
        /// </summary>
        private void WriteText(string text)
        {
            // Convert to UTF-8 byte array
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            WriteBytes(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Write raw protocol stream
        /// </summary>
        private void WriteBytes(byte[] buffer, int offset, int count)
        {
            // Empty text is dropped here, which also keeps the last-byte checks below from reading
            // before offset.
            if (count == 0)
                return;
            lock (this)
            {
                // The buffer holds decoded text, while the file below receives the raw bytes.
                _buffer.Append(System.Text.Encoding.UTF8.GetString(buffer, offset, count));
                // An entry not ending in '\n' is marked in memory with
                // "[END_OF_DATA_SEQUENCE]\r\n", while the file gets only CRLF; most Trace entries
                // end in '\r', so they take this branch.
                if (buffer[offset + count - 1] != (byte)'\n')
                    _buffer.Append("[END_OF_DATA_SEQUENCE]\r\n");

                // Without a file name the trace stays in memory only; returning inside the lock
                // block releases the lock.
                if (String.IsNullOrEmpty(TracelogFile))
                return;
            
                // Open log file
                using (FileStream stream = new FileStream(TracelogFile, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    // OpenOrCreate does not truncate, so seeking to the end makes each call append
                    // to the existing log.
                    stream.Seek(0, SeekOrigin.End);
                    // Write to log file
                    stream.Write(buffer, offset, count);
                    // Ensure last bytes is '\n'
                    if (buffer[offset + count - 1] != (byte)'\n')
                        stream.Write(new byte[]{(byte)'\r', (byte)'\n'}, 0, 2);
                    // The file is opened and closed on every write under the same lock as the
                    // buffer update, so one instance's entries reach the file in the same order as
                    // the buffer.
                    stream.Close();
                }
            }
        }
        #endregion

        #region Length
        /// <summary>
        /// gets the length of trace string
        /// </summary>
        /// <overloads>public int Length {get;}</overloads>
        public int Length
        {
            // Counts characters in the buffer, end markers included, not bytes written to the
            // file.
            get
            {
                lock (this)
                {
                    return _buffer.Length;
                }
            }
        }
        #endregion

        #region Reset
        /// <summary>
        /// Reset trace string buffer
        /// </summary>
        /// <overloads>public void Reset()</overloads>
        public void Reset()
        {
            lock (this)
            {
                // Only the in-memory buffer is discarded; the log file is left untouched.
                _buffer = new StringBuilder();
            }
        }
        #endregion
        #region ToString
        /// <summary>
        /// Get trace string returned
        /// </summary>
        /// <overloads>public string ToString()</overloads>
        public override string ToString()
        {
            lock (this)
            {
                // Returns a new string taken under the lock, so later writes do not change it.
                return _buffer.ToString();
            }
        }
        #endregion
    }
    #endregion
    #region ProtocolJsonLog
    // Generate protocol log in JSON string
    internal class ProtocolJsonLog
    {
        /// <summary>
        /// The eight characters that EscapeJson replaces with a backslash sequence; NeedsEscape
        /// scans this list.
        /// </summary>
        private static readonly char[] EscapeChars = new char[] 
        {
            '"', '\\', '/', '\b', '\f', '\n', '\r', '\t'
        };

        #region Message
        /// <summary>
        /// Builds one JSON object holding a "message" object with addresses, parts, body and
        /// subject, then a "Response" field chosen by succeeded. Each optional field appends its
        /// own trailing comma, which works because From and Subject always follow.
        /// </summary>
        public static string BuildMessageLog(
            SmtpMail mail,
            bool succeeded
            )
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(@"{");
            builder.Append(@"""message"": {");

            // Sender
            if (mail.Sender.Address.Length > 0)
            {
                // Sender appears only when its address is not empty.
                builder.Append(String.Format(@"""Sender"": {0}",
                    FormatAddress(mail.Sender)));
                builder.Append(",");
            }

            // ReplyTo
            if (mail.ReplyTo.Address.Length > 0)
            {
                // ReplyTo is left out when it matches From ignoring case, so two addresses
                // differing only in letter case give no ReplyTo field.
                if (String.Compare(mail.From.Address, mail.ReplyTo.Address, true) != 0)
                {
                    builder.Append(String.Format(@"""ReplyTo"": {0}",
                        FormatAddress(mail.ReplyTo)));
                    builder.Append(",");
                }
            }

            // From
            builder.Append(String.Format(@"""From"": {0}",
                FormatAddress(mail.From)));
            builder.Append(",");

            // To
            if (mail.To.Count > 0)
            {
                // Each recipient list is written as a JSON array only when it has entries.
                builder.Append(@"""To"": [");
                builder.Append(FormatAddresses(mail.To));
                builder.Append(@"]");

                builder.Append(",");
            }

            // CC
            if (mail.Cc.Count > 0)
            {
                builder.Append(@"""Cc"": [");
                builder.Append(FormatAddresses(mail.Cc));
                builder.Append(@"]");
                builder.Append(",");
            }

             // BCC
            if (mail.Bcc.Count > 0)
            {
                builder.Append(@"""Bcc"": [");
                builder.Append(FormatAddresses(mail.Bcc));
                builder.Append(@"]");
                builder.Append(",");
            }

             // MIME parts
            if (mail.MimeParts.Count > 0)
            {
                // The parts go inside a JSON object, each keyed "Part" by FormatMimeParts.
                builder.Append(@"""MimeParts"": {");
                builder.Append(FormatMimeParts(mail.MimeParts));        
                builder.Append(@"}");
                builder.Append(",");
            }
        
            // Body
            string body = FormatBody(mail);
            // FormatBody returns an empty string when there is no text or HTML body but there are
            // MIME parts.
            builder.Append(body);
            // A comma separates the body from Subject when a body is written.
            if (body.Length > 0)
                builder.Append(",");
            // Subject is always written and closes the message object; FormatField ends it with
            // CRLF inside the JSON text.
            builder.Append(FormatField(@"""Subject"": ",mail.Subject));
            builder.Append(@"}");
            builder.Append(@",");
            // The response is a fixed string, "250 OK" on success and a 530 text otherwise, not
            // the server's actual reply.
            builder.Append((succeeded) ? @"""Response"":  ""250 OK""" : @"""Response"": ""530 Failed to send e-mail""");
            builder.Append(@"}");
            return builder.ToString();
        }
        #endregion

        #region MIME parts
        /// <summary>
        /// Produces comma-separated "Part": {...} members, one per part, with no comma after the
        /// last.
        /// </summary>
        private static string FormatMimeParts(MimePartCollection parts)
        {
            StringBuilder builder = new StringBuilder();
            for (int ix = 0; ix < parts.Count; ix++)
            {
                builder.Append(@"""Part"": {");

                builder.Append(FormatMimePart(parts[ix] as MimePart));

                builder.Append(@"}");
                if (ix < parts.Count - 1)
                    builder.Append(@",");
            }

            return builder.ToString();
        }

        /// <summary>
        /// MediaType is written as the fixed value TEXT/TXT for every part, and Content is the
        /// part's encoded bytes decoded as UTF-8.
        /// </summary>
        private static string FormatMimePart(MimePart part)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(FormatField(@"""MediaType"": ", @"TEXT/TXT"));
            builder.Append(@",");

            builder.Append(FormatField(@"""Content"": ", Encoding.UTF8.GetString(part.EncodedContent)));
            builder.Append(@",");

            builder.Append(FormatField(@"""Name"": ", part.Name));
            builder.Append(@",");

            // ContentID is written only when present.
            if (part.ContentID.Length > 0)
            {
                builder.Append(FormatField(@"""ContentID"": ", part.ContentID));
                builder.Append(@",");
            }

            builder.Append(FormatField(@"""FileName"": ", zwcymdtf.zlkgfouc(part.Name)));
            builder.Append(@",");

            // InLine is a bare JSON boolean, not a quoted string.
            builder.Append(@"""InLine"": " + ((IsInlineImage(part.ContentID, part.Name)) ? 
                @"true" : @"false"));

            return builder.ToString();
        }

        #endregion

        #region Inline image
        /// <summary>
        /// A part counts as inline only when it has a content ID and its name ends in .jpg, .jpeg,
        /// .png or .gif, ignoring case. Example: content ID "logo1" with name "logo.PNG" gives
        /// extension ".PNG" and true, while name "notes" has no dot and gives false.
        /// </summary>
        private static Boolean IsInlineImage(string contentId, string name)
        {
            if (contentId.Length == 0)
                return false;

            int idx = name.LastIndexOf('.');
            if (idx == -1 || name.Length == 0)
                return false;

            // Substring from the last dot keeps the dot, so "a.tar.gif" yields ".gif".
            string ext = name.Substring(idx);
            if (String.Compare(ext, @".jpg", true) == 0 ||
                String.Compare(ext, @".jpeg", true) == 0 ||
                String.Compare(ext, @".png", true) == 0 ||
                String.Compare(ext, @".gif", true) == 0)
            {
                return true;
            }

            return false;
        }
        #endregion

        private static string FormatField(string label, string value)
        {
            // Example: label "Name": with value a"b yields "Name": "a\"b" followed by CRLF, and a
            // null value yields an empty quoted string.
            return String.Format("{0}\"{1}\"\r\n",
                label, EscapeJson(value));
        }

        private static string FormatAddresses(AddressCollection addresses)
        {
            StringBuilder builder = new StringBuilder();
            for (int ix = 0; ix < addresses.Count; ix++)
            {
                builder.Append(FormatAddress(addresses[ix]));
                // A comma goes only between entries. FormatAddress supplies each entry's braces.
                if (ix < addresses.Count - 1)
                    builder.Append(@",");
            }

            return builder.ToString();
        }

        private static string FormatAddress(MailAddress address)
        {
            // The Name member is included only when non-empty; the doubled braces in the format
            // strings produce literal braces.
            if (address.Name.Length > 0)
            {
                return String.Format(@"{{ ""Address"":""{0}"",""Name"":""{1}"" }}",
                    EscapeJson(address.Address),
                    EscapeJson(address.Name));
            }
            else
            {
                return String.Format(@"{{ ""Address"":""{0}"" }}",
                    EscapeJson(address.Address));
            }
        }

        private static string FormatBody(SmtpMail mail)
        {
            // Content must be defined at least textbody or htmlbody,
            // Content type is text or html by default.

            if ((mail.TextBody.Length == 0 && mail.HtmlBody.Length == 0)
             && mail.MimeParts.Count > 0)
                return "";

            // Text is chosen only when there is no HTML; if both exist, only the HTML body is
            // logged.
            if (mail.TextBody.Length > 0 && mail.HtmlBody.Length == 0)
            {
                return String.Format(@"""TextBody"": ""{0}""",
                    EscapeJson(mail.TextBody));
            }
            else
            {
                return String.Format(@"""HtmlBody"": ""{0}""",
                    EscapeJson(mail.HtmlBody));
            }
        }

        private static string EscapeJson(string text)
        {
            // Null and empty both give "", so callers can pass unset properties.
            if (text == null || text.Length == 0)
                return "";

            StringBuilder builder = new StringBuilder();
            for (int ix = 0; ix < text.Length; ix ++)
            {
                char ch = text[ix];
                // Example: "a/b" followed by a newline becomes a\/b\n, with the newline turned
                // into the two characters backslash and n.
                if (NeedsEscape(ch))
                {
                    switch (ch)
                    {
                        case '\b':
                            builder.Append(@"\b");
                            break;
                        case '\t':
                            builder.Append(@"\t");
                            break;
                        case '\n':
                            builder.Append(@"\n");
                            break;
                        case '\f':
                            builder.Append(@"\f");
                            break;
                        case '\r':
                            builder.Append(@"\r");
                            break;
                        default:
                            // The remaining escape characters are '"', '\\' and '/', each written
                            // with a backslash before it.
                            if (ch == '"')
                            {
                                builder.Append(@"\""");
                            }
                            else
                            {
                                switch (ch)
                                {
                                    case '\\':
                                        builder.Append(@"\\");
                                        break;
                                    case '/':
                                        builder.Append(@"\/");
                                        break;
                                }
                            }

                            break;
                    }

                }
                else
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        private static bool NeedsEscape(char ch)
        { 
            // A linear scan over EscapeChars; any character not in that list is copied unchanged
            // by EscapeJson.
            for (int i = 0; i < EscapeChars.Length; i ++)
            {
                if (EscapeChars[i] == ch)
                    return true;
            }

            return false;
        }
    }
    #endregion
}
