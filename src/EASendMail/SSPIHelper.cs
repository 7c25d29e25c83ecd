/*
 * Runs a TLS client handshake through the Windows SSPI Schannel provider over a SocketStream, then
 * encrypts and decrypts records with the resulting context. A caller first acquires a credential
 * handle with InitSecurityContext or InitLegacySecurityContext, then calls
 * NegotiateSecurityContext, which builds the first token and loops in DoHandshake until Schannel
 * reports success. QueryMaxMessageSize fills the stream sizes that EncryptMessage depends on, so
 * it has to run before any encryption. Ciphertext received beyond a finished handshake or a
 * decrypted record is kept in _iscBlob and exposed through HasExtraData and ExtraData.
 * DecryptMessage may re-enter DoHandshake on renegotiation, and Release frees the native handles
 * and memory; progress text goes to smtp.IOPipe throughout.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail
{
    // SSPIHelper
    internal sealed class SSPIHelper
    {
        /// <summary>
        /// Acquires the outbound Schannel credential handle into _hCred and records the target
        /// name, stream and client for the later handshake; throws Win32Exception with the SSPI
        /// status if no form of credential could be acquired.
        /// </summary>
        public void InitSecurityContext(IntPtr pCertContext, string pszTarget, SocketStream rwStream, SmtpClient smtpClient)
        {
            smtp = smtpClient;

            _stream = rwStream;
            _pszTarget = pszTarget;
            // Space for two TimeStamp values, reused as the expiry output of every
            // AcquireCredentialsHandle and InitializeSecurityContext call; it is freed only in
            // Release.
            _pExpiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SSPIInvoker.TimeStamp)) * 2);
            _credAcquired = false;
            _contextCreated = false;

            SSPIInvoker.SchannelCred schannelCred = default(SSPIInvoker.SchannelCred);

            if (pCertContext != IntPtr.Zero)
            {
                // client certificate passed by the caller
                schannelCred.cCreds = 1;
                // paCred must point at an array of certificate context pointers, so a one-slot
                // array is built holding the caller's context.
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, pCertContext);
            }

            schannelCred.dwVersion = SSPIInvoker.SCHANNEL_CRED_VERSION;
            // Zero protocols and no algorithm list leave the choice to the provider's defaults.
            schannelCred.grbitEnabledProtocols = 0;
            schannelCred.cSupportedAlgs = 0;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            // SCH_CRED_NO_DEFAULT_CREDS stops Schannel from picking a client certificate by
            // itself, so only the one passed in can be offered.
            schannelCred.dwFlags = SSPIInvoker.SCH_CRED_NO_DEFAULT_CREDS;

            SSPIInvoker.SchCredentials schCredentials = default(SSPIInvoker.SchCredentials);
            schCredentials.dwVersion = SSPIInvoker.SCH_CREDENTIALS_VERSION;
            schCredentials.dwFlags = SSPIInvoker.SCH_CRED_NO_DEFAULT_CREDS;

            // Starting from a failure code means that when a certificate is given and the first
            // call is skipped, the check below still falls through to the SCHANNEL_CRED attempt.
            int result = (int)SSPIInvoker.SEC_E_UNSUPPORTED_FUNCTION;
            // The newer SCH_CREDENTIALS structure is tried first when no client certificate is
            // given; otherwise, or if the provider rejects it, the older SCHANNEL_CRED form is
            // used, which is the only one carrying the client certificate.
            if (pCertContext == IntPtr.Zero)
            result = SSPIInvoker.AcquireCredentialsHandle(
                null,
                SSPIInvoker.UNISP_NAME,
                SSPIInvoker.SECPKG_CRED_OUTBOUND,
                IntPtr.Zero,
                ref schCredentials,
                IntPtr.Zero,
                IntPtr.Zero,
                ref _hCred,
                _pExpiry);

            // Reached when the SCH_CREDENTIALS attempt failed or was skipped.
            if (result != (int)SSPIInvoker.SEC_E_OK)
            {
                result = SSPIInvoker.AcquireCredentialsHandle(
                    null,
                    SSPIInvoker.UNISP_NAME,
                    SSPIInvoker.SECPKG_CRED_OUTBOUND,
                    IntPtr.Zero,
                    ref schannelCred,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref _hCred,
                    _pExpiry);
            }

            if (pCertContext != IntPtr.Zero)
            {
                // The one-slot array is only needed during the acquire call and is freed whether
                // or not it succeeded.
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (result != (int)SSPIInvoker.SEC_E_OK)
            {
                // _credAcquired stays false here, so Release will not try to free a handle that
                // was never obtained.
                throw new Win32Exception(result);
            }

            _credAcquired = true;
        }

        /// <summary>
        /// Same setup as InitSecurityContext but goes straight to the SCHANNEL_CRED structure
        /// without trying SCH_CREDENTIALS first.
        /// </summary>
        public void InitLegacySecurityContext(IntPtr pCertContext, string pszTarget, SocketStream rwStream, SmtpClient smtpClient)
        {
            smtp = smtpClient;

            _stream = rwStream;
            _pszTarget = pszTarget;
            _pExpiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SSPIInvoker.TimeStamp)) * 2);
            _credAcquired = false;
            _contextCreated = false;

            SSPIInvoker.SchannelCred schannelCred = default(SSPIInvoker.SchannelCred);

            if (pCertContext != IntPtr.Zero)
            {
                // client certificate passed by the caller
                schannelCred.cCreds = 1;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, pCertContext);
            }

            schannelCred.dwVersion = SSPIInvoker.SCHANNEL_CRED_VERSION;
            schannelCred.grbitEnabledProtocols = 0;
            schannelCred.cSupportedAlgs = 0;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            schannelCred.dwFlags = SSPIInvoker.SCH_CRED_NO_DEFAULT_CREDS;

            int result = (int)SSPIInvoker.SEC_E_UNSUPPORTED_FUNCTION;
            result = SSPIInvoker.AcquireCredentialsHandle(
                null,
                SSPIInvoker.UNISP_NAME,
                SSPIInvoker.SECPKG_CRED_OUTBOUND,
                IntPtr.Zero,
                ref schannelCred,
                IntPtr.Zero,
                IntPtr.Zero,
                ref _hCred,
                _pExpiry);

            if (pCertContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (result != (int)SSPIInvoker.SEC_E_OK)
            {
                throw new Win32Exception(result);
            }

            _credAcquired = true;
        }

        /// <summary>
        /// Needs a successful Init call first: the first token is written raw to the socket, then
        /// DoHandshake reads the server's replies until the context is complete.
        /// </summary>
        public void NegotiateSecurityContext()
        {
            byte[] init = CreateInitialToken();

            _stream.Write(init, 0, init.Length);
            smtp.IOPipe.Write(StringTable.Get(9221));
            DoHandshake(null);
        }

        /// <summary>
        /// Drives InitializeSecurityContext until it returns SEC_E_OK, writing every output token
        /// to the stream; inBlob seeds the buffer with bytes already received, as DecryptMessage
        /// does on renegotiation.
        /// </summary>
        private void DoHandshake(byte[] inBlob)
        {
            // Reads never request more than bufferSize minus the bytes already buffered, so the
            // extra byte in recvBuffer is never filled by a read.
            int bufferSize = 131072;
            byte[] recvBuffer = new byte[bufferSize + 1];

            IntPtr pOutDesc = IntPtr.Zero;
            IntPtr pInDesc = IntPtr.Zero;
            IntPtr pInData = IntPtr.Zero;

            try
            {
                int bytesReceived = 0;
                // Starting as CONTINUE_NEEDED makes the loop run at least once.
                int finalResult = (int)SSPIInvoker.SEC_I_CONTINUE_NEEDED;

                if (inBlob != null && inBlob.Length > 0)
                {
                    Buffer.BlockCopy(inBlob, 0, recvBuffer, 0, inBlob.Length);
                    bytesReceived = inBlob.Length;
                }

                while (finalResult == (int)SSPIInvoker.SEC_I_CONTINUE_NEEDED
                    || finalResult == (int)SSPIInvoker.SEC_E_INCOMPLETE_MESSAGE
                    || finalResult == (int)SSPIInvoker.SEC_I_INCOMPLETE_CREDENTIALS)
                {
                    // A read happens only when nothing is buffered or Schannel said the token was
                    // incomplete; new bytes are appended after those already held, so a partial
                    // record is completed rather than replaced.
                    if (bytesReceived == 0 || finalResult == (int)SSPIInvoker.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        int bytesRead = _stream.Read(recvBuffer, bytesReceived, bufferSize - bytesReceived);
                        if (bytesRead == 0)
                        {
                            // A zero-byte read means the peer closed the connection mid-handshake;
                            // it is reported as an incomplete message.
                            throw new Win32Exception((int)SSPIInvoker.SEC_E_INCOMPLETE_MESSAGE);
                        }
                        bytesReceived += bytesRead;
                        smtp.IOPipe.Write(string.Format(StringTable.Get(9693), bytesReceived));
                    }

                    if (pInData != IntPtr.Zero)
                    {
                        smtp.IOPipe.Write(StringTable.Get(9720));
                        Marshal.FreeHGlobal(pInData);
                        pInData = IntPtr.Zero;
                    }

                    smtp.IOPipe.Write(StringTable.Get(9609));
                    // Each pass hands Schannel a fresh unmanaged copy of every buffered byte; the
                    // previous copy was freed just above.
                    pInData = Marshal.AllocHGlobal(bytesReceived);
                    Marshal.Copy(recvBuffer, 0, pInData, bytesReceived);

                    if (pInDesc != IntPtr.Zero)
                    {
                        smtp.IOPipe.Write(StringTable.Get(9622));
                        SecBufferDesc.FreeSecBufferDesc(ref pInDesc);
                    }

                    if (pOutDesc != IntPtr.Zero)
                    {
                        smtp.IOPipe.Write(StringTable.Get(9536));
                        SecBufferDesc.FreeSecBufferDesc(ref pOutDesc);
                    }

                    SecBufferDesc sdcInBuff = new SecBufferDesc();
                    sdcInBuff.AddBuffer(new SSPIInvoker.SecBuffer()
                    {
                        BufferType = SSPIInvoker.SECBUFFER_TOKEN,
                        cbBuffer = (uint)bytesReceived,
                        pvBuffer = pInData
                    });
                    // The second, empty buffer is where Schannel reports any unconsumed trailing
                    // bytes as SECBUFFER_EXTRA.
                    sdcInBuff.AddBuffer(new SSPIInvoker.SecBuffer()
                    {
                        BufferType = SSPIInvoker.SECBUFFER_EMPTY,
                        cbBuffer = 0,
                        pvBuffer = IntPtr.Zero
                    });
                    smtp.IOPipe.Write(StringTable.Get(9589));
                    pInDesc = sdcInBuff.GetSecBufferDesc(SSPIInvoker.SECBUFFER_VERSION);

                    // ISC_REQ_ALLOCATE_MEMORY makes Schannel allocate the output token, which
                    // therefore has to be released with FreeContextBuffer after it is copied.
                    uint fContextReq = SSPIInvoker.ISC_REQ_SEQUENCE_DETECT | SSPIInvoker.ISC_REQ_REPLAY_DETECT
                        | SSPIInvoker.ISC_REQ_CONFIDENTIALITY | SSPIInvoker.ISC_RET_EXTENDED_ERROR
                        | SSPIInvoker.ISC_REQ_ALLOCATE_MEMORY | SSPIInvoker.ISC_REQ_STREAM;

                    SecBufferDesc sdcOutBuff = new SecBufferDesc();
                    sdcOutBuff.AddBuffer(new SSPIInvoker.SecBuffer()
                    {
                        BufferType = SSPIInvoker.SECBUFFER_TOKEN,
                        cbBuffer = 0,
                        pvBuffer = IntPtr.Zero
                    });
                    smtp.IOPipe.Write(StringTable.Get(9489));
                    pOutDesc = sdcOutBuff.GetSecBufferDesc(SSPIInvoker.SECBUFFER_VERSION);

                    smtp.IOPipe.Write(StringTable.Get(10965));
                    uint pfContextAttr = 0;

                    // On continuation calls _hContext is passed as both the existing and the new
                    // context and no target name is given, since the context created in
                    // CreateInitialToken already carries it.
                    finalResult =
                    SSPIInvoker.InitializeSecurityContext(
                        ref _hCred,
                        ref _hContext,
                        IntPtr.Zero,
                        fContextReq,
                        0,
                        SSPIInvoker.SECURITY_NATIVE_DREP,
                        pInDesc,
                        0,
                        ref _hContext,
                        pOutDesc,
                        ref pfContextAttr,
                        _pExpiry);

                    smtp.IOPipe.Write(string.Format(StringTable.Get(9523), finalResult));

                    // An output token is sent on success, on CONTINUE_NEEDED, and also on failure
                    // when extended error was returned, so the server receives the failure token
                    // before the error branch below throws.
                    if (finalResult == (int)SSPIInvoker.SEC_E_OK
                        || finalResult == (int)SSPIInvoker.SEC_I_CONTINUE_NEEDED
                        || (finalResult < 0 && (pfContextAttr & SSPIInvoker.ISC_RET_EXTENDED_ERROR) != 0))
                    {
                        smtp.IOPipe.Write(StringTable.Get(10891));
                        SSPIInvoker.SecBuffer[] outBuffers = SecBufferDesc.GetSecBufferArray(pOutDesc);
                        smtp.IOPipe.Write(StringTable.Get(10902));

                        if (outBuffers.Length > 0)
                        {
                            if (outBuffers[0].pvBuffer != IntPtr.Zero && outBuffers[0].cbBuffer > 0)
                            {
                                byte[] oInitSecBytes = new byte[(int)outBuffers[0].cbBuffer];
                                Marshal.Copy(outBuffers[0].pvBuffer, oInitSecBytes, 0, oInitSecBytes.Length);

                                smtp.IOPipe.Write(StringTable.Get(10919));
                                // Freed right after the copy because the token was allocated by
                                // Schannel, not by this code.
                                SSPIInvoker.FreeContextBuffer(outBuffers[0].pvBuffer);
                                smtp.IOPipe.Write(StringTable.Get(10841));

                                _stream.Write(oInitSecBytes, 0, oInitSecBytes.Length);
                            }
                        }

                        smtp.IOPipe.Write(StringTable.Get(11512));
                    }

                    // Nothing else to do: the loop repeats and the read above appends more bytes
                    // to the partial record.
                    if (finalResult == (int)SSPIInvoker.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        smtp.IOPipe.Write(StringTable.Get(11367));
                    }
                    else if (finalResult == (int)SSPIInvoker.SEC_E_OK)
                    {
                        smtp.IOPipe.Write(StringTable.Get(11728));
                        SSPIInvoker.SecBuffer[] inBuffers = SecBufferDesc.GetSecBufferArray(pInDesc);
                        smtp.IOPipe.Write(StringTable.Get(11664));

                        // The extra bytes are the last cbBuffer bytes received; with 1500 bytes
                        // buffered and 200 extra, the copy starts at offset 1300 and those 200
                        // bytes become data for the caller to decrypt.
                        if (inBuffers.Length > 1 && inBuffers[1].BufferType == SSPIInvoker.SECBUFFER_EXTRA && inBuffers[1].cbBuffer > 0)
                        {
                            // keep the bytes that follow the handshake
                            smtp.IOPipe.Write(StringTable.Get(13194));
                            SSPIInvoker.SecBuffer extraBuffer = inBuffers[1];
                            byte[] extraBytes = new byte[(int)extraBuffer.cbBuffer];
                            Buffer.BlockCopy(recvBuffer, (int)(bytesReceived - extraBuffer.cbBuffer), extraBytes, 0, extraBytes.Length);
                            _iscBlob = (ISCBlob)extraBytes;
                            smtp.IOPipe.Write(StringTable.Get(13220));
                            return;
                        }

                        smtp.IOPipe.Write(StringTable.Get(13130));
                        // No bytes followed the handshake, so any stale leftover from before is
                        // dropped.
                        _iscBlob.Clear();
                        return;
                    }
                    else if (finalResult < 0)
                    {
                        throw new Win32Exception(finalResult);
                    }
                    else if (finalResult == (int)SSPIInvoker.SEC_I_INCOMPLETE_CREDENTIALS)
                    {
                        // bytesReceived stays nonzero and the status becomes CONTINUE_NEEDED, so
                        // the next pass skips the read and calls InitializeSecurityContext again
                        // with the same buffered bytes.
                        finalResult = (int)SSPIInvoker.SEC_I_CONTINUE_NEEDED;
                        smtp.IOPipe.Write(StringTable.Get(13137));
                    }
                    else
                    {
                        // Handles CONTINUE_NEEDED: unconsumed bytes are moved to the front of
                        // recvBuffer and processed next without a read, e.g. 900 received with 300
                        // extra moves bytes 600 to 899 to 0 to 299 and sets bytesReceived to 300.
                        smtp.IOPipe.Write(StringTable.Get(13130));
                        _iscBlob.Clear();
                        smtp.IOPipe.Write(StringTable.Get(13093));
                        SSPIInvoker.SecBuffer[] inBuffers = SecBufferDesc.GetSecBufferArray(pInDesc);
                        smtp.IOPipe.Write(StringTable.Get(11664));

                        if (inBuffers.Length > 1 && inBuffers[1].BufferType == SSPIInvoker.SECBUFFER_EXTRA && inBuffers[1].cbBuffer > 0)
                        {
                            smtp.IOPipe.Write(StringTable.Get(12487));
                            SSPIInvoker.SecBuffer extraBuffer = inBuffers[1];
                            byte[] extraBytes = new byte[(int)extraBuffer.cbBuffer];
                            Buffer.BlockCopy(recvBuffer, (int)(bytesReceived - extraBuffer.cbBuffer), extraBytes, 0, extraBytes.Length);
                            bytesReceived = extraBytes.Length;
                            Buffer.BlockCopy(extraBytes, 0, recvBuffer, 0, bytesReceived);
                            smtp.IOPipe.Write(StringTable.Get(12515));
                        }
                        else
                        {
                            // Everything was consumed, so zero forces a read at the top of the
                            // next pass.
                            bytesReceived = 0;
                        }
                    }
                }
            }
            finally
            {
                // Frees whatever the last pass allocated, both on normal return and when an
                // exception leaves the loop.
                if (pInData != IntPtr.Zero)
                {
                    smtp.IOPipe.Write(StringTable.Get(12421));
                    Marshal.FreeHGlobal(pInData);
                    smtp.IOPipe.Write(StringTable.Get(12477));
                }

                if (pInDesc != IntPtr.Zero)
                {
                    smtp.IOPipe.Write(StringTable.Get(12380));
                    SecBufferDesc.FreeSecBufferDesc(ref pInDesc);
                    smtp.IOPipe.Write(StringTable.Get(12477));
                }

                if (pOutDesc != IntPtr.Zero)
                {
                    smtp.IOPipe.Write(StringTable.Get(12289));
                    SecBufferDesc.FreeSecBufferDesc(ref pOutDesc);
                    smtp.IOPipe.Write(StringTable.Get(12477));
                }
            }
        }

        /// <summary>
        /// True when ciphertext received after the handshake or after a decrypted record is waiting
        /// to be processed.
        /// </summary>
        public bool HasExtraData
        {
            get
            {
                return _iscBlob.Size > 0;
            }
        }

        public byte[] ExtraData
        {
            get
            {
                return _iscBlob.Buffer;
            }
        }

        /// <summary>
        /// Lets the caller drop pending leftover bytes once it has taken them through ExtraData.
        /// </summary>
        public void ClearExtraData()
        {
            _iscBlob.Clear();
        }

        /// <summary>
        /// Makes the first InitializeSecurityContext call, with no context and no input, passing
        /// the target name; any status other than CONTINUE_NEEDED throws, and an empty token throws
        /// with the SEC_I_INCOMPLETE_CREDENTIALS code.
        /// </summary>
        private byte[] CreateInitialToken()
        {
            IntPtr pOutDesc = IntPtr.Zero;

            try
            {
                SecBufferDesc sdcOutBuff = new SecBufferDesc();
                SSPIInvoker.SecBuffer outBuffer = new SSPIInvoker.SecBuffer()
                {
                    cbBuffer = 0,
                    BufferType = SSPIInvoker.SECBUFFER_TOKEN,
                    pvBuffer = IntPtr.Zero
                };
                sdcOutBuff.AddBuffer(outBuffer);
                pOutDesc = sdcOutBuff.GetSecBufferDesc(SSPIInvoker.SECBUFFER_VERSION);

                uint fContextReq = SSPIInvoker.ISC_REQ_SEQUENCE_DETECT | SSPIInvoker.ISC_REQ_REPLAY_DETECT
                    | SSPIInvoker.ISC_REQ_CONFIDENTIALITY | SSPIInvoker.ISC_RET_EXTENDED_ERROR
                    | SSPIInvoker.ISC_REQ_ALLOCATE_MEMORY | SSPIInvoker.ISC_REQ_STREAM;

                smtp.IOPipe.Write(StringTable.Get(13670));
                uint pfContextAttr = 0;

                int status = SSPIInvoker.InitializeSecurityContext(
                    ref _hCred,
                    IntPtr.Zero,
                    _pszTarget,
                    fContextReq,
                    0,
                    SSPIInvoker.SECURITY_NATIVE_DREP,
                    IntPtr.Zero,
                    0,
                    ref _hContext,
                    pOutDesc,
                    ref pfContextAttr,
                    _pExpiry);

                if (status != (int)SSPIInvoker.SEC_I_CONTINUE_NEEDED)
                {
                    throw new Win32Exception(status);
                }

                // Set as soon as the context exists, so Release deletes it even if a later step in
                // the handshake throws.
                _contextCreated = true;

                smtp.IOPipe.Write(StringTable.Get(13598));
                SSPIInvoker.SecBuffer[] outBuffers = SecBufferDesc.GetSecBufferArray(pOutDesc);

                if (outBuffers.Length > 0 && outBuffers[0].cbBuffer > 0 && outBuffers[0].pvBuffer != IntPtr.Zero)
                {
                    byte[] oInitSecBytes = new byte[(int)outBuffers[0].cbBuffer];
                    Marshal.Copy(outBuffers[0].pvBuffer, oInitSecBytes, 0, (int)outBuffers[0].cbBuffer);
                    SSPIInvoker.FreeContextBuffer(outBuffers[0].pvBuffer);
                    return oInitSecBytes;
                }

                smtp.IOPipe.Write(StringTable.Get(15063));
                throw new Win32Exception((int)SSPIInvoker.SEC_I_INCOMPLETE_CREDENTIALS);
            }
            finally
            {
                if (pOutDesc != IntPtr.Zero)
                {
                    smtp.IOPipe.Write(StringTable.Get(14999));
                    SecBufferDesc.FreeSecBufferDesc(ref pOutDesc);
                    pOutDesc = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Stores header, trailer and maximum message sizes in _streamSizes for EncryptMessage and
        /// returns the largest plaintext EncryptMessage accepts, e.g. a maximum of 16384 gives
        /// 16383.
        /// </summary>
        public int QueryMaxMessageSize()
        {
            int status = SSPIInvoker.QueryContextAttributes(ref _hContext, SSPIInvoker.SECPKG_ATTR_STREAM_SIZES, ref _streamSizes);

            if (status < 0)
            {
                throw new Win32Exception(status);
            }

            return (int)_streamSizes.cbMaximumMessage - 1;
        }

        public byte[] EncryptMessage(byte[] message, int offset, int size)
        {
            IntPtr marshalled = IntPtr.Zero;
            IntPtr unmanagedBuffer = IntPtr.Zero;

            try
            {
                int messageLength = size;

                // Plaintext longer than the returned limit is rejected; callers have to split
                // larger data into pieces no bigger than QueryMaxMessageSize.
                if (messageLength > _streamSizes.cbMaximumMessage - 1u)
                {
                    throw new ArgumentOutOfRangeException(StringTable.Get(14857));
                }

                // One contiguous block laid out header, data, trailer; with sizes 5, 16384 and 36
                // it is 16425 bytes and the plaintext is copied in at offset 5.
                unmanagedBuffer = Marshal.AllocHGlobal((int)(_streamSizes.cbHeader + _streamSizes.cbMaximumMessage + _streamSizes.cbTrailer));
                IntPtr dataBuffer = new IntPtr(unmanagedBuffer.ToInt64() + (int)_streamSizes.cbHeader);
                Marshal.Copy(message, offset, dataBuffer, messageLength);

                SecBufferDesc securityBufferDescriptor = new SecBufferDesc();
                securityBufferDescriptor.AddBuffer(new SSPIInvoker.SecBuffer()
                {
                    BufferType = SSPIInvoker.SECBUFFER_STREAM_HEADER,
                    cbBuffer = _streamSizes.cbHeader,
                    pvBuffer = unmanagedBuffer
                });
                securityBufferDescriptor.AddBuffer(new SSPIInvoker.SecBuffer()
                {
                    BufferType = SSPIInvoker.SECBUFFER_DATA,
                    cbBuffer = (uint)messageLength,
                    pvBuffer = dataBuffer
                });
                // The trailer slot starts right after the actual plaintext rather than after the
                // maximum size, so header, data and trailer end up adjacent.
                securityBufferDescriptor.AddBuffer(new SSPIInvoker.SecBuffer()
                {
                    BufferType = SSPIInvoker.SECBUFFER_STREAM_TRAILER,
                    cbBuffer = _streamSizes.cbTrailer,
                    pvBuffer = new IntPtr(dataBuffer.ToInt64() + messageLength)
                });
                securityBufferDescriptor.AddBuffer(new SSPIInvoker.SecBuffer()
                {
                    BufferType = SSPIInvoker.SECBUFFER_EMPTY,
                    cbBuffer = 0,
                    pvBuffer = IntPtr.Zero
                });
                marshalled = securityBufferDescriptor.GetSecBufferDesc(SSPIInvoker.SECBUFFER_VERSION);

                // Encryption happens in place in the unmanaged block; Schannel writes the header
                // and trailer and updates each buffer's size.
                int result = SSPIInvoker.EncryptMessage(ref _hContext, 0, marshalled, 0);

                if (result < 0)
                {
                    throw new Win32Exception(result);
                }

                SSPIInvoker.SecBuffer[] encryptedBuffers = SecBufferDesc.GetSecBufferArray(marshalled);
                // The record is the sum of the updated header, data and trailer sizes, copied in
                // one piece from the block start; e.g. 5 plus 100 plus 36 gives a 141-byte record.
                int length = (int)(encryptedBuffers[0].cbBuffer + encryptedBuffers[1].cbBuffer + encryptedBuffers[2].cbBuffer);
                byte[] buffer = new byte[length];

                Marshal.Copy(unmanagedBuffer, buffer, 0, length);
                return buffer;
            }
            finally
            {
                if (unmanagedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(unmanagedBuffer);
                }

                if (marshalled != IntPtr.Zero)
                {
                    SecBufferDesc.FreeSecBufferDesc(ref marshalled);
                }
            }
        }

        /// <summary>
        /// Decrypts one record in place and returns its plaintext, or null when the record is
        /// incomplete or a renegotiation ran; bytes past the record are appended to _iscBlob.
        /// </summary>
        public byte[] DecryptMessage(byte[] message, int offset, int size, ref bool renegotiated)
        {
            renegotiated = false;
            IntPtr marshalled = IntPtr.Zero;
            IntPtr unmanagedBuffer = IntPtr.Zero;

            try
            {
                unmanagedBuffer = Marshal.AllocHGlobal(size + 1);
                Marshal.Copy(message, offset, unmanagedBuffer, size);

                SecBufferDesc securityBufferDescriptor = new SecBufferDesc();
                securityBufferDescriptor.AddBuffer(new SSPIInvoker.SecBuffer()
                {
                    BufferType = SSPIInvoker.SECBUFFER_DATA,
                    cbBuffer = (uint)size,
                    pvBuffer = unmanagedBuffer
                });

                // empty buffers
                for (int i = 1; i <= 3; i++)
                {
                    securityBufferDescriptor.AddBuffer(new SSPIInvoker.SecBuffer()
                    {
                        BufferType = SSPIInvoker.SECBUFFER_EMPTY,
                        cbBuffer = 0,
                        pvBuffer = IntPtr.Zero
                    });
                }

                marshalled = securityBufferDescriptor.GetSecBufferDesc(SSPIInvoker.SECBUFFER_VERSION);

                uint qop = 0;
                int result = SSPIInvoker.DecryptMessage(ref _hContext, marshalled, 0, ref qop);

                // Null with renegotiated false means more bytes are needed; nothing is kept, so
                // the same bytes plus more have to be passed again.
                if (result == (int)SSPIInvoker.SEC_E_INCOMPLETE_MESSAGE)
                {
                    return null;
                }

                // SEC_I_CONTEXT_EXPIRED passes as success; in that case data may stay null.
                if (result != (int)SSPIInvoker.SEC_E_OK && result != (int)SSPIInvoker.SEC_I_RENEGOTIATE && result != (int)SSPIInvoker.SEC_I_CONTEXT_EXPIRED)
                {
                    throw new Win32Exception(result);
                }

                byte[] data = null;
                byte[] record = null;

                SSPIInvoker.SecBuffer[] buffers = SecBufferDesc.GetSecBufferArray(marshalled);

                // Only the first non-empty DATA buffer (the plaintext) and the first non-empty
                // EXTRA buffer (bytes of the following record) are kept.
                for (int i = 0; i < buffers.Length; i++)
                {
                    SSPIInvoker.SecBuffer secBuffer = buffers[i];
                    if (data == null && secBuffer.BufferType == SSPIInvoker.SECBUFFER_DATA && secBuffer.cbBuffer > 0 && secBuffer.pvBuffer != IntPtr.Zero)
                    {
                        data = new byte[(int)secBuffer.cbBuffer];
                        Marshal.Copy(secBuffer.pvBuffer, data, 0, data.Length);
                    }
                    else if (record == null && secBuffer.BufferType == SSPIInvoker.SECBUFFER_EXTRA && secBuffer.cbBuffer > 0 && secBuffer.pvBuffer != IntPtr.Zero)
                    {
                        record = new byte[(int)secBuffer.cbBuffer];
                        Marshal.Copy(secBuffer.pvBuffer, record, 0, record.Length);
                    }
                }

                // Bytes after the record belong to the new handshake and are fed to DoHandshake;
                // any plaintext found in this record is not returned.
                if (result == (int)SSPIInvoker.SEC_I_RENEGOTIATE)
                {
                    DoHandshake(record);
                    renegotiated = true;
                    return null;
                }

                if (record != null)
                {
                    // Appended rather than assigned so leftovers already pending are kept ahead of
                    // the new ones.
                    _iscBlob = ISCBlob.Append(_iscBlob, record, 0, record.Length);
                }

                return data;
            }
            finally
            {
                if (unmanagedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(unmanagedBuffer);
                }

                if (marshalled != IntPtr.Zero)
                {
                    SecBufferDesc.FreeSecBufferDesc(ref marshalled);
                }
            }
        }

        /// <summary>
        /// Each release step is guarded by its pointer or flag and resets it afterwards, so calling
        /// Release twice, or after a failed Init, frees only what exists.
        /// </summary>
        public void Release()
        {
            if (_pExpiry != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_pExpiry);
                _pExpiry = IntPtr.Zero;
            }

            if (_contextCreated)
            {
                SSPIInvoker.DeleteSecurityContext(ref _hContext);
                _contextCreated = false;
            }

            if (_credAcquired)
            {
                SSPIInvoker.FreeCredentialsHandle(ref _hCred);
                _credAcquired = false;
            }
        }

        /// <summary>
        /// Credential handle filled by an Init call; only freed when _credAcquired is set.
        /// </summary>
        private SSPIInvoker.SecHandle _hCred;
        /// <summary>
        /// Context created in CreateInitialToken, updated by every handshake call and used by
        /// QueryMaxMessageSize, EncryptMessage and DecryptMessage.
        /// </summary>
        private SSPIInvoker.SecHandle _hContext;
        private bool _credAcquired;
        private bool _contextCreated;
        private SocketStream _stream;
        private SmtpClient smtp;
        /// <summary>
        /// Zeroed until QueryMaxMessageSize fills it; EncryptMessage builds its buffers from these
        /// sizes.
        /// </summary>
        private SSPIInvoker.SecPkgContextStreamSizes _streamSizes;
        private IntPtr _pExpiry = IntPtr.Zero;
        private string _pszTarget = "";
        /// <summary>
        /// Received ciphertext not yet consumed, set after the handshake and appended to by
        /// DecryptMessage.
        /// </summary>
        private ISCBlob _iscBlob = new ISCBlob();
    } // SSPIHelper

} // namespace EASendMail
