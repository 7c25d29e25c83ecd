/*
 * Wraps the Windows SSPI client calls to produce authentication tokens for the security package
 * named at Login. Login looks up the package's maximum token size, allocates one unmanaged output
 * buffer of that size and builds a Unicode identity structure, except when the credentials are
 * both empty or both "NTLM". Each Challenge call acquires the credentials handle the first time,
 * passes the server's token, if any, to InitializeSecurityContext, and copies the produced token
 * out of that shared output buffer. IsChallenge reports whether the last step ended the exchange.
 * Logout frees every buffer and handle, so the required order is Login, one or more Challenge
 * calls, then Logout.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EASendMail.AuthClient
{
    /// <summary>
    /// Define NTLM client wrapper
    /// </summary>
    internal sealed class NtlmClient
    {
        /// <summary>
        /// Whether the security context has been created
        /// </summary>
        private bool _firstCall;

        /// <summary>
        /// Whether the credentials handle has been acquired
        /// </summary>
        private bool _successfullLogin;

        /// <summary>
        /// Whether the security context handle must be deleted
        /// </summary>
        private bool m_moreToDo;

        /// <summary>
        /// Credentials handle filled by AcquireCredentials; it is valid only while
        /// _successfullLogin is true, and Logout frees it on that condition.
        /// </summary>
        private Library.SEC_HANDLE m_hCredential;
        /// <summary>
        /// Security context handle written by the first InitializeSecurityContext call and passed
        /// back in on every later call, which updates it in place.
        /// </summary>
        private Library.SEC_HANDLE newContext;
        /// <summary>
        /// Size in bytes that SSPI may write into m_pSecurityOutput, taken from the package's
        /// cbMaxToken.
        /// </summary>
        private uint m_outBufferLength;
        private Library.SEC_WINNT_AUTH_IDENTITY m_securityIdentity;
        private bool _continueStep;

        /// <summary>
        /// Output buffer that every Challenge call overwrites; each token is copied into a managed
        /// array before the method returns, so earlier results stay intact.
        /// </summary>
        private IntPtr m_pSecurityOutput = IntPtr.Zero;
        private string _securityAuthName = "";
        /// <summary>
        /// Allocated in AcquireCredentials and handed to both SSPI calls to receive expiry times.
        /// </summary>
        private IntPtr m_pSecurityLifeTime = IntPtr.Zero;
        private IntPtr m_ppsecurityIdentity = IntPtr.Zero;

        /// <summary>
        /// Initialize instance of NTLM client
        /// </summary>
        public NtlmClient()
        {

        }

        #region public method

        /// <summary>
        /// Prepare the security package and the identity
        /// </summary>
        /// <param name="securityPackage">Security package name</param>
        /// <param name="username">User name</param>
        /// <param name="password">Password</param>
        public void Login(string securityPackage, string username, string password)
        {
            _securityAuthName = securityPackage;

            IntPtr packageInfoPtr = IntPtr.Zero;
            int ss = 0;

            // A non-OK status, for example from an unknown package name, surfaces as a
            // Win32Exception carrying that status.
            ss = Library.QuerySecurityPackageInfo(_securityAuthName, ref packageInfoPtr);
            if (ss != Library.SEC_E_OK)
                throw new Win32Exception(ss);

            Library.SecPkgInfo packageInfo = (Library.SecPkgInfo)Marshal.PtrToStructure(packageInfoPtr, typeof(Library.SecPkgInfo));
            // The package info is first copied into a managed struct, so the native buffer can be
            // released at once and cbMaxToken is still readable.
            Library.FreeContextBuffer(packageInfoPtr);
            uint maxToken = packageInfo.cbMaxToken;

            m_pSecurityOutput = Marshal.AllocHGlobal((int)maxToken + 1);
            m_outBufferLength = maxToken;
            CreateSecIdentity(username, password);
        }

        /// <summary>
        /// Release all handles and buffers
        /// </summary>
        public void Logout()
        {
            // Each pointer is reset to zero after it is freed, so calling Logout twice does
            // nothing the second time. Because the output buffer is also freed, Login must run
            // again before any further Challenge call.
            if (m_ppsecurityIdentity != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_ppsecurityIdentity);
                m_ppsecurityIdentity = IntPtr.Zero;
            }

            if (m_pSecurityOutput != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_pSecurityOutput);
                m_pSecurityOutput = IntPtr.Zero;
            }

            if (m_pSecurityLifeTime != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_pSecurityLifeTime);
                m_pSecurityLifeTime = IntPtr.Zero;
            }

            // The context is deleted only if a Challenge call got a non-error status from
            // InitializeSecurityContext.
            if (m_moreToDo)
            {
                Library.DeleteSecurityContext(ref newContext);
                m_moreToDo = false;
            }

            // Clearing this flag makes the next Challenge acquire credentials again and start a
            // fresh context instead of continuing the old one.
            _firstCall = false;

            if (_successfullLogin)
            {
                Library.FreeCredentialsHandle(ref m_hCredential);
                _successfullLogin = false;
            }

            if (m_securityIdentity.User != IntPtr.Zero)
            {
                Marshal.FreeBSTR(m_securityIdentity.User);
                m_securityIdentity.User = IntPtr.Zero;
            }

            if (m_securityIdentity.Domain != IntPtr.Zero)
            {
                Marshal.FreeBSTR(m_securityIdentity.Domain);
                m_securityIdentity.Domain = IntPtr.Zero;
            }

            if (m_securityIdentity.Password != IntPtr.Zero)
            {
                Marshal.FreeBSTR(m_securityIdentity.Password);
                m_securityIdentity.Password = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Create challenge response for NTLM authentication
        /// </summary>
        /// <param name="inClientBlob">Input bytes</param>
        /// <returns>Output bytes</returns>
        public byte[] Challenge(byte[] inClientBlob)
        {
            uint contextAttributes = 0;
            uint contextReq = 0;
            IntPtr inSecBufferDescPointer = IntPtr.Zero;
            IntPtr outSecBufferDescPointer = IntPtr.Zero;
            byte[] outClientBlob = null;

            // Does nothing after the first successful Challenge call.
            AcquireCredentials();

            int ss = 0;
            IntPtr inputBuffer = IntPtr.Zero;
            try
            {
                // A null or empty blob leaves the input descriptor zero; AuthNTLM and AuthMSN pass
                // null for their opening step.
                if (inClientBlob != null && inClientBlob.Length != 0)
                {
                    // Copy array of bytes to memory buffers
                    inputBuffer = Marshal.AllocHGlobal(inClientBlob.Length + 1);
                    Marshal.Copy(inClientBlob, 0, inputBuffer, inClientBlob.Length);

                    SecurityBufferList inputList = new SecurityBufferList();
                    inputList.Add(new Library.SecBufferStruct()
                    {
                        cbBuffer = (uint)inClientBlob.Length,
                        BufferType = Library.SECBUFFER_TOKEN,
                        pvBuffer = inputBuffer
                    });
                    inSecBufferDescPointer = inputList.ToPointer(0u);
                }

                SecurityBufferList outputList = new SecurityBufferList();
                Library.SecBufferStruct secToken = new Library.SecBufferStruct()
                {
                    cbBuffer = m_outBufferLength,
                    BufferType = Library.SECBUFFER_TOKEN,
                    pvBuffer = m_pSecurityOutput
                };
                outputList.Add(secToken);
                outSecBufferDescPointer = outputList.ToPointer(0u);

                // _firstCall is true once a context exists. The continuation branch passes the
                // existing context and the server token. The opening branch passes no context and
                // no input, so any blob given on the first call is ignored.
                if (_firstCall)
                {
                    ss = Library.InitializeSecurityContext(ref m_hCredential, ref newContext, IntPtr.Zero, contextReq,
                        0u, Library.SECURITY_NATIVE_DREP, inSecBufferDescPointer, 0u, ref newContext, outSecBufferDescPointer,
                        ref contextAttributes, m_pSecurityLifeTime);
                }
                else
                {
                    ss = Library.InitializeSecurityContext(ref m_hCredential, IntPtr.Zero, IntPtr.Zero, contextReq,
                        0u, Library.SECURITY_NATIVE_DREP, IntPtr.Zero, 0u, ref newContext, outSecBufferDescPointer,
                        ref contextAttributes, m_pSecurityLifeTime);
                }

                // Negative statuses are errors. Positive ones such as SEC_I_CONTINUE_NEEDED are
                // successes and fall through.
                if (ss < 0)
                    throw new Win32Exception(ss);

                // From here a context handle exists, and Logout must delete it.
                m_moreToDo = true;

                // These two statuses mean the package requires CompleteAuthToken before the token
                // can be sent.
                if (ss == Library.SEC_I_COMPLETE_NEEDED || ss == Library.SEC_I_COMPLETE_AND_CONTINUE)
                {
                    int cs = Library.CompleteAuthToken(ref newContext, outSecBufferDescPointer);
                    if (cs < 0)
                        throw new Win32Exception(cs);
                }

                // Read the output token description back from unmanaged memory
                secToken = (Library.SecBufferStruct)Marshal.PtrToStructure(
                    ((Library.SecBufferDesc)Marshal.PtrToStructure(outSecBufferDescPointer, typeof(Library.SecBufferDesc))).pBuffers,
                    typeof(Library.SecBufferStruct));

                // Marks the context as created, so later calls take the continuation branch and
                // AcquireCredentials returns early.
                _firstCall = true;

                // True for any success status other than CONTINUE_NEEDED or COMPLETE_AND_CONTINUE,
                // for example SEC_E_OK, meaning no further server token is expected. AuthNTLM and
                // AuthMSN throw if the server sends another challenge after this.
                IsChallenge = ss != Library.SEC_I_CONTINUE_NEEDED && !(ss == Library.SEC_I_COMPLETE_AND_CONTINUE);

                // create an array of bytes to store the output token
                byte[] clientBlob = new byte[secToken.cbBuffer];
                //copy contents from output buffer to array
                Marshal.Copy(m_pSecurityOutput, clientBlob, 0, clientBlob.Length);
                // SSPI rewrote cbBuffer to the actual token length, so only that many bytes were
                // copied. For example, with a cbMaxToken of 2888 and a 40-byte token, the array
                // holds 40 bytes.
                outClientBlob = clientBlob;
            }
            finally
            {
                // The descriptors and input buffer are freed even when an exception is thrown. The
                // output buffer is kept for reuse.
                if (inSecBufferDescPointer != IntPtr.Zero)
                {
                    SecurityBufferList.Free(ref inSecBufferDescPointer);
                }
                if (outSecBufferDescPointer != IntPtr.Zero)
                {
                    SecurityBufferList.Free(ref outSecBufferDescPointer);
                }
                if (inputBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputBuffer);
                }
            }

            return outClientBlob;
        }

        #endregion

        #region private method

        /// <summary>
        /// Acquire the outbound credentials handle before the first challenge
        /// </summary>
        private void AcquireCredentials()
        {
            if (_firstCall)
                return;

            // This buffer is allocated only on the first acquisition, because _firstCall gates the
            // method.
            m_pSecurityLifeTime = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Library.TimeStamp)) * 2);

            int ss = 0;
            // Outbound credentials for the package, using the identity built by CreateSecIdentity.
            // When no identity was built, the pointer is zero and the package uses the current
            // logon's credentials.
            ss = Library.AcquireCredentialsHandle(null, _securityAuthName, Library.SECPKG_CRED_OUTBOUND, IntPtr.Zero,
                m_ppsecurityIdentity, IntPtr.Zero, IntPtr.Zero, ref m_hCredential, m_pSecurityLifeTime);

            if (ss < 0)
                throw new Win32Exception(ss);

            // Records that Logout must free the credentials handle.
            _successfullLogin = true;
        }

        /// <summary>
        /// Build security identity of parameters
        /// </summary>
        /// <param name="username">User name parameter</param>
        /// <param name="password">Password parameter</param>
        private void CreateSecIdentity(string username, string password)
        {
            // Both "NTLM", compared case-insensitively, or both empty leaves m_ppsecurityIdentity
            // zero, so the current logon is used.
            if (string.Compare(username, "NTLM", true) == 0 && string.Compare(password, "NTLM", true) == 0)
                return;

            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                return;

            // The Unicode flag matches the UTF-16 BSTRs below. The lengths are character counts
            // without the terminator.
            m_securityIdentity.Flags = Library.SEC_WINNT_AUTH_IDENTITY_UNICODE;

            string user = username;
            string domain = "";
            int pos = username.IndexOfAny("\\/".ToCharArray());
            if (pos != -1)
            {
                domain = username.Substring(0, pos).Trim();
                user = username.Substring(pos + 1).Trim();
            }
            else if ((pos = username.IndexOf('@')) != -1)
            {
                user = username.Substring(0, pos).Trim();
                domain = username.Substring(pos + 1).Trim();
            }

            m_securityIdentity.User = Marshal.StringToBSTR(user);
            m_securityIdentity.UserLength = (uint)user.Length;
            // An empty domain is passed as a zero pointer with length 0.
            m_securityIdentity.Domain = domain.Length == 0 ? IntPtr.Zero : Marshal.StringToBSTR(domain);
            m_securityIdentity.DomainLength = (uint)domain.Length;
            m_securityIdentity.Password = Marshal.StringToBSTR(password);
            m_securityIdentity.PasswordLength = (uint)password.Length;

            // The identity struct is copied to unmanaged memory because AcquireCredentialsHandle
            // takes it by pointer. Logout frees both this copy and the BSTRs it points to.
            m_ppsecurityIdentity = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Library.SEC_WINNT_AUTH_IDENTITY)));
            Marshal.StructureToPtr(m_securityIdentity, m_ppsecurityIdentity, false);
        }

        #endregion private method

        #region property

        /// <summary>
        /// True when the last step needs no further continuation from the server
        /// </summary>
        public bool IsChallenge
        {
            get
            {
                return this._continueStep;
            }

            // Only Challenge sets this, so it reads false until the first call completes.
            private set
            {
                _continueStep = value;
            }
        }

        #endregion property
    }
}
