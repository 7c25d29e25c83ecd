/*
 * Runs the client side of a security-package handshake through the native calls in zlyaxtmh and
 * returns each outgoing token as a byte array. Initialize must be called first: it looks up the
 * named package, allocates one output buffer sized from the package's reported maximum, and packs
 * the user, domain and password into an unmanaged identity block. GetClientToken acquires
 * credentials on its first call, feeds each server token into the context and sets IsCompleted
 * from the returned status. Release frees all of it. Every native step has a primary and an
 * alternate entry point; once a primary call throws, _useFallback moves all later steps to the
 * alternate.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Authentication;

namespace EASendMail
{
    internal sealed class SspiClient
    {
        public SspiClient()
        {
        }

        public void Initialize(string packageName, string userName, string password)
        {
            // Get a reference to a good NTLM or SASL authentication package.
            _packageName = packageName;
            IntPtr nTypeInfo = IntPtr.Zero;

            int nRet;

            try
            {
                nRet = (!_useFallback) ?
                    zlyaxtmh.zkisremi(_packageName, ref nTypeInfo)
                    :
                    zlyaxtmh.zkisrenb(_packageName, ref nTypeInfo);
            }
            catch (Exception ex)
            {
                // If the alternate itself throws, there is nothing left to try, so the exception
                // is rethrown. Otherwise the alternate is chosen from now on and the lookup is
                // retried once.
                if (_useFallback)
                {
                    throw;
                }

                _useFallback = true;
                nRet = zlyaxtmh.zkisrenb(_packageName, ref nTypeInfo);
            }

            // Only the exact status zlyaxtmh.zwrqpblq is accepted here, unlike the later steps,
            // which accept any non-negative status.
            if (nRet != zlyaxtmh.zwrqpblq)
            {
                throw new Win32Exception(nRet);
            }

            // The pPackageInfo gives us the pointer to the data structure (SecPkgInfo).
            zlyaxtmh.zametypm packInfo = (zlyaxtmh.zametypm)Marshal.PtrToStructure(nTypeInfo, typeof(zlyaxtmh.zametypm));
            // packInfo was copied before nTypeInfo is handed to zkisremj, so no field is read
            // through that pointer afterwards.
            zlyaxtmh.zkisremj(nTypeInfo);

            uint cbMaxMessage = packInfo.zltijopj;

            // Allocate memory for the largest output buffer.
            _outBuffer = Marshal.AllocHGlobal((int)cbMaxMessage + 1);
            // One byte more is allocated than is recorded, and only _outBufferSize reaches the
            // native calls; for a maximum of 2888 the block is 2889 bytes and the reported size is
            // 2888.
            _outBufferSize = cbMaxMessage;

            CreateIdentity(userName, password);
        }

        // Create a block of credentials to pass to the security package
        private void CreateIdentity(string userName, string password)
        {
            // If no username or password was specified, just return
            // and credHandle will indicate if default credentials.
            if (String.Compare(userName, "NTLM", true) == 0)
            {
                // A user name and password that both equal NTLM, in any case, leave _identityPtr
                // at IntPtr.Zero, and AcquireCredentials then passes that zero in place of an
                // identity.
                if (String.Compare(password, "NTLM", true) == 0)
                {
                    return;
                }
            }

            // The same applies when both are null or empty; a non-empty value in either one goes
            // on to build the identity.
            if (String.IsNullOrEmpty(userName))
            {
                if (String.IsNullOrEmpty(password))
                {
                    return;
                }
            }

            // Allocate an Authority Identity
            _identity.zrrfytux = (uint)zlyaxtmh.zwrqpbmq;

            // Separate user into username/domain
            string sUserOnly = userName;
            string sDomainOnly = "";
            // The split at a slash or backslash checks before '@'. A slash or backslash takes the
            // domain from the left, e.g. "corp\bob"; '@' takes the user from the left, e.g.
            // "bob@corp" gives user "bob", domain "corp".
            int nIndex = userName.IndexOfAny("\\/".ToCharArray());
            if (nIndex != -1)
            {
                sDomainOnly = userName.Substring(0, nIndex).Trim();
                sUserOnly = userName.Substring(nIndex + 1).Trim();
            }
            else
            {
                nIndex = userName.IndexOf('@');
                if (nIndex != -1)
                {
                    sUserOnly = userName.Substring(0, nIndex).Trim();
                    sDomainOnly = userName.Substring(nIndex + 1).Trim();
                }
            }

            // Allocate an Authentication Identity
            _identity.zrrfytur = Marshal.StringToBSTR(sUserOnly);
            // These lengths are .NET character counts of the strings, not byte counts.
            _identity.zrrfytus = (uint)sUserOnly.Length;
            // An empty domain is stored as a zero pointer, which Release skips, rather than as an
            // empty BSTR.
            _identity.zrrfytut = (sDomainOnly.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(sDomainOnly);
            _identity.zrrfytuu = (uint)sDomainOnly.Length;
            _identity.zrrfytuv = Marshal.StringToBSTR(password);
            _identity.zrrfytuw = (uint)password.Length;

            // var identity ptr
            _identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zlyaxtmh.zametypt)));
            // The structure is copied into newly allocated memory; the BSTR pointers it carries
            // are still freed through _identity in Release.
            Marshal.StructureToPtr(_identity, _identityPtr, false);
        }

        private void AcquireCredentials()
        {
            // After the first token, _hasContext is set, so every later GetClientToken call skips
            // this step and reuses _credHandle.
            if (_hasContext)
            {
                return;
            }

            // The block is sized for two zametypx structures. The credential call and every
            // context call share it, and Release frees it.
            _expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zlyaxtmh.zametypx)) * 2);

            int nRet;
            try
            {
                nRet = (!_useFallback) ?
                    zlyaxtmh.zkisremk(null, _packageName, zlyaxtmh.zwrqpbkz, IntPtr.Zero, _identityPtr, IntPtr.Zero, IntPtr.Zero, ref _credHandle, _expiry)
                    :
                    zlyaxtmh.zkisreni(null, _packageName, zlyaxtmh.zwrqpbkz, IntPtr.Zero, _identityPtr, IntPtr.Zero, IntPtr.Zero, ref _credHandle, _expiry);
            }
            catch (Exception ex)
            {
                if (_useFallback)
                {
                    throw;
                }

                _useFallback = true;
                nRet = zlyaxtmh.zkisreni(null, _packageName, zlyaxtmh.zwrqpbkz, IntPtr.Zero, _identityPtr, IntPtr.Zero, IntPtr.Zero, ref _credHandle, _expiry);
            }

            // Any negative status is an error; zero and positive statuses count as success.
            if (nRet < 0)
            {
                throw new Win32Exception(nRet);
            }

            // Without this flag, Release would not free _credHandle.
            _credentialsAcquired = true;
        }

        public bool IsCompleted
        {
            get
            {
                return _completed;
            }
            private set
            {
                _completed = value;
            }
        }

        // Perform NTLM authentication and Negotiate outMessage
        public byte[] GetClientToken(byte[] serverToken)
        {
            AcquireCredentials();

            uint nMaxOutSize = 0;
            uint nAttrs = 0;
            int nRet = 0;

            IntPtr pInBuffer = IntPtr.Zero;
            IntPtr pContext = IntPtr.Zero;
            IntPtr pInUnmanagedMem = IntPtr.Zero;

            // Prepare the raw data from a byte array into a unmanaged buffer.
            // If raw data is not null then we will pass it in.
            try
            {
                // A null or empty server token leaves pInBuffer at IntPtr.Zero, so the native call
                // gets no input buffer; this is the normal first step.
                if ((serverToken != null) && (serverToken.Length > 0))
                {
                    // The copy has one spare byte, but the buffer entry reports only
                    // serverToken.Length; a 40-byte challenge gets 41 bytes of memory and a length
                    // of 40.
                    pInUnmanagedMem = Marshal.AllocHGlobal(serverToken.Length + 1);
                    Marshal.Copy(serverToken, 0, pInUnmanagedMem, serverToken.Length);

                    zlyaxtmg tmpInSecBuff = new zlyaxtmg();
                    zlyaxtmh.zametypu tmpSecTkBuff10 = new zlyaxtmh.zametypu
                    {
                        zsthxhee = (uint)serverToken.Length,
                        zsthxhef = zlyaxtmh.zwrqpbml,
                        zsthxheg = pInUnmanagedMem
                    };

                    tmpInSecBuff.zewsnnyh(tmpSecTkBuff10);
                    pInBuffer = tmpInSecBuff.zewsnnyj(0u);
                }

                // prepare output buffer
                zlyaxtmg tmpOutSecBuff = new zlyaxtmg();

                // Every call hands over the same _outBuffer at its full size, so each token has to
                // be copied out before the next call overwrites it.
                zlyaxtmh.zametypu tmpSecTkBuff = new zlyaxtmh.zametypu
                {
                    zsthxhee = _outBufferSize,
                    zsthxhef = zlyaxtmh.zwrqpbml,
                    zsthxheg = _outBuffer
                };

                tmpOutSecBuff.zewsnnyh(tmpSecTkBuff);
                pContext = tmpOutSecBuff.zewsnnyj(0u);

                try
                {
                    // Once a context exists, the existing _contextHandle and the server input are
                    // passed, and the same handle receives the updated context. Before that, the
                    // call starts from _credHandle with no prior context.
                    if (_hasContext)
                    {
                        nRet = (!_useFallback) ?
                            zlyaxtmh.zkisremp(ref _credHandle, ref _contextHandle, IntPtr.Zero, (uint)0,
                            (uint)0, zlyaxtmh.zwrqpbmh, pInBuffer, (uint)0,
                            ref _contextHandle, pContext,
                            ref nAttrs, _expiry)
                            :
                            zlyaxtmh.zkisrene(ref _credHandle, ref _contextHandle, IntPtr.Zero, (uint)0,
                            (uint)0, zlyaxtmh.zwrqpbmh, pInBuffer, (uint)0,
                            ref _contextHandle, pContext,
                            ref nAttrs, _expiry);
                    }
                    else
                    {
                        nRet = (!_useFallback) ?
                            zlyaxtmh.zkisremo(ref _credHandle, IntPtr.Zero, IntPtr.Zero, (uint)0,
                            (uint)0, zlyaxtmh.zwrqpbmh, IntPtr.Zero, (uint)0,
                            ref _contextHandle, pContext,
                            ref nAttrs, _expiry)
                            :
                            zlyaxtmh.zkisrenf(ref _credHandle, IntPtr.Zero, IntPtr.Zero, (uint)0,
                            (uint)0, zlyaxtmh.zwrqpbmh, pInBuffer, (uint)0,
                            ref _contextHandle, pContext,
                            ref nAttrs, _expiry);

                    }

                }
                catch (Exception ex)
                {
                    // The retry repeats whichever of the two calls applied, now through the
                    // alternate entry point.
                    if (_useFallback)
                    {
                        throw;
                    }

                    _useFallback = true;

                    if (_hasContext)
                    {
                        nRet = zlyaxtmh.zkisrene(ref _credHandle, ref _contextHandle, IntPtr.Zero, (uint)0,
                        (uint)0, zlyaxtmh.zwrqpbmh, pInBuffer, (uint)0,
                        ref _contextHandle, pContext,
                        ref nAttrs, _expiry);
                    }
                    else
                    {
                        nRet = zlyaxtmh.zkisrenf(ref _credHandle, IntPtr.Zero, IntPtr.Zero, (uint)0,
                            (uint)0, zlyaxtmh.zwrqpbmh, pInBuffer, (uint)0,
                            ref _contextHandle, pContext,
                            ref nAttrs, _expiry);
                    }
                }

                if (nRet < 0)
                {
                    throw new Win32Exception(nRet);
                }

                // This is set before the extra call below can fail, so Release still deletes the
                // context if that call throws.
                _contextCreated = true;

                // For statuses zwrqpblu and zwrqpblt, an extra native call is made on the context
                // and the output descriptor. Its own status only matters when negative; otherwise
                // nRet is restored, so a first status of zwrqpblt still yields IsCompleted false.
                if (nRet == zlyaxtmh.zwrqpblu || nRet == zlyaxtmh.zwrqpblt)
                {
                    int nInitRet = nRet;
                    try
                    {
                        nRet = (!_useFallback) ?
                            zlyaxtmh.zkisremq(ref _contextHandle, pContext)
                            :
                            zlyaxtmh.zkisrenc(ref _contextHandle, pContext);
                    }
                    catch (Exception ex)
                    {
                        if (_useFallback)
                        {
                            throw;
                        }

                        _useFallback = true;
                        nRet = zlyaxtmh.zkisrenc(ref _contextHandle, pContext);
                    }

                    if (nRet < 0)
                    {
                        throw new Win32Exception(nRet);
                    }

                    nRet = nInitRet;
                }

                // The output descriptor points to its first buffer entry, whose length field now
                // holds the number of bytes written into _outBuffer.
                IntPtr pBuffer = ((zlyaxtmh.zametypv)Marshal.PtrToStructure(pContext, typeof(zlyaxtmh.zametypv))).zeonbarw;
                zlyaxtmh.zametypu clientToken = (zlyaxtmh.zametypu)Marshal.PtrToStructure(pBuffer, typeof(zlyaxtmh.zametypu));

                if (!_hasContext)
                {
                    _hasContext = true;
                }

                // A status of zwrqpbls or zwrqpblt means more round trips are needed; any other
                // non-negative status marks the handshake complete.
                IsCompleted = (nRet != zlyaxtmh.zwrqpbls && nRet != zlyaxtmh.zwrqpblt);

                // Only the written bytes are copied into a new managed array, so the result does
                // not change when the next call reuses _outBuffer.
                byte[] message = new byte[(int)clientToken.zsthxhee];
                Marshal.Copy(_outBuffer, message, 0, message.Length);

                return message;
            }
            finally
            {
                // This block runs on every exit path, including throws, so the buffers made for
                // this call are released each time.
                if (pInBuffer != IntPtr.Zero)
                {
                    zlyaxtmg.zewsnnym(ref pInBuffer);
                }

                if (pContext != IntPtr.Zero)
                {
                    zlyaxtmg.zewsnnym(ref pContext);
                }

                if (pInUnmanagedMem != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pInUnmanagedMem);
                }
            }
        }

        /// <summary>
        /// Each pointer is zeroed and each flag cleared after release, so a second call finds
        /// nothing left to free.
        /// </summary>
        public void Release()
        {
            if (_identityPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_identityPtr);
                _identityPtr = IntPtr.Zero;
            }

            if (_outBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_outBuffer);
                _outBuffer = IntPtr.Zero;
            }

            if (_expiry != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_expiry);
                _expiry = IntPtr.Zero;
            }

            if (_contextCreated)
            {
                zlyaxtmh.zkisremr(ref _contextHandle);
                _contextCreated = false;
            }

            if (_credentialsAcquired)
            {
                zlyaxtmh.zkisrems(ref _credHandle);
                _credentialsAcquired = false;
            }

            // Free Identity allocated memory
            if (_identity.zrrfytur != IntPtr.Zero)
            {
                Marshal.FreeBSTR(_identity.zrrfytur);
                _identity.zrrfytur = IntPtr.Zero;
            }
            if (_identity.zrrfytut != IntPtr.Zero)
            {
                Marshal.FreeBSTR(_identity.zrrfytut);
                _identity.zrrfytut = IntPtr.Zero;
            }
            if (_identity.zrrfytuv != IntPtr.Zero)
            {
                Marshal.FreeBSTR(_identity.zrrfytuv);
                _identity.zrrfytuv = IntPtr.Zero;
            }
        }

        // variables
        private bool _hasContext = false;
        private bool _credentialsAcquired = false;
        private bool _contextCreated = false;
        private zlyaxtmh.zametypw _credHandle;
        private zlyaxtmh.zametypw _contextHandle;
        private IntPtr _outBuffer = IntPtr.Zero;
        /// <summary>
        /// This is one less than the size of the block actually allocated for _outBuffer.
        /// </summary>
        private uint _outBufferSize = 0;
        private string _packageName = "";
        private IntPtr _expiry = IntPtr.Zero;
        private IntPtr _identityPtr = IntPtr.Zero;
        /// <summary>
        /// This managed copy's BSTR fields are the ones Release frees; _identityPtr points to a
        /// separate unmanaged copy of the same structure.
        /// </summary>
        private zlyaxtmh.zametypt _identity;
        /// <summary>
        /// Starts false. Once set by a failed primary call, it stays true for the rest of this
        /// object's life, and every later native step uses the alternate entry points.
        /// </summary>
        private bool _useFallback = false;
        private bool _completed = false;
    }
}
