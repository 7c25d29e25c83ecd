using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace EASendMail.AuthClient
{
    #region class MemoryGrowableBytes

    /// <summary>
    /// MemoryGrowableBytes class define auto growable memory consumer object
    /// </summary>
    internal sealed class MemoryGrowableBytes
    {
        /// <summary>
        /// Memory stream field
        /// </summary>
        private MemoryStream ms;
       
        /// <summary>
        /// Initialize instance of MemoryGrowableBytes default constructor
        /// </summary>
        public MemoryGrowableBytes()
        {
            // The stream has no fixed size and grows as bytes are written.
            ms = new MemoryStream();
        }
                
        /// <summary>
        /// Initialize instance of MemoryGrowableBytes constructor
        /// </summary>
        /// <param name="capacity">capacity</param>
        public MemoryGrowableBytes(int capacity)
        {
            // The capacity only presizes the stream, and writing past it still grows it.
            ms = new MemoryStream(capacity);
        }
        
        /// <summary>
        /// Write bytes array
        /// </summary>
        /// <param name="bytes">bytes array content to be written</param>
        public void Write(EzBytes bytes)
        {
            //write contents in specified bytes from index 0 up to its size
            Write(bytes.m_Bytes, 0, bytes.m_Size);
        }
       
        /// <summary>
        /// The offset and length follow MemoryStream.Write rules, so a range outside the array
        /// throws.
        /// </summary>
        public void Write(byte[] bytes, int offset, int length)
        {
            //write contents in specified bytes from specified offset up to specified length of bytes array
            ms.Write(bytes, offset, length);
        }
        
        public void Write(byte[] bytes)
        {
            ms.Write(bytes, 0, bytes.Length);
        }
        
        public void Write(byte singleByte)
        {
            ms.WriteByte(singleByte);
        }
        
        public int Length
        {
            // The cast to int assumes the content stays below int.MaxValue bytes.
            get { return (int)ms.Length; }
        }
       
        public EzBytes GetBytes()
        {
            // ToArray copies only the written bytes and not the spare capacity, so the EzBytes
            // holds exactly Length bytes.
            var byte_array = ms.ToArray();
            EzBytes bytes = new EzBytes(byte_array);
            return bytes;
        }

        /// <summary>
        /// Retrieve method ToString
        /// </summary>
        /// <returns>String instance</returns>
        public string ToString(Encoding encoding)
        {
            var buffer = ms.ToArray();
            // The same bytes decode to different text depending on the encoding passed in.
            return encoding.GetString(buffer, 0, buffer.Length);
        }

        public byte[] GetBuffer()
        {
            // This returns a copy trimmed to Length, not the stream's internal buffer, so changing
            // the result leaves the stream untouched.
            return ms.ToArray();
        }
        
        public void Clear()
        {
            // Rewind before truncating so the next write starts at offset 0. The allocated
            // capacity is kept for reuse.
            ms.Seek(0, SeekOrigin.Begin);
            ms.SetLength(0);
        }
    }

    #endregion class MemoryGrowableBytes

    #region class AuthLOGIN

    /// <summary>
    /// AuthLOGIN class to define support authentication mechanism login
    /// </summary>
    internal class AuthLOGIN : IAuth
    {
        /// <summary>
        /// Declare username field string value
        /// </summary>
        private string _user = "";
        
        /// <summary>
        /// Declare password field string value
        /// </summary>
        private string _pass = "";
        
        /// <summary>
        /// Whether the user name has been sent
        /// </summary>
        private bool _userSent = false;

        /// <summary>
        /// Whether the password has been sent
        /// </summary>
        private bool _passSent = false;

        /// <summary>
        /// Login method
        /// </summary>
        /// <param name="username">User name string value</param>
        /// <param name="password">Password string value</param>
        /// <returns>AUTH LOGIN commmand string</returns>
        public string Login(string username, string password)
        {
            //assign local field
            _user = username;                        
            // The credentials are only stored here, and nothing is sent until the server's
            // challenges arrive.
            _pass = password;

            //return AUTH LOGIN command string
            return "AUTH LOGIN\r\n";
        }
        
        /// <summary>
        /// Logout method
        /// </summary>
        public void Logout()
        {
            //Empty for AUTH LOGIN
        }

        /// <summary>
        /// Challenge method
        /// </summary>
        /// <param name="serverResponse">Communication response of SMTP server</param>
        /// <returns>Authenticate string value needed for AUTH LOGIN mechanism</returns>
        public string Challenge(string serverResponse)
        {
            byte[] textXBytes = null;
            byte[] pwXBytes = null;

            // The first challenge is answered with the user name and the second with the password.
            // The prompt text in serverResponse is never read.
            if (!_userSent)
            {
                //Send user name for AUTH LOGIN
                textXBytes = Encoding.Default.GetBytes(_user);

                _userSent = true;

                //Return authenticate string value for AUTH LOGIN mechanism
                return string.Format("{0}\r\n", Convert.ToBase64String(textXBytes));
            }

            if (!_passSent)
            {
                //Send password for AUTH LOGIN
                pwXBytes = Encoding.Default.GetBytes(_pass);

                _passSent = true;

                //Return authenticate string for AUTH LOGIN mechanism
                return string.Format("{0}\r\n", Convert.ToBase64String(pwXBytes));
            }

            // A third challenge means the server asked for more than the two LOGIN steps.
            throw new SmtpServerException("500", "Invalid sequence for AUTH LOGIN!");
        }
    }
    #endregion class AuthLOGIN

    #region class AuthCRAMMD5

    /// <summary>
    /// AuthCRAMMD5 class to define support authentication mechanism Cram MD5
    /// </summary>
    internal class AuthCRAMMD5 : IAuth
    {
        /// <summary>
        /// CRAM-MD5 has a single challenge and response round, and this flag makes a second call
        /// throw.
        /// </summary>
        private bool _stepFinish = false;
        private string _user = "";
        private string _pass = "";

        /// <summary>
        /// Login method
        /// </summary>
        /// <param name="username">User string value</param>
        /// <param name="password">Password string value</param>
        /// <returns>AUTH CRAM-MD5 command</returns>
        public string Login(string username, string password)
        {
            //Set user string value
            _user = username;

            //Set password string value
            _pass = password;

            //Return AUTH CRAM-MD5 command string
            return "AUTH CRAM-MD5\r\n";
        }

        /// <summary>
        /// Logout method
        /// </summary>
        public void Logout()
        {

        }

        /// <summary>
        /// Challenge class
        /// </summary>
        /// <param name="serverResponse">Server response string</param>
        /// <returns>Authenticate string</returns>
        public string Challenge(string serverResponse)
        {
            byte[] byteCmd;
            string strDecoded = null;
                   
            if(_stepFinish)
                throw new SmtpServerException("500", "Invalid sequence for AUTH CRAM-MD5!");

            // A reply such as "334 <base64>" carries the challenge after the first space. With no
            // space, pos is -1 and the whole string is decoded.
            int pos = serverResponse.IndexOf(" ");
            byteCmd = Convert.FromBase64String(serverResponse.Substring(pos + 1).Trim());

            // The challenge is keyed with the password bytes. Encoding.Default makes non-ASCII
            // passwords depend on the machine's code page.
            string digest = CramMD5.GetMD5CramString(Encoding.Default.GetBytes(_pass), byteCmd);

            // The response is the user name and the digest separated by one space, then base64
            // encoded.
            strDecoded = string.Format("{0} {1}", _user, digest);
            _stepFinish = true;
            return string.Format("{0}\r\n", Convert.ToBase64String(Encoding.Default.GetBytes(strDecoded)));
        }
    }
    #endregion class AuthCRAMMD5

    #region class AuthNTLM

    /// <summary>
    /// AuthNTLM class define data structure of NTLM
    /// </summary>
    internal class AuthNTLM : IAuth
    {
        /// <summary>
        /// This stays false until the first token, built without server input, has been sent.
        /// </summary>
        private bool _authPacket3 = false;
        private NtlmClient ntlm = new NtlmClient();

        #region IAuth Members

        public string Login(string username, string password)
        {
            ntlm.Login("NTLM", username, password);
            return "AUTH NTLM\r\n";
        }

        public void Logout()
        {
            ntlm.Logout();
        }

        public string Challenge(string serverResponse)
        {
            byte[] byteCmd;
            string strDecoded = null;

            // The first call ignores serverResponse and sends the package's opening token.
            if (!_authPacket3)
            {
                strDecoded = Convert.ToBase64String(ntlm.Challenge(null));
                _authPacket3 = true;
            }
            else
            {
                // If the previous step already completed the context, another server challenge is
                // out of sequence.
                if (ntlm.IsChallenge)
                {
                    throw new SmtpServerException("500", "Invalid sequence for AUTH NTLM!");
                }

                // The token follows the first space of the reply, as in "334 <base64>".
                int pos = serverResponse.IndexOf(" ");
                byteCmd = Convert.FromBase64String(serverResponse.Substring(pos + 1).Trim());

                byte[] byteMessage = ntlm.Challenge(byteCmd);
                strDecoded = Convert.ToBase64String(byteMessage);
            }

            return string.Format("{0}\r\n", strDecoded);
        }

        #endregion

    }
    #endregion class AuthNTLM

    #region class AuthXOAUTH2

    /// <summary>
    /// AuthXOAUTH2 class define data structure of XOAUTH2
    /// </summary>
    internal class AuthXOAUTH2 : IAuth
    {
        #region IAuth Members

        /// <summary>
        /// Build AUTH XOAUTH2 command
        /// </summary>
        /// <param name="username">User name</param>
        /// <param name="accessToken">OAut2 access token</param>
        /// <returns>AUTH XOAUTH2 command string</returns>
        public string Login(string username, string accessToken)
        {
            // Fields are separated by 0x01 and the string ends with two 0x01 bytes. It is sent
            // whole as the initial response of the AUTH command.
            string authCode = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", username, accessToken);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(authCode);
            return string.Format("AUTH XOAUTH2 {0}\r\n", Convert.ToBase64String(bytes));
        }

        public void Logout()
        {
            //Empty for XOAUTH2
        }

        public string Challenge(string serverResponse)
        {
            // Every XOAUTH2 challenge is treated as a failure and its text is reported. A null
            // response is reported as "Unknown".
            throw new SmtpServerException("500", string.Format("False response from XOAUTH2: {0}!", serverResponse!=null?serverResponse.Trim():"Unknown"));
        }

        #endregion
    }

    #endregion class AuthXOAUTH2

    #region class AuthMSN

    /// <summary>
    /// AuthMSN class define data structure of MSN
    /// </summary>
    internal class AuthMSN : IAuth
    {
        NtlmClient msn = new NtlmClient();
        /// <summary>
        /// This stays false until the opening token, produced without server input, has been sent.
        /// </summary>
        bool _clientConnected = false;

        #region IAuth Members

        public string Login(string username, string password)
        {
            msn.Login("MSN", username, password);
            return "AUTH MSN\r\n";
        }

        public void Logout()
        {
            msn.Logout();
        }

        public string Challenge(string serverResponse)
        {
            byte[] byteCmd, recvBlob;

            if (!_clientConnected)
            {
                recvBlob = msn.Challenge(null);
                _clientConnected = true;
                return string.Format("{0}\r\n", Convert.ToBase64String(recvBlob));
            }
            
            // If the previous step completed the context, another challenge is out of sequence.
            if(msn.IsChallenge)
                throw new SmtpServerException("500", "Invalid sequence for AUTH MSN!");

            // The token follows the first space of the reply, as in "334 <base64>".
            int pos = serverResponse.IndexOf(" ");
            byteCmd = Convert.FromBase64String(serverResponse.Substring(pos + 1).Trim());

            recvBlob = msn.Challenge(byteCmd);
            return string.Format("{0}\r\n", Convert.ToBase64String(recvBlob));
        }

        #endregion
    }
    #endregion class AuthMSN

    #region class AuthPLAIN

    /// <summary>
    /// AuthPLAIN class to define support authentication mechanism login
    /// </summary>
    internal class AuthPLAIN : IAuth
    {
        private string username = "";
        private string password = "";
        private string authCode = "";
        private bool _beginChallenge = false;

        /// <summary>
        /// Login method
        /// </summary>
        /// <param name="username">User name string value</param>
        /// <param name="password">Password string value</param>
        /// <returns>AUTH PLAIN commmand string</returns>
        public string Login(string username, string password)
        {
            this.username = username;
            this.password = password;
            byte[] usernameBytes = Encoding.Default.GetBytes(this.username);
            byte[] passwordBytes = Encoding.Default.GetBytes(this.password);
            // The layout is [0][user][0][pass] with an empty authorization identity. For example,
            // user "a" and password "bc" give 00 61 00 62 63, which is 5 bytes. New arrays are
            // zero-filled, so positions 0 and 1 + user length stay zero.
            byte[] authBytes = new byte[usernameBytes.Length + passwordBytes.Length + 2];
            Buffer.BlockCopy(usernameBytes, 0, authBytes, 1, usernameBytes.Length);
            Buffer.BlockCopy(passwordBytes, 0, authBytes, 1 + usernameBytes.Length + 1, passwordBytes.Length);
            this.authCode = System.Convert.ToBase64String(authBytes);
            return string.Format("AUTH PLAIN {0}\r\n", this.authCode);
        }

        /// <summary>
        /// Logout method
        /// </summary>
        public void Logout()
        {
            //Empty for AUTH PLAIN
        }

        /// <summary>
        /// Challenge method
        /// </summary>
        /// <param name="serverResponse">Communication response of SMTP server</param>
        /// <returns>Authenticate string value needed for AUTH PLAIN mechanism</returns>
        public string Challenge(string serverResponse)
        {
            // The credentials already went out with AUTH PLAIN. If the server still prompts, they
            // are resent once, and any further prompt throws.
            if (this._beginChallenge)
                throw new SmtpServerException("500", "Invalid sequence for AUTH PLAIN!");

            this._beginChallenge = true;
            return string.Format("{0}\r\n", this.authCode);
        }
    }
    #endregion class AuthPLAIN
}
