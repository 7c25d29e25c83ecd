/*
 * Builds the client side of several SMTP AUTH exchanges and provides a growable byte buffer. Each
 * login class returns its opening command from GetLoginCommand and then one reply line per server
 * prompt from GetNextResponse, throwing SmtpServerException with code "500" when a prompt arrives
 * out of sequence. The NTLM and MSN classes hand the token work to SspiSession, which wraps
 * Windows SSPI through WinNative. Its calls must run in order: SetUser first, then GetNegotiate
 * once per round, then Reset to release unmanaged memory and handles. ByteBuilder collects bytes
 * in a MemoryStream and hands out copies of them.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace EASendMail
{
    /// <summary>
    /// Collects bytes in a MemoryStream. ToBlock, GetString and ToArray each return a copy of
    /// everything written so far, so the builder can still be appended to afterwards.
    /// </summary>
    internal sealed class ByteBuilder
    {
        private MemoryStream m_Stream;

        public ByteBuilder()
        {
            m_Stream = new MemoryStream();
        }
        /// <summary>
        /// The capacity only sets the initial allocation, and the stream still grows past it.
        /// </summary>
        public ByteBuilder(int capacity)
        {
            m_Stream = new MemoryStream(capacity);
        }
        /// <summary>
        /// Only the first block.Length bytes of block.Data are appended, so a block whose array is
        /// larger than its length adds just its used part.
        /// </summary>
        public void AppendBlock(ByteBlock block)
        {
            Append(block.Data, 0, block.Length);
        }
        public void Append(Byte[] buffer, int offset, int count)
        {
            m_Stream.Write(buffer, offset, count);
        }
        public void Append(Byte[] buffer)
        {
            m_Stream.Write(buffer, 0, buffer.Length);
        }
        public void AppendByte(Byte value)
        {
            m_Stream.WriteByte(value);
        }
        public Int32 Length
        {
            get { return (Int32)m_Stream.Length; }
        }
        public ByteBlock ToBlock()
        {
            return new ByteBlock(m_Stream.ToArray());
        }
        /// <summary>
        /// ToArray returns the whole contents regardless of the stream position, so the decoded
        /// text always covers every appended byte.
        /// </summary>
        public String GetString(System.Text.Encoding encoding)
        {
            Byte[] bytes = m_Stream.ToArray();
            return encoding.GetString(bytes, 0, bytes.Length);
        }
        public Byte[] ToArray()
        {
            return m_Stream.ToArray();
        }
        /// <summary>
        /// Seeking to the start before truncating keeps the same stream, and the next append then
        /// writes at offset zero.
        /// </summary>
        public void Clear()
        {
            m_Stream.Seek(0, SeekOrigin.Begin);
            m_Stream.SetLength(0);
        }
    }
}
namespace EASendMail
{
    /// <summary>
    /// Answers exactly one CRAM-MD5 challenge. The base64 text after the server's status code is
    /// decoded, hashed with the password by OpenSmtpSecLib.GetCramMd5, and returned as base64 of
    /// "user digest".
    /// </summary>
    internal class CramMd5Login : IAuthLogin
    {
        // AUTH CRAM-MD5
        Boolean m_bLoggedIn = false;
        String m_szUserName = "";
        String m_szPassword = "";
        /// <summary>
        /// Only stores the credentials for the later challenge step, because the command itself
        /// carries no data.
        /// </summary>
        public String GetLoginCommand(String szUser, String szPassword)
        {
            m_szUserName = szUser;
            m_szPassword = szPassword;
            return "AUTH CRAM-MD5\r\n";
        }
        public void ResetStates()
        {
        }
        public String GetNextResponse(String szServer)
        {
            if (m_bLoggedIn == true)
            {
                throw new EASendMail.SmtpServerException("500", "Invalid sequence for AUTH CRAM-MD5!");
            }
            // If there is no space, IndexOf gives -1 and the whole line is decoded. For "334 XYZ",
            // nPos is 3 and the trimmed text from index 4, "XYZ", is decoded.
            int nPos = szServer.IndexOf(" ");
            Byte[] response = Convert.FromBase64String(szServer.Substring(nPos + 1, szServer.Length - (nPos + 1)).Trim());
            // Password bytes come from the platform default encoding, not UTF-8.
            String digest = OpenSmtpSecLib.GetCramMd5(System.Text.Encoding.Default.GetBytes(m_szPassword), response);
            String ret = String.Format("{0} {1}", m_szUserName, digest);
            String cram = ret;
            String cra = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(cram));
            // The flag is set only after the reply is fully built, so a malformed challenge that
            // makes decoding throw still leaves a later call allowed.
            m_bLoggedIn = true;
            return String.Format("{0}\r\n", cra);
        }
    }
}
namespace EASendMail
{
    /// <summary>
    /// Runs the two-step LOGIN exchange. The first reply is the base64 user name, the second is the
    /// base64 password, and a third call throws.
    /// </summary>
    internal class AuthLogin : IAuthLogin
    {
        // Login mechnism of LOGIN, String "AUTH LOGIN"
        String m_szUserName = "";
        String m_szPassword = "";
        Boolean bSentUser = false;
        Boolean bSentPwd = false;
        public String GetLoginCommand(String szUser, String szPassword)
        {
            m_szUserName = szUser;
            m_szPassword = szPassword;
            return "AUTH LOGIN\r\n";
        }
        public void ResetStates()
        {
        }
        /// <summary>
        /// The server's prompt text is never inspected, and the reply order depends only on the two
        /// flags.
        /// </summary>
        public String GetNextResponse(String szServer)
        {
            if (bSentUser == false)
            {
                Byte[] szBuffer = System.Text.Encoding.Default.GetBytes(m_szUserName);
                bSentUser = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(szBuffer));
            }
            else if (bSentPwd == false)
            {
                Byte[] szBuffer = System.Text.Encoding.Default.GetBytes(m_szPassword);
                bSentPwd = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(szBuffer));
            }
            else
            {
                throw new EASendMail.SmtpServerException("500", "Invalid sequence for AUTH LOGIN!");
            }
        }
    }
}
namespace EASendMail
{
    /// <summary>
    /// Drives an SspiSession with the security package named "MSN", following the same round
    /// structure as NtlmLogin.
    /// </summary>
    internal class MsnLogin : IAuthLogin
    {
        Boolean m_bSentCommand = false;
        SspiSession m_Ntlm = new SspiSession();
        public String GetLoginCommand(String szUser, String szPassword)
        {
            m_Ntlm.SetUser("MSN", szUser, szPassword);
            return "AUTH MSN\r\n";
        }
        public void ResetStates()
        {
            m_Ntlm.Reset();
        }
        /// <summary>
        /// The first call sends the opening token built without server data. Each later call
        /// decodes the server challenge after the first space and feeds it into the same security
        /// context.
        /// </summary>
        public String GetNextResponse(String szServer)
        {
            if (m_bSentCommand == false)
            {
                Byte[] seq1 = m_Ntlm.GetNegotiate(null);
                m_bSentCommand = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(seq1));
            }
            // Once the session reports the exchange complete, any further server prompt is treated
            // as a protocol error.
            if (m_Ntlm.Authenticated == true)
            {
                throw new EASendMail.SmtpServerException("500", "Invalid sequence for AUTH MSN!");
            }
            int nPos = szServer.IndexOf(" ");
            Byte[] challenge = Convert.FromBase64String(szServer.Substring(nPos + 1, szServer.Length - (nPos + 1)).Trim());
            Byte[] seq3 = m_Ntlm.GetNegotiate(challenge);
            return String.Format("{0}\r\n", Convert.ToBase64String(seq3));
        }
    }
}
namespace EASendMail
{
    /// <summary>
    /// Runs the multi-round NTLM exchange through an SspiSession. Each GetNextResponse call
    /// produces one base64 token line.
    /// </summary>
    internal class NtlmLogin : IAuthLogin
    {
        // Login mechnism of NTLM, String "AUTH NTLM"
        SspiSession m_Ntlm = new SspiSession();
        Boolean m_bSentCommand = false;
        public String GetLoginCommand(String szUser, String szPassword)
        {
            m_Ntlm.SetUser("NTLM", szUser, szPassword);
            return "AUTH NTLM\r\n";
        }
        public void ResetStates()
        {
            m_Ntlm.Reset();
        }
        public String GetNextResponse(String szServer)
        {

            // The first response after "AUTH NTLM" is the negotiate token, and it needs no server
            // input, so null is passed.
            if (m_bSentCommand == false)
            {
                Byte[] seq1 = m_Ntlm.GetNegotiate(null);
                m_bSentCommand = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(seq1));
            }

            if (m_Ntlm.Authenticated == true)
            {
                throw new EASendMail.SmtpServerException("500", "Invalid sequence for AUTH NTLM!");
            }

            // The challenge follows the status code, for example "334 <base64>". With no space,
            // nPos + 1 is 0 and the whole line is decoded.
            int nPos = szServer.IndexOf(" ");

            Byte[] challenge = Convert.FromBase64String(szServer.Substring(nPos + 1, szServer.Length - (nPos + 1)).Trim());
            Byte[] seq3 = m_Ntlm.GetNegotiate(challenge);
            return String.Format("{0}\r\n", Convert.ToBase64String(seq3));
        }
    }
}
namespace EASendMail
{
    /// <summary>
    /// Sends the whole credential inside the AUTH command, so any prompt the server sends back is
    /// treated as failure.
    /// </summary>
    internal class XOAuth2Login : IAuthLogin
    {
        public String GetLoginCommand(String szUser, String szPassword)
        {
            String authStr = String.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", szUser, szPassword);
            Byte[] encode = System.Text.Encoding.UTF8.GetBytes(authStr);

            return String.Format("AUTH XOAUTH2 {0}\r\n", Convert.ToBase64String(encode));
        }
        public void ResetStates()
        {
        }
        public String GetNextResponse(String szServer)
        {
            // The error text carries the trimmed server reply, or "Unknown" when the reply is
            // null.
            throw new EASendMail.SmtpServerException("500", String.Format("False response from XOAUTH2: {0}!", (szServer == null) ? "Unknown" : szServer.Trim()));
        }
    }
}
namespace EASendMail
{
    // Login mechnism of AUTH PLAIN, String "AUTH PLAIN"
    internal class PlainLogin : IAuthLogin
    {
        // user name
        String m_szUserName = "";
        // password
        String m_szPassword = "";

        /// <summary>
        /// Keeps the encoded credential from GetLoginCommand so GetNextResponse can resend it if
        /// the server prompts once.
        /// </summary>
        String m_szOutput = "";

        Boolean m_bSentAuth = false;


        public String GetLoginCommand(String szUser, String szPassword)
        {
            m_szUserName = szUser;
            m_szPassword = szPassword;

            Byte[] szBuffer = null;
            Byte[] szUser1 = System.Text.Encoding.Default.GetBytes(m_szUserName);
            Byte[] szPass = System.Text.Encoding.Default.GetBytes(m_szPassword);
            // The layout is NUL, user, NUL, password, with an empty leading authorization
            // identity. Sizes come from the encoded byte lengths. For example, user "abc" and password
            // "wxyz" give 3 + 4 + 2 = 9 bytes.
            szBuffer = new Byte[szUser1.Length + szPass.Length + 2];
            // The new array is zero-filled, so writing the user at offset 1 leaves the leading NUL
            // in place.
            Buffer.BlockCopy(szUser1, 0, szBuffer, 1, szUser1.Length);
            // With user "abc", the user occupies indices 1 to 3 and index 4 stays NUL, so the
            // password "wxyz" fills indices 5 to 8.
            Buffer.BlockCopy(szPass, 0, szBuffer, 1 + szUser1.Length + 1, szPass.Length);

            m_szOutput = Convert.ToBase64String(szBuffer);
            return String.Format("AUTH PLAIN {0}\r\n", m_szOutput);
        }
        public void ResetStates()
        {
        }
        /// <summary>
        /// Only one resend is allowed, and a second prompt throws.
        /// </summary>
        public String GetNextResponse(String szServer)
        {
            if (m_bSentAuth == true)
            {
                throw new EASendMail.SmtpServerException("500", "Invalid sequence for AUTH PLAIN!");
            }
            m_bSentAuth = true;
            return String.Format("{0}\r\n", m_szOutput);
        }
    }
}
namespace EASendMail
{
    /// <summary>
    /// Holds the client side of one SSPI authentication context. The flags and pointers record what
    /// has been acquired so Reset frees only what exists.
    /// </summary>
    internal sealed class SspiSession
    {
        private bool m_bContextStarted = false;
        private bool m_bHaveCredentials = false;
        private bool m_bHaveContext = false;

        /// <summary>
        /// First receives the package-info pointer from QuerySecurityPackageInfo, then is reused as
        /// the output token buffer that holds cbMaxToken + 1 bytes.
        /// </summary>
        private IntPtr m_pTokenBuffer = IntPtr.Zero;
        private WinNative.SEC_WINNT_AUTH_IDENTITY m_Identity;
        private String m_szPackage = "";
        private IntPtr m_pExpiry = IntPtr.Zero;

        WinNative.SecHandle m_Credentials, m_Context;

        private UInt32 m_cbMaxToken;
        /// <summary>
        /// Stays IntPtr.Zero when SetIdentity returns early, so AcquireCredentialsHandle gets no
        /// explicit identity and uses the current logon's credentials.
        /// </summary>
        private IntPtr m_pIdentity = IntPtr.Zero;
        private bool m_bAuthenticated = false;

        public SspiSession()
        {
        }
        /// <summary>
        /// Must run before GetNegotiate, because it sets the package, the maximum token size and
        /// the output buffer that GetNegotiate relies on.
        /// </summary>
        public void SetUser(String szPackage, String szUser, String szPassword)
        {
            m_szPackage = szPackage;
            Int32 ret = WinNative.QuerySecurityPackageInfo(m_szPackage, ref m_pTokenBuffer);
            if (ret != WinNative.SEC_E_OK)
            {
                throw new System.ComponentModel.Win32Exception(ret);
            }

            WinNative.SecPkgInfo pkgInfo = (WinNative.SecPkgInfo)Marshal.PtrToStructure(m_pTokenBuffer, typeof(WinNative.SecPkgInfo));
            // The package info is copied into a managed struct before its native buffer is freed,
            // so cbMaxToken remains readable.
            WinNative.FreeContextBuffer(m_pTokenBuffer);
            m_cbMaxToken = pkgInfo.cbMaxToken;
            // The UInt32 is converted to int through its text form, and one extra byte is
            // allocated beyond the package's maximum.
            m_pTokenBuffer = Marshal.AllocHGlobal(Int32.Parse(pkgInfo.cbMaxToken.ToString()) + 1);

            SetIdentity(szUser, szPassword);
        }
        private void SetIdentity(String szUser, String szPassword)
        {
            // If the user and password are both "NTLM" in any case, or both empty, no identity is
            // built and the logon credentials are used.
            if (0 == String.Compare(szUser, "NTLM", true) &&
                0 == String.Compare(szPassword, "NTLM", true))
            {
                return;
            }
            if (String.IsNullOrEmpty(szUser) && String.IsNullOrEmpty(szPassword)) return;

            // Init data to be passed into the native function.
            m_Identity.Flags = (UInt32)WinNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;
            int j;
            String user = null;
            String domain = null;
            // In a name containing \ or /, the text before the separator becomes the domain and the
            // text after it the user. For example, "dom\name" gives user "name" and domain
            // "dom".
            if (szUser.IndexOfAny(@"\/".ToCharArray()) != -1)
            {
                j = szUser.IndexOfAny(@"\/".ToCharArray());
                domain = szUser.Substring(0, j).Trim();
                user = szUser.Substring(j + 1).Trim();
            }
            else if ((j = szUser.IndexOf('@')) != -1)
            {
                String tmp = null;
                tmp = szUser.Substring(0, j).Trim();
                domain = szUser.Substring(j + 1).Trim();
                user = tmp;
            }
            else
            {
                user = szUser;
                domain = "";
            }

            m_Identity.User = Marshal.StringToBSTR(user);
            // The lengths are character counts, which matches the Unicode identity flag set above.
            m_Identity.UserLength = (UInt32)user.Length;
            // An empty domain is passed as a null pointer rather than as an empty string.
            m_Identity.Domain = (domain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(domain);
            m_Identity.PasswordLength = (UInt32)szPassword.Length;
            m_Identity.Password = Marshal.StringToBSTR(szPassword);
            m_Identity.DomainLength = (UInt32)domain.Length;

            // Package the structure in unmanaged memory to be passed into the native function.
            m_pIdentity = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinNative.SEC_WINNT_AUTH_IDENTITY)));
            Marshal.StructureToPtr(m_Identity, m_pIdentity, false);
        }


        /// <summary>
        /// Runs on every GetNegotiate call but does its work only until the first context round
        /// succeeds. After that, the existing credentials handle is reused.
        /// </summary>
        private void AcquireCredentials()
        {
            if (m_bContextStarted != false)
            {
                return;
            }
            Int32 j = 0;
            // Holds two SECURITY_INTEGER slots for expiry output, and InitializeSecurityContext
            // later writes to the same block.
            m_pExpiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinNative.SECURITY_INTEGER)) * 2);
            j = WinNative.AcquireCredentialsHandle(null, m_szPackage,
                            WinNative.SECPKG_CRED_OUTBOUND,
                            IntPtr.Zero,
                            m_pIdentity,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            ref m_Credentials,
                            m_pExpiry);

            // Negative SSPI status codes are errors, while zero and positive informational codes
            // pass.
            if (j < 0)
            {
                throw new System.ComponentModel.Win32Exception(j);
            }
            m_bHaveCredentials = true;
        }
        public bool Authenticated
        {
            get { return m_bAuthenticated; }
            private set { m_bAuthenticated = value; }
        }
        /// <summary>
        /// Performs one SSPI round and returns the token bytes to send. A null or empty challenge
        /// builds no input buffer.
        /// </summary>
        public Byte[] GetNegotiate(Byte[] challenge)
        {
            UInt32 contextReq = 0;
            Int32 ret = 0;
            IntPtr pOutput = IntPtr.Zero;
            IntPtr pInput = IntPtr.Zero;
            UInt32 contextAttributes = 0;
            Byte[] cbOut = null;
            AcquireCredentials();
            IntPtr pChallenge = IntPtr.Zero;
            try
            {
                if (challenge != null && challenge.Length != 0)
                {
                    pChallenge = Marshal.AllocHGlobal(challenge.Length + 1);
                    Marshal.Copy(challenge, 0, pChallenge, challenge.Length);
                    SecBufferDescBuilder inputDesc = new SecBufferDescBuilder();
                    WinNative.SecBuffer inputBuffer = new WinNative.SecBuffer();
                    inputBuffer.cbBuffer = (UInt32)challenge.Length;
                    inputBuffer.BufferType = WinNative.SECBUFFER_TOKEN;
                    inputBuffer.pvBuffer = pChallenge;

                    inputDesc.AddBuffer(inputBuffer);
                    pInput = inputDesc.GetPointer(0);  // get the pointer from class
                }

                SecBufferDescBuilder outputDesc = new SecBufferDescBuilder();
                WinNative.SecBuffer outputBuffer = new WinNative.SecBuffer();
                // The output capacity is cbMaxToken, and SSPI writes the actual token length back
                // into the descriptor.
                outputBuffer.cbBuffer = m_cbMaxToken;
                outputBuffer.BufferType = WinNative.SECBUFFER_TOKEN;
                outputBuffer.pvBuffer = m_pTokenBuffer;
                outputDesc.AddBuffer(outputBuffer);
                pOutput = outputDesc.GetPointer(0);    // get the pointer form class

                // Later rounds pass the existing context and the server token. The first round
                // passes neither, so a challenge given before the context starts is not used.
                if (m_bContextStarted)
                {
                    ret = WinNative.InitializeSecurityContext(ref m_Credentials, ref m_Context, IntPtr.Zero, contextReq, 0, WinNative.SECURITY_NATIVE_DREP, pInput, 0, ref m_Context, pOutput, ref contextAttributes, m_pExpiry);
                }
                else
                {
                    ret = WinNative.InitializeSecurityContext(ref m_Credentials, IntPtr.Zero, IntPtr.Zero, contextReq, 0, WinNative.SECURITY_NATIVE_DREP, IntPtr.Zero, 0, ref m_Context, pOutput, ref contextAttributes, m_pExpiry);

                }

                if (ret < 0)
                {
                    throw new System.ComponentModel.Win32Exception(ret);
                }

                m_bHaveContext = true;
                // These status codes require CompleteAuthToken to finish the output token before
                // it is sent.
                if (ret == (int)WinNative.SEC_I_COMPLETE_NEEDED || ret == (int)WinNative.SEC_I_COMPLETE_AND_CONTINUE)
                {
                    int completeRet = WinNative.CompleteAuthToken(ref m_Context, pOutput);
                    if (completeRet < 0)
                    {
                        throw new System.ComponentModel.Win32Exception(completeRet);
                    }
                }

                // The descriptor is read back to learn how many bytes SSPI actually wrote.
                WinNative.SecBufferDesc outputDescInfo = (WinNative.SecBufferDesc)Marshal.PtrToStructure(pOutput, typeof(WinNative.SecBufferDesc));
                WinNative.SecBuffer tokenBuffer = (WinNative.SecBuffer)Marshal.PtrToStructure(outputDescInfo.pBuffers, typeof(WinNative.SecBuffer));
                if (!m_bContextStarted)
                {
                    m_bContextStarted = true;
                }

                // The exchange counts as done unless a continue status came back. With NTLM, for
                // example, the first round usually continues and the challenge round finishes.
                Authenticated = !(ret == (int)WinNative.SEC_I_CONTINUE_NEEDED || ret == (int)WinNative.SEC_I_COMPLETE_AND_CONTINUE);
                cbOut = new byte[tokenBuffer.cbBuffer];
                Marshal.Copy(m_pTokenBuffer, cbOut, 0, cbOut.Length);
                return cbOut;
            }
            finally
            {
                if (pInput != IntPtr.Zero)
                {
                    SecBufferDescBuilder.FreePointer(ref pInput);
                }

                if (pOutput != IntPtr.Zero)
                {
                    SecBufferDescBuilder.FreePointer(ref pOutput);
                }

                if (pChallenge != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pChallenge);
                }
            }
        }

        /// <summary>
        /// Releases all unmanaged memory and SSPI handles and zeroes the pointers, so calling it
        /// again does nothing. SetUser is needed again before another GetNegotiate.
        /// </summary>
        public void Reset()
        {
            if (m_pIdentity != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_pIdentity);
                m_pIdentity = IntPtr.Zero;
            }

            if (m_pTokenBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_pTokenBuffer);
                m_pTokenBuffer = IntPtr.Zero;
            }

            if (m_pExpiry != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_pExpiry);
                m_pExpiry = IntPtr.Zero;
            }

            m_bContextStarted = false;
            // The flags ensure a handle is deleted only if it was actually obtained.
            if (m_bHaveContext)
            {
                WinNative.DeleteSecurityContext(ref m_Context);
                m_bHaveContext = false;
            }
            if (m_bHaveCredentials)
            {
                WinNative.FreeCredentialsHandle(ref m_Credentials);
                m_bHaveCredentials = false;
            }

            if (m_Identity.User != IntPtr.Zero)
            {
                Marshal.FreeBSTR(m_Identity.User);
                m_Identity.User = IntPtr.Zero;
            }

            if (m_Identity.Domain != IntPtr.Zero)
            {
                Marshal.FreeBSTR(m_Identity.Domain);
                m_Identity.Domain = IntPtr.Zero;
            }

            if (m_Identity.Password != IntPtr.Zero)
            {
                Marshal.FreeBSTR(m_Identity.Password);
                m_Identity.Password = IntPtr.Zero;
            }
        }
    }
}
