/*
 * Collects bytes in a growable in-memory buffer and implements several SMTP authentication
 * exchanges behind the shared _ISmtpAuth interface, along with part of an SSPI security context.
 * Each authenticator is driven the same way: DoCommand stores or prepares the credentials and
 * returns the opening command, then GetResponse is called with each server reply and returns the
 * next line to send. GetResponse throws SmtpServerException once the exchange has nothing more to
 * give. The two SSPI-based authenticators hand token generation to an _SspiContext, which must be
 * initialized with a package name and credentials before any token is produced, and whose Release
 * is called from their Reset.
 */
namespace EASendMail
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    
    /// <summary>
    /// Accumulates written bytes in a MemoryStream so they can be read back as a _ByteBuffer, a
    /// byte array or a decoded string.
    /// </summary>
    internal sealed class _CryptoUtils
    {
        #region 字段
        private MemoryStream m_Stream;
        #endregion

        #region 构造函数
        public _CryptoUtils()
        {
            this.m_Stream = new MemoryStream();
        }

        /// <summary>
        /// maxSize only sets the stream's initial capacity, and the stream still grows past it when
        /// more is written.
        /// </summary>
        public _CryptoUtils(int maxSize)
        {
            this.m_Stream = new MemoryStream(maxSize);
        }

        #endregion

        #region 方法
		
		public void Write(_ByteBuffer buffer)
        {
            // Only the first m_Size bytes of the buffer's array are written, so unused capacity at
            // its end is never copied.
            this.Write(buffer.m_Buffer, 0, buffer.m_Size);
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            this.m_Stream.Write(buffer, offset, size);
        }

        public void Write(byte[] buffer)
        {
            this.m_Stream.Write(buffer, 0, buffer.Length);
        }

        public void Write(byte val)
        {
            this.m_Stream.WriteByte(val);
        }
		
        #endregion
		
		#region 属性
		
		public int Size
        {
            // The stream length is cast to int, so the value is only meaningful while the content
            // stays within Int32 range.
            get { return (int)m_Stream.Length; }
        }

        #endregion

        #region 公共方法

        public _ByteBuffer Read()
        {
            // ToArray copies the whole content whatever the stream position, so reads can be
            // repeated and do not consume data.
            return new _ByteBuffer(m_Stream.ToArray());
        }

        public string Read(System.Text.Encoding enc)
        {
            byte[] buffer = m_Stream.ToArray();
            return enc.GetString(buffer, 0, buffer.Length);
        }

        public byte[] Read_Bs()
        {
            return m_Stream.ToArray();
        }

        public void Clear()
        {
            // Rewinding and truncating to zero empties the buffer while keeping the stream object,
            // so later writes start again at offset 0.
            m_Stream.Seek(0, SeekOrigin.Begin);
            m_Stream.SetLength(0);
        }
        #endregion
    }
    
    
    
    internal class _CramMd5Auth : _ISmtpAuth 
    {
        #region 
        
        /// <summary>
        /// Set after the one challenge has been answered; a second challenge makes GetResponse
        /// throw.
        /// </summary>
        private bool m_bLogined;

        public String DoCommand(String sUser, String sPassword)
        {
            m_sUser = sUser;
            m_sPassword = sPassword;
            return _StringTable.Get(10715);
        }

        public void Reset()
        {
            
        }

        /// <summary>
        /// Handles a single CRAM-MD5 style round: it decodes the server challenge, signs it and
        /// returns the encoded reply.
        /// </summary>
        public String GetResponse(String sServerResponse)
        {
            byte[] decoded;
            String sDigest;
            String sAccount;

            if (m_bLogined)
                throw new SmtpServerException(_StringTable.Get(11081), _StringTable.Get(11075));

            // The challenge text is taken from just after a separator; if the separator is absent,
            // n is -1 and the whole reply (Substring(0)) is decoded.
            int n = sServerResponse.IndexOf(_StringTable.Get(10930));
            decoded = Convert.FromBase64String(sServerResponse.Substring(n + 1).Trim());

            // The digest is an HMAC-MD5 keyed with the password bytes in the system default
            // encoding, computed over the decoded challenge bytes.
            sDigest = _HashHelper.HmacMd5(Encoding.Default.GetBytes(m_sPassword), decoded);
            sAccount = String.Format(_StringTable.Get(10932), m_sUser, sDigest);
            m_bLogined = true;

            // The user and digest are combined into one account string and Base64-encoded in the
            // default encoding before being formatted into the reply line.
            return String.Format(_StringTable.Get(10892), Convert.ToBase64String(Encoding.Default.GetBytes(sAccount)));
        }//end 

        private String m_sUser = "";
        private String m_sPassword = "";

        #endregion
    }//End class
    
    
    internal class _LoginAuth : _ISmtpAuth 
    {
        #region
        /// <summary>
        /// These two flags step the exchange forward: the first reply sends the user name, the
        /// second the password, and any later reply throws.
        /// </summary>
        private bool m_bUserSent;
        private bool m_bPasswordSent;

        public String DoCommand(String sUser, String sPassword)
        {
            m_sUser = sUser;
            m_sPassword = sPassword;
            return _StringTable.Get(10504);
        }

        public void Reset()
        {

        }

        public String GetResponse(String sServerResponse)
        {
            byte[] raw;
            // The server's text is ignored; only the call count chooses what to send, each value
            // Base64-encoded in the default encoding.
            if (!m_bUserSent)
            {
                raw = Encoding.Default.GetBytes(m_sUser);
                m_bUserSent = true;
                return String.Format(_StringTable.Get(10495), Convert.ToBase64String(raw));
            }

            if (!m_bPasswordSent)
            {
                raw = Encoding.Default.GetBytes(m_sPassword);
                m_bPasswordSent = true;
                return String.Format(_StringTable.Get(10495), Convert.ToBase64String(raw));
            }

            throw new SmtpServerException(_StringTable.Get(10486), _StringTable.Get(10442));
        }//end

        private String m_sUser = "";
        private String m_sPassword = "";

        #endregion
    }//End class
    
    
    internal class _SspiAuthA : _ISmtpAuth 
    {
        #region
        /// <summary>
        /// False until the first token has been sent; that first call passes no server input to the
        /// context.
        /// </summary>
        private bool m_bStarted;

        public String DoCommand(String sUser, String sPassword)
        {
            m_Context.Initialize(_StringTable.Get(10539), sUser, sPassword);
            return _StringTable.Get(9707);
        }

        public void Reset()
        {
            m_Context.Release();
        }

        /// <summary>
        /// The first call ignores sServerResponse and returns the context's initial token; each
        /// later call decodes the server's Base64 token after a separator and feeds it back to get
        /// the next one.
        /// </summary>
        public String GetResponse(String sServerResponse)
        {
            byte[] decoded, token;
            if (!m_bStarted)
            {
                token = m_Context.NextToken(null);
                m_bStarted = true;
                return String.Format(_StringTable.Get(9700), Convert.ToBase64String(token));
            }

            // Once the context reports completion, any further server challenge ends the exchange
            // with an exception.
            if (m_Context.Completed)
                throw new SmtpServerException(_StringTable.Get(9722), _StringTable.Get(9535));

            // If the separator is not found, n is -1 and the entire trimmed reply is decoded.
            int n = sServerResponse.IndexOf(_StringTable.Get(14657));
            decoded = Convert.FromBase64String(sServerResponse.Substring(n + 1).Trim());
            token = m_Context.NextToken(decoded);
            return String.Format(_StringTable.Get(9700), Convert.ToBase64String(token));
        }//end

        private _SspiContext m_Context = new _SspiContext();

        #endregion
    }//End class
    
    
    /// <summary>
    /// Follows the same token exchange as _SspiAuthA, differing only in the package name and the
    /// command strings taken from the table.
    /// </summary>
    internal class _SspiAuthB : _ISmtpAuth 
    {
        #region
        private bool m_bStarted;

        public String DoCommand(String sUser, String sPassword)
        {
            m_Context.Initialize(_StringTable.Get(10503), sUser, sPassword);
            return _StringTable.Get(10602);
        }

        public void Reset()
        {
            m_Context.Release();
        }

        public String GetResponse(String sServerResponse)
        {
            byte[] decoded, token;
            if (!m_bStarted)
            {
                token = m_Context.NextToken(null);
                m_bStarted = true;
                return String.Format(_StringTable.Get(10609), Convert.ToBase64String(token));
            }

            if (m_Context.Completed)
                throw new SmtpServerException(_StringTable.Get(10615), _StringTable.Get(10585));

            int n = sServerResponse.IndexOf(_StringTable.Get(10379));
            decoded = Convert.FromBase64String(sServerResponse.Substring(n + 1).Trim());
            token = m_Context.NextToken(decoded);
            return String.Format(_StringTable.Get(10609), Convert.ToBase64String(token));
        }//end

        private _SspiContext m_Context = new _SspiContext();

        #endregion
    }//End class
    
    
    internal class _XOAuth2Auth : _ISmtpAuth 
    {
        #region
        /// <summary>
        /// The whole authentication string is built from the user and token, UTF-8 encoded and sent
        /// Base64-encoded in the first command, so no further round is expected.
        /// </summary>
        public String DoCommand(String sUser, String sToken)
        {
            String sAuth = String.Format(_StringTable.Get(10543), sUser, sToken);
            byte[] raw = Encoding.UTF8.GetBytes(sAuth);
            return String.Format(_StringTable.Get(12181), Convert.ToBase64String(raw));
        }

        public void Reset()
        {

        }

        /// <summary>
        /// Any server reply reaching here is treated as a failure; its trimmed text, or a default
        /// text when null, goes into the exception message.
        /// </summary>
        public String GetResponse(String sServerResponse)
        {
            throw new SmtpServerException(_StringTable.Get(12273),
                String.Format(_StringTable.Get(12237), sServerResponse != null ? sServerResponse.Trim() : _StringTable.Get(12079)));
        }//end

        #endregion
    } //End class
    
    
    /// <summary>
    /// Sends all credentials in the opening command and answers at most one server prompt by
    /// resending the same encoded string.
    /// </summary>
    internal class _PlainAuth : _ISmtpAuth 
    {
        #region
        private bool m_bLogined;

        public String DoCommand(String sUser, String sPassword)
        {
            m_sUser = sUser;
            m_sPassword = sPassword;

            byte[] user = Encoding.Default.GetBytes(m_sUser);
            byte[] password = Encoding.Default.GetBytes(m_sPassword);
            // Layout follows SASL PLAIN: a zero byte, the user, a zero byte, then the password.
            // Example: user "ab" and password "xy" give 6 bytes 0,'a','b',0,'x','y'.
            byte[] raw = new byte[user.Length + password.Length + 2];
            Buffer.BlockCopy(user, 0, raw, 1, user.Length);
            Buffer.BlockCopy(password, 0, raw, 1 + user.Length + 1, password.Length);

            m_sAuthString = Convert.ToBase64String(raw);
            return String.Format(_StringTable.Get(10381), m_sAuthString);
        }

        public void Reset()
        {

        }

        /// <summary>
        /// The first prompt gets the stored m_sAuthString again; a second prompt throws.
        /// </summary>
        public String GetResponse(String sServerResponse)
        {
            if (m_bLogined)
                throw new SmtpServerException(_StringTable.Get(10755), _StringTable.Get(10759));

            m_bLogined = true;
            return String.Format(_StringTable.Get(10854), m_sAuthString);
        }//end

        private String m_sUser = "";
        private String m_sPassword = "";
        private String m_sAuthString = "";

        #endregion
    }//End class
    
    
    internal sealed partial class _SspiContext
    {
        #region fields
        private bool m_bCredentialsReady;
        private bool m_bCredentialsAcquired;
        private bool m_bContextCreated;
        private _SspiNative.SecHandle m_hCredential;
        private _SspiNative.SecHandle m_hContext;
        private uint m_nMaxTokenSize;
        private _SspiNative.SecWinntAuthIdentity m_Identity;
        private bool m_bCompleted;
        /// <summary>
        /// Unmanaged buffer sized to the package's maximum token length plus one, allocated in
        /// Initialize.
        /// </summary>
        private IntPtr m_pTokenBuffer = IntPtr.Zero;
        private String m_sPackage = "";
        private IntPtr m_pExpiry = IntPtr.Zero;
        private IntPtr m_pIdentity = IntPtr.Zero;
        #endregion

        #region class
        public _SspiContext()
        {
        }

        public void Initialize(String sPackage, String sUser, String sPassword)
        {
            IntPtr pInfo = IntPtr.Zero;
            int status = 0;
            m_sPackage = sPackage;

            // Looks up the named security package; a non-OK status is raised as a Win32Exception
            // before any memory is allocated.
            status = _SspiNative.QuerySecurityPackageInfo(m_sPackage, ref pInfo);
            if (status != _SspiNative.SEC_E_OK)
                throw new Win32Exception(status);

            // The package info is copied into a managed struct before FreeContextBuffer releases
            // the SSPI-owned memory, so cbMaxToken stays readable afterwards.
            _SspiNative.SecPkgInfo info = (_SspiNative.SecPkgInfo)Marshal.PtrToStructure(pInfo, typeof(_SspiNative.SecPkgInfo));
            _SspiNative.FreeContextBuffer(pInfo);
            uint nMaxToken = info.cbMaxToken;

            m_pTokenBuffer = Marshal.AllocHGlobal((int)nMaxToken + 1);
            m_nMaxTokenSize = nMaxToken;
            SetIdentity(sUser, sPassword);
        }

        private void SetIdentity(String sUser, String sPassword)
        {
            // When both user and password match a fixed table value, ignoring case, or are both
            // null or empty, no identity is built and m_pIdentity stays zero, so
            // AcquireCredentialsHandle receives no explicit identity.
            if (String.Compare(sUser, _StringTable.Get(10488), true) == 0 &&
                String.Compare(sPassword, _StringTable.Get(10488), true) == 0)
                return;

            if (String.IsNullOrEmpty(sUser) && String.IsNullOrEmpty(sPassword))
                return;

            // Unicode flag: the lengths set below are character counts of the BSTR strings, not
            // byte counts.
            m_Identity.Flags = (uint)_SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;

            String sName = sUser;
            String sDomain = "";
            // Any separator character from the table splits the name as domain and name; '@' is
            // tried only when none of those is found. Example: "bob@corp" gives name "bob", domain
            // "corp".
            int n = sUser.IndexOfAny(_StringTable.Get(10485).ToCharArray());
            if (n != -1)
            {
                sDomain = sUser.Substring(0, n).Trim();
                sName = sUser.Substring(n + 1).Trim();
            }
            else if ((n = sUser.IndexOf('@')) != -1)
            {
                sName = sUser.Substring(0, n).Trim();
                sDomain = sUser.Substring(n + 1).Trim();
            }

            m_Identity.User = Marshal.StringToBSTR(sName);
            m_Identity.UserLength = (uint)sName.Length;
            // An empty domain is passed as a null pointer with length 0 rather than as an empty
            // string.
            m_Identity.Domain = sDomain.Length != 0 ? Marshal.StringToBSTR(sDomain) : IntPtr.Zero;
            m_Identity.DomainLength = (uint)sDomain.Length;
            m_Identity.Password = Marshal.StringToBSTR(sPassword);
            m_Identity.PasswordLength = (uint)sPassword.Length;

            // The identity is copied into unmanaged memory so its address can be passed to
            // AcquireCredentialsHandle.
            m_pIdentity = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(_SspiNative.SecWinntAuthIdentity)));
            Marshal.StructureToPtr(m_Identity, m_pIdentity, false);
        }

        private void AcquireCredentials()
        {
            if (m_bCredentialsReady)
                return;

            // Room for two SecurityInteger values is reserved for the expiry output.
            m_pExpiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(_SspiNative.SecurityInteger)) * 2);

            int status = 0;
            status = _SspiNative.AcquireCredentialsHandle(null, m_sPackage, _SspiNative.SECPKG_CRED_OUTBOUND,
                IntPtr.Zero, m_pIdentity, IntPtr.Zero, IntPtr.Zero, ref m_hCredential, m_pExpiry);
            // Only negative status values are treated as failure; zero and positive informational
            // codes are accepted.
            if (status < 0)
                throw new Win32Exception(status);

            m_bCredentialsAcquired = true;
        }

        /// <summary>
        /// Read by the SSPI authenticators to stop answering once the handshake is finished; only
        /// this class can set it.
        /// </summary>
        public bool Completed
        {
            get { return m_bCompleted; }
            private set { m_bCompleted = value; }
        }
        #endregion
    }//End class
}
