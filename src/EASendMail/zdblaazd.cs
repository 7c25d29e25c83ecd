/*
 * Wraps a native security package for a challenge/response token exchange. zugpmfrs must be called
 * first: it queries the package for its maximum token size, allocates an output buffer of that
 * size and, unless default credentials apply, marshals an explicit identity. Each zugpmfrv call
 * acquires credentials on first use, feeds an optional input token to the first-round or follow-up
 * native call, and copies the produced token out of the shared buffer; zmvyvmkj then tells whether
 * another round is expected. zugpmfrw frees the unmanaged memory, context, credentials and BSTR
 * strings, and can run more than once.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail
{
    #region zdblaazd

    /// <summary>
    /// zdblaazd
    /// </summary>
    internal sealed class zdblaazd
    {
        /// <summary>
        /// Set after the first successful token call. It selects the follow-up native call and
        /// makes AcquireCredentials return early.
        /// </summary>
        private bool _contextStarted = false;
        /// <summary>
        /// This flag and _hasContext record which native handles exist, so zugpmfrw releases only
        /// what was obtained.
        /// </summary>
        private bool _hasCredentials = false;
        private bool _hasContext = false;
        private zdblabar.ztuoejqq _credentials;
        private zdblabar.ztuoejqq _context;
        /// <summary>
        /// The maximum token size reported by the package query, advertised as the output length on
        /// every round.
        /// </summary>
        private uint _maxTokenSize;
        private zdblabar.ztuoejqn _identity;

        private bool _continueNeeded = false;

        /// <summary>
        /// An unmanaged output buffer shared by all rounds. Each token is copied out before the
        /// next call overwrites it.
        /// </summary>
        private IntPtr _tokenBuffer = IntPtr.Zero;
        private string _package = "";
        private IntPtr _expiry = IntPtr.Zero;
        /// <summary>
        /// The unmanaged copy of _identity. It stays zero when PrepareIdentity returns early, so
        /// credentials are acquired without an explicit identity.
        /// </summary>
        private IntPtr _identityPtr = IntPtr.Zero;

        public zdblaazd()
        {
        }

        public void zugpmfrs(String package, String username, String password)
        {
            int rc;
            uint maxToken;
            IntPtr info = IntPtr.Zero;

            _package = package;

            // Any result other than zdblabar.zomihrfx is thrown as a Win32Exception carrying that
            // code.
            rc = zdblabar.zdxykbmx(_package, ref info);
            if (rc != zdblabar.zomihrfx)
            {
                throw new System.ComponentModel.Win32Exception(rc);
            }

            zdblabar.ztuoejqg query = (zdblabar.ztuoejqg)System.Runtime.InteropServices.Marshal.PtrToStructure(info, typeof(zdblabar.ztuoejqg));
            // The structure is copied into managed memory before info is passed to
            // zdblabar.zdxykbmy, and only that copy is read afterwards.
            zdblabar.zdxykbmy(info);

            maxToken = query.zpohmqsv;

            // One byte more than the maximum is allocated, but only _maxTokenSize is advertised to
            // the native call.
            _tokenBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)maxToken + 1);
            _maxTokenSize = maxToken;
            PrepareIdentity(username, password);
        }

        private void PrepareIdentity(string username, string password)
        {
            String user;
            String domain;
            int nPos;

            // The pair "defuser"/"defuser" (compared case-insensitively) and a pair of null or
            // empty values both leave _identityPtr zero.
            if (string.Compare(username, "defuser", true) == 0 && string.Compare(password, "defuser", true) == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                return;
            }

            _identity.zvnymwpd = (uint)zdblabar.zomihrgx;

            user = username;
            domain = String.Empty;
            // "domain\user" and "domain/user" are split at the first separator with domain taken as
            // the left part and user as the right; "user@domain" takes user as the left part and
            // domain as the right. A slash or backslash is checked before '@'.
            nPos = username.IndexOfAny(@"\/".ToCharArray());

            if (nPos != -1)
            {
                domain = username.Substring(0, nPos).Trim();
                user = username.Substring(nPos + 1).Trim();
            }
            else if ((nPos = username.IndexOf('@')) != -1)
            {
                user = username.Substring(0, nPos).Trim();
                domain = username.Substring(nPos + 1).Trim();
            }

            _identity.zvnymwox = System.Runtime.InteropServices.Marshal.StringToBSTR(user);
            // The lengths are character counts of the trimmed strings placed in the BSTRs.
            _identity.zvnymwoy = (uint)user.Length;

            // An empty domain is passed as a zero pointer with length 0.
            _identity.zvnymwoz = (domain.Length == 0) ? IntPtr.Zero : System.Runtime.InteropServices.Marshal.StringToBSTR(domain);
            _identity.zvnymwpa = (uint)domain.Length;
            _identity.zvnymwpc = (uint)password.Length;
            _identity.zvnymwpb = System.Runtime.InteropServices.Marshal.StringToBSTR(password);
            _identityPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(zdblabar.ztuoejqn)));
            // false is passed because the freshly allocated block holds no earlier structure to
            // release.
            System.Runtime.InteropServices.Marshal.StructureToPtr(_identity, _identityPtr, false);
        }

        private void AcquireCredentials()
        {
            int status;

            // Once a context has started, the credentials from the first round are reused.
            if (_contextStarted)
            {
                return;
            }

            // Room for two ztuoejqr structures is reserved as the expiry output. The same block is
            // passed to the context calls and freed in zugpmfrw.
            _expiry = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(zdblabar.ztuoejqr)) * 2);

            status = zdblabar.zdxykbmz(null, _package, zdblabar.zomihrfg, IntPtr.Zero, _identityPtr, System.IntPtr.Zero,
                System.IntPtr.Zero, ref _credentials, _expiry);

            // Negative status codes throw. Zero and positive values are accepted.
            if (status < 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }

            _hasCredentials = true;
        }

        public bool zmvyvmkj
        {
            get { return _continueNeeded; }
            private set { _continueNeeded = value; }
        }

        public Byte[] zugpmfrv(Byte[] input)
        {
            uint contextAttributes = 0;
            uint contextFlags = 0;
            int retcode = 0;
            IntPtr nTgt = IntPtr.Zero;
            IntPtr nOut = IntPtr.Zero;
            IntPtr nIn = IntPtr.Zero;
            Byte[] returnValue;

            AcquireCredentials();

            try
            {
                // A null or empty input sends no input descriptor, as on the opening round.
                if ((input != null) && (input.Length > 0))
                {
                    nIn = System.Runtime.InteropServices.Marshal.AllocHGlobal(input.Length + 1);
                    System.Runtime.InteropServices.Marshal.Copy(input, 0, nIn, input.Length);

                    zdblabaq tun = new zdblabaq();
                    tun.zepgtmac(new zdblabar.ztuoejqo { zrhlpody = (uint)input.Length, zrhlpodz = zdblabar.zomihrgs, zrhlpoea = nIn });
                    // The pointer from tun.zepgtmae(0) is the input passed to the follow-up call,
                    // and it is released in the finally block.
                    nTgt = tun.zepgtmae(0);
                }

                zdblabaq sec = new zdblabaq();
                // The output blob points at _tokenBuffer and advertises _maxTokenSize as its
                // length.
                var blobOut = new zdblabar.ztuoejqo { zrhlpody = _maxTokenSize, zrhlpodz = zdblabar.zomihrgs, zrhlpoea = _tokenBuffer };
                sec.zepgtmac(blobOut);
                nOut = sec.zepgtmae(0);

                // The first round calls zdxykbnd with no existing context. Later rounds pass
                // _context and the input token to zdxykbne, which writes the updated context back
                // into the same field.
                if (_contextStarted)
                {
                    retcode = zdblabar.zdxykbne(ref _credentials, ref _context, IntPtr.Zero,
                        contextFlags, 0, zdblabar.zomihrgo,
                        nTgt, 0, ref _context, nOut,
                        ref contextAttributes, _expiry);
                }
                else
                {
                    retcode = zdblabar.zdxykbnd(ref _credentials, IntPtr.Zero,
                        IntPtr.Zero, contextFlags, 0, zdblabar.zomihrgo,
                        IntPtr.Zero, 0, ref _context, nOut,
                        ref contextAttributes, _expiry);
                }

                // Negative codes throw before _hasContext is set.
                if (retcode < 0)
                {
                    throw new System.ComponentModel.Win32Exception(retcode);
                }

                _hasContext = true;

                // For the codes zomihrgb and zomihrga, the token is finished with zdxykbnf before
                // it is read.
                if (retcode == zdblabar.zomihrgb || retcode == zdblabar.zomihrga)
                {
                    int completeRc = zdblabar.zdxykbnf(ref _context, nOut);

                    if (completeRc < 0)
                    {
                        throw new System.ComponentModel.Win32Exception(completeRc);
                    }
                }

                // The first blob is read back from the output descriptor to get the length the
                // native call actually wrote.
                zdblabar.ztuoejqo sout = (zdblabar.ztuoejqo)System.Runtime.InteropServices.Marshal.PtrToStructure(((zdblabar.ztuoejqp)System.Runtime.InteropServices.Marshal.PtrToStructure(nOut, typeof(zdblabar.ztuoejqp))).zyfcotsh, typeof(zdblabar.ztuoejqo));

                if (!_contextStarted)
                {
                    _contextStarted = true;
                }

                // zmvyvmkj becomes false for zomihrfz or zomihrga and true for any other
                // non-negative code. The wrappers use it to reject extra challenges.
                zmvyvmkj = retcode != zdblabar.zomihrfz && !(retcode == zdblabar.zomihrga);

                returnValue = new Byte[sout.zrhlpody];
                // Only the reported length is copied, so a token reported as 40 bytes yields a
                // 40-byte array, however large the buffer is.
                System.Runtime.InteropServices.Marshal.Copy(_tokenBuffer, returnValue, 0, returnValue.Length);
            }
            finally
            {
                // The blocks allocated this round are freed even when a native call throws.
                // _tokenBuffer is kept for later rounds.
                if (nTgt != System.IntPtr.Zero)
                {
                    zdblabaq.zepgtmah(ref nTgt);
                }

                if (nOut != System.IntPtr.Zero)
                {
                    zdblabaq.zepgtmah(ref nOut);
                }

                if (nIn != System.IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(nIn);
                }
            }

            return returnValue;
        }

        public void zugpmfrw()
        {
            // Each pointer is zeroed after release and each handle flag is cleared, so a repeat
            // call skips what is already gone.
            if (_expiry != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_expiry);
                _expiry = IntPtr.Zero;
            }

            if (_tokenBuffer != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_tokenBuffer);
                _tokenBuffer = IntPtr.Zero;
            }

            if (_identityPtr != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_identityPtr);
                _identityPtr = IntPtr.Zero;
            }

            // The context is released first, then the credentials it was built from.
            if (_hasContext)
            {
                zdblabar.zdxykbng(ref _context);
                _hasContext = false;
            }

            if (_hasCredentials)
            {
                zdblabar.zdxykbnh(ref _credentials);
                _hasCredentials = false;
            }

            // The BSTR fields are zeroed after freeing, so a second call does not free them
            // again.
            if (_identity.zvnymwox != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeBSTR(_identity.zvnymwox);
                _identity.zvnymwox = System.IntPtr.Zero;
            }

            if (_identity.zvnymwoz != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeBSTR(_identity.zvnymwoz);
                _identity.zvnymwoz = System.IntPtr.Zero;
            }

            if (_identity.zvnymwpb != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeBSTR(_identity.zvnymwpb);
                _identity.zvnymwpb = System.IntPtr.Zero;
            }
        }
    }

    #endregion
}
