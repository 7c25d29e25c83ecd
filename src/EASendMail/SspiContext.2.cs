/*
 * Runs a client-side TLS session over a SocketConnection through the Windows SSPI/Schannel calls
 * wrapped in SspiNative. A caller first gets a credentials handle with AcquireCredentials or
 * AcquireLegacyCredentials, then calls Handshake. Handshake sends the first token from
 * CreateInitialToken and hands off to ContinueHandshake, which trades tokens with the server until
 * the context is established. GetConnectionSize must run before EncryptMessage, because it fills
 * _streamSizes, and EncryptMessage lays out its header, data and trailer from those sizes.
 * DecryptMessage unwraps received records, restarts the handshake when the server renegotiates,
 * and keeps bytes Schannel did not consume in _extraData for the caller to collect. Close releases
 * the expiry buffer, the context and the credentials, each only if it is still held.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail
{
    /// <summary>
    /// Holds one handshake and record-protection state for one connection; its handles live in
    /// fields so that every SSPI call after the handshake reuses the same credentials and context.
    /// </summary>
    internal sealed class SspiContext
    {
        /// <summary>
        /// Filled by AcquireCredentialsHandle and passed by reference to every
        /// InitializeSecurityContext call; Close frees it only while _credentialsAttached is true.
        /// </summary>
        private SspiNative.SecHandle _credentialsHandle;
        /// <summary>
        /// Created by the first InitializeSecurityContext in CreateInitialToken, then passed as
        /// both the existing and the output context in ContinueHandshake, and used by
        /// QueryContextAttributes, EncryptMessage and DecryptMessage.
        /// </summary>
        private SspiNative.SecHandle _securityContext;
        /// <summary>
        /// Set only after a credentials call succeeds, so Close never frees a handle that was never
        /// filled.
        /// </summary>
        private bool _credentialsAttached;
        /// <summary>
        /// Set in CreateInitialToken only once the first context call returns continue-needed, so
        /// Close deletes the context only after it exists.
        /// </summary>
        private bool _securityContextAttached;
        private SocketConnection _connection;
        private SmtpClient smtpClient;
        /// <summary>
        /// Stays all zero until GetConnectionSize queries it; EncryptMessage takes its length limit
        /// and buffer layout from these values.
        /// </summary>
        private SspiNative.SecPkgContextStreamSizes _streamSizes;
        /// <summary>
        /// Unmanaged block big enough for two TimeStamp structs; each credentials and context call
        /// writes its expiry time here, and Close frees it.
        /// </summary>
        private IntPtr _expiryBuffer = IntPtr.Zero;
        /// <summary>
        /// Passed as the target name only in the first InitializeSecurityContext call; the later
        /// calls in ContinueHandshake pass IntPtr.Zero in that slot.
        /// </summary>
        private string _target = "";
        /// <summary>
        /// Holds bytes that arrived after a complete handshake message or record and that Schannel
        /// returned as a SECBUFFER_EXTRA buffer; callers read them through HasExtraData and
        /// ExtraData.
        /// </summary>
        private ByteBuffer _extraData = new ByteBuffer();

        /// <summary>
        /// Stores the connection, client and target for the later handshake, then gets an outbound
        /// Schannel credentials handle, throwing Win32Exception with the SSPI status if neither
        /// credential form is accepted.
        /// </summary>
        public void AcquireCredentials(
            IntPtr certificateContext,
            string targetName,
            SocketConnection connection,
            SmtpClient oclient)
        {
            smtpClient = oclient;
            this._connection = connection;
            this._target = targetName;
            // Allocated again on every call and freed only in Close.
            this._expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.TimeStamp)) * 2);
            this._credentialsAttached = false;
            this._securityContextAttached = false;

            // The SCHANNEL_CRED form can carry a client certificate: paCred points to an unmanaged
            // array holding the one certificate context pointer, with cCreds set to 1.
            SspiNative.SchannelCred schannelCred = new SspiNative.SchannelCred();
            if (certificateContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1u;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, certificateContext);
            }
            schannelCred.dwVersion = SspiNative.SchannelCredVersion;
            // Zero protocols and no algorithm list leave the choice to the Schannel defaults, and
            // SchCredNoDefaultCreds stops Schannel from picking a client certificate on its own.
            schannelCred.grbitEnabledProtocols = 0u;
            schannelCred.cSupportedAlgs = 0u;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            schannelCred.dwFlags = SspiNative.SchCredNoDefaultCreds;

            SspiNative.SchCredentials credentials = new SspiNative.SchCredentials();
            // The SCH_CREDENTIALS form is filled with only a version and flags, so it never names
            // a client certificate.
            credentials.dwVersion = SspiNative.SchCredentialsVersion;
            credentials.dwFlags = SspiNative.SchCredNoDefaultCreds;

            // Without a client certificate the SCH_CREDENTIALS form is tried first. With one, or
            // if the package rejects it, the SCHANNEL_CRED form is used instead, which is the
            // only one carrying the client certificate.
            int status = (int)SspiNative.SecEOk;
            if (certificateContext == IntPtr.Zero)
            {
                status = SspiNative.AcquireCredentialsHandle(
                    null,
                    SspiNative.SchannelPackageName,
                    SspiNative.CredentialUseOutbound,
                    IntPtr.Zero,
                    ref credentials,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref this._credentialsHandle,
                    this._expiryBuffer);
            }
            // For example, with no certificate and a failing first call, the status is not SecEOk,
            // so the SCHANNEL_CRED form is tried and its status replaces the first one; with a
            // certificate, the first call is skipped and only this one runs.
            if (certificateContext != IntPtr.Zero || status != (int)SspiNative.SecEOk)
            {
                status = SspiNative.AcquireCredentialsHandle(
                    null,
                    SspiNative.SchannelPackageName,
                    SspiNative.CredentialUseOutbound,
                    IntPtr.Zero,
                    ref schannelCred,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref this._credentialsHandle,
                    this._expiryBuffer);
            }

            if (certificateContext != IntPtr.Zero)
            {
                // The one-pointer array is freed before the status check, so it is released on
                // failure as well; the certificate context it pointed to is left to the caller.
                Marshal.FreeHGlobal(schannelCred.paCred);
            }
            // Only the status of the last attempt is reported.
            if (status != (int)SspiNative.SecEOk)
            {
                throw new Win32Exception(status);
            }
            this._credentialsAttached = true;
        }

        /// <summary>
        /// Does the same setup as AcquireCredentials but asks only for the SCHANNEL_CRED form, so
        /// there is no SCH_CREDENTIALS attempt and no fallback.
        /// </summary>
        public void AcquireLegacyCredentials(
            IntPtr certificateContext,
            string targetName,
            SocketConnection connection,
            SmtpClient oclient)
        {
            smtpClient = oclient;
            this._connection = connection;
            this._target = targetName;
            this._expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.TimeStamp)) * 2);
            this._credentialsAttached = false;
            this._securityContextAttached = false;

            SspiNative.SchannelCred schannelCred = new SspiNative.SchannelCred();
            if (certificateContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1u;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, certificateContext);
            }
            schannelCred.dwVersion = SspiNative.SchannelCredVersion;
            schannelCred.grbitEnabledProtocols = 0u;
            schannelCred.cSupportedAlgs = 0u;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            schannelCred.dwFlags = SspiNative.SchCredNoDefaultCreds;

            int status = SspiNative.AcquireCredentialsHandle(
                null,
                SspiNative.SchannelPackageName,
                SspiNative.CredentialUseOutbound,
                IntPtr.Zero,
                ref schannelCred,
                IntPtr.Zero,
                IntPtr.Zero,
                ref this._credentialsHandle,
                this._expiryBuffer);

            if (certificateContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }
            if (status != (int)SspiNative.SecEOk)
            {
                throw new Win32Exception(status);
            }
            this._credentialsAttached = true;
        }

        /// <summary>
        /// Needs a credentials handle first; it writes the client's opening token to the socket,
        /// then blocks in ContinueHandshake(null) until the server's replies finish the handshake
        /// or an error is thrown.
        /// </summary>
        public void Handshake()
        {
            byte[] token = CreateInitialToken();
            _connection.Write(token, 0, token.Length);
            smtpClient.Logger.WriteLine(ResourceStrings.Get(353));
            ContinueHandshake(null);
        }

        /// <summary>
        /// Loops reading server data into one buffer and passing it to InitializeSecurityContext,
        /// writing each output token back to the server, until the status is SecEOk or an error.
        /// When called from DecryptMessage, extraData holds handshake bytes already received, and
        /// they are used before anything is read.
        /// </summary>
        private void ContinueHandshake(byte[] extraData)
        {
            // Reads fill at most bufferSize bytes; the array has one spare byte beyond that.
            const int bufferSize = 131072;
            byte[] buffer = new byte[bufferSize + 1];
            IntPtr outDescriptor = IntPtr.Zero;
            IntPtr inDescriptor = IntPtr.Zero;
            IntPtr inputData = IntPtr.Zero;
            try
            {
                int received = 0;
                int status = (int)SspiNative.SecIContinueNeeded;
                // Seeding received means the first pass skips the socket read and processes the
                // given bytes at once.
                if (extraData != null && extraData.Length != 0)
                {
                    Buffer.BlockCopy(extraData, 0, buffer, 0, extraData.Length);
                    received = extraData.Length;
                }

                while (status == (int)SspiNative.SecIContinueNeeded
                    || status == (int)SspiNative.SecEIncompleteMessage
                    || status == (int)SspiNative.SecIIncompleteCredentials)
                {
                    // A read happens when nothing is buffered or the last call reported an
                    // incomplete message. New bytes are appended at offset received, so a partial
                    // record grows: 5 bytes held plus a 300-byte read gives received = 305.
                    if (received == 0 || status == (int)SspiNative.SecEIncompleteMessage)
                    {
                        int bytesRead = _connection.Read(buffer, received, bufferSize - received);
                        // A read of zero or fewer bytes means the peer closed the socket, so the
                        // handshake cannot finish.
                        if (bytesRead <= 0)
                        {
                            throw new System.IO.IOException("The connection was closed during the handshake.");
                        }
                        received += bytesRead;
                        smtpClient.Logger.WriteLine(String.Format(ResourceStrings.Get(45), received));
                    }

                    // Each pass copies every buffered byte into a fresh unmanaged block, so the
                    // block from the previous pass is released first.
                    if (inputData != IntPtr.Zero)
                    {
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(522));
                        Marshal.FreeHGlobal(inputData);
                        inputData = IntPtr.Zero;
                    }
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(635));
                    inputData = Marshal.AllocHGlobal(received);
                    Marshal.Copy(buffer, 0, inputData, received);

                    if (inDescriptor != IntPtr.Zero)
                    {
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(592));
                        SecBufferList.Free(ref inDescriptor);
                    }
                    if (outDescriptor != IntPtr.Zero)
                    {
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3490));
                        SecBufferList.Free(ref outDescriptor);
                    }

                    // The input is the received bytes as a token buffer plus an empty second
                    // buffer; Schannel may turn that empty buffer into SECBUFFER_EXTRA to report
                    // trailing bytes it did not use.
                    SecBufferList inBuffers = new SecBufferList();
                    inBuffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferToken, cbBuffer = (uint)received, pvBuffer = inputData });
                    inBuffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferEmpty, cbBuffer = 0u, pvBuffer = IntPtr.Zero });
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3571));
                    inDescriptor = inBuffers.ToUnmanaged(SspiNative.SecBufferVersion);

                    // IscReqAllocateMemory makes Schannel allocate the output token itself, which
                    // is why each token is freed with FreeContextBuffer once it has been copied.
                    uint flags = SspiNative.IscReqSequenceDetect | SspiNative.IscReqReplayDetect | SspiNative.IscReqConfidentiality
                        | SspiNative.IscReqExtendedError | SspiNative.IscReqAllocateMemory | SspiNative.IscReqStream;

                    SecBufferList outBuffers = new SecBufferList();
                    outBuffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferToken, cbBuffer = 0u, pvBuffer = IntPtr.Zero });
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3362));
                    outDescriptor = outBuffers.ToUnmanaged(SspiNative.SecBufferVersion);
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3332));

                    uint contextAttributes = 0u;
                    // The same context field goes in as the existing context and out as the
                    // updated one, so each pass continues the context begun in CreateInitialToken.
                    status = SspiNative.InitializeSecurityContext(
                        ref this._credentialsHandle,
                        ref this._securityContext,
                        IntPtr.Zero,
                        flags,
                        0u,
                        SspiNative.SecurityNativeDrep,
                        inDescriptor,
                        0u,
                        ref this._securityContext,
                        outDescriptor,
                        ref contextAttributes,
                        this._expiryBuffer);
                    smtpClient.Logger.WriteLine(String.Format(ResourceStrings.Get(3543), status));

                    // A token is sent on success, on continue-needed, and on a failure where the
                    // extended-error attribute is set, so that Schannel's alert reaches the server
                    // before the error is thrown below.
                    if (status == (int)SspiNative.SecEOk
                        || status == (int)SspiNative.SecIContinueNeeded
                        || (status < 0 && (contextAttributes & SspiNative.IscReqExtendedError) > 0u))
                    {
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3426));
                        SspiNative.SecBuffer[] outTokens = SecBufferList.FromUnmanaged(outDescriptor);
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3377));
                        if (outTokens.Length != 0
                            && outTokens[0].pvBuffer != IntPtr.Zero
                            && outTokens[0].cbBuffer > 0u)
                        {
                            byte[] token = new byte[(int)outTokens[0].cbBuffer];
                            Marshal.Copy(outTokens[0].pvBuffer, token, 0, token.Length);
                            smtpClient.Logger.WriteLine(ResourceStrings.Get(3397));
                            SspiNative.FreeContextBuffer(outTokens[0].pvBuffer);
                            smtpClient.Logger.WriteLine(ResourceStrings.Get(3247));
                            _connection.Write(token, 0, token.Length);
                        }
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3217));
                    }

                    // An incomplete message leaves received unchanged, so the next pass reads more
                    // bytes after those already held.
                    if (status == (int)SspiNative.SecEIncompleteMessage)
                    {
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3204));
                    }
                    else if (status == (int)SspiNative.SecEOk)
                    {
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3281));
                        // Bytes after the last handshake message are the start of protected
                        // traffic. Their count is cbBuffer, taken from the end of the buffer: with
                        // received = 1000 and 40 extra bytes, bytes 960 to 999 are saved in
                        // _extraData.
                        SspiNative.SecBuffer[] inTokens = SecBufferList.FromUnmanaged(inDescriptor);
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3125));
                        if (inTokens.Length > 1
                            && inTokens[1].BufferType == SspiNative.SecBufferExtra
                            && inTokens[1].cbBuffer > 0u)
                        {
                            smtpClient.Logger.WriteLine(ResourceStrings.Get(3111));
                            SspiNative.SecBuffer extraBuffer = inTokens[1];
                            byte[] extra = new byte[(int)extraBuffer.cbBuffer];
                            Buffer.BlockCopy(buffer, received - (int)extraBuffer.cbBuffer, extra, 0, extra.Length);
                            _extraData = (ByteBuffer)extra;
                            smtpClient.Logger.WriteLine(ResourceStrings.Get(3081));
                            return;
                        }
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3175));
                        // With no trailing bytes, any extra data left from earlier is dropped.
                        _extraData.Clear();
                        return;
                    }
                    else if (status < 0)
                    {
                        // Any other negative status ends the handshake; the finally block still
                        // frees the unmanaged buffers.
                        throw new Win32Exception(status);
                    }
                    else if (status == (int)SspiNative.SecIIncompleteCredentials)
                    {
                        // Treated as continue-needed; received is still nonzero, so the next pass
                        // calls InitializeSecurityContext again on the same buffered input without
                        // reading.
                        status = (int)SspiNative.SecIContinueNeeded;
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3156));
                    }
                    else
                    {
                        // This branch is the continue-needed case: the token was already sent
                        // above, and any unused tail of the input is kept for the next pass.
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3175));
                        _extraData.Clear();
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(4004));
                        // If Schannel reports extra bytes, the tail is moved to the front and the
                        // loop continues without a read; for example, 700 received with 120 extra
                        // leaves bytes 580 to 699 at offset 0 and received = 120. With no extra
                        // bytes, received = 0 forces a fresh read.
                        SspiNative.SecBuffer[] inTokens = SecBufferList.FromUnmanaged(inDescriptor);
                        smtpClient.Logger.WriteLine(ResourceStrings.Get(3125));
                        if (inTokens.Length > 1
                            && inTokens[1].BufferType == SspiNative.SecBufferExtra
                            && inTokens[1].cbBuffer > 0u)
                        {
                            smtpClient.Logger.WriteLine(ResourceStrings.Get(3974));
                            SspiNative.SecBuffer extraBuffer = inTokens[1];
                            byte[] extra = new byte[(int)extraBuffer.cbBuffer];
                            Buffer.BlockCopy(buffer, received - (int)extraBuffer.cbBuffer, extra, 0, extra.Length);
                            received = extra.Length;
                            Buffer.BlockCopy(extra, 0, buffer, 0, received);
                            smtpClient.Logger.WriteLine(ResourceStrings.Get(4090));
                        }
                        else
                        {
                            received = 0;
                        }
                    }
                }
            }
            finally
            {
                // Frees whatever the last pass left allocated, on both normal return and
                // exception.
                if (inputData != IntPtr.Zero)
                {
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(4036));
                    Marshal.FreeHGlobal(inputData);
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3902));
                }
                if (inDescriptor != IntPtr.Zero)
                {
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3887));
                    SecBufferList.Free(ref inDescriptor);
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3902));
                }
                if (outDescriptor != IntPtr.Zero)
                {
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3869));
                    SecBufferList.Free(ref outDescriptor);
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3902));
                }
            }
        }

        /// <summary>
        /// True when a handshake or a decryption left trailing bytes that were not yet processed.
        /// </summary>
        public bool HasExtraData
        {
            get
            {
                return _extraData.Length > 0;
            }
        }

        /// <summary>
        /// Returns the buffer's Data array as it is, with no copy made here.
        /// </summary>
        public byte[] ExtraData
        {
            get
            {
                return _extraData.Data;
            }
        }

        /// <summary>
        /// Lets the caller drop the saved bytes once it has processed them.
        /// </summary>
        public void ClearExtraData()
        {
            _extraData.Clear();
        }

        /// <summary>
        /// Makes the first InitializeSecurityContext call, with no existing context, no input and
        /// the stored target name, and returns the ClientHello token Schannel produces. Any status
        /// other than continue-needed is thrown as Win32Exception.
        /// </summary>
        private byte[] CreateInitialToken()
        {
            IntPtr outDescriptor = IntPtr.Zero;
            try
            {
                SecBufferList outBuffers = new SecBufferList();
                SspiNative.SecBuffer tokenBuffer = new SspiNative.SecBuffer() { cbBuffer = 0u, BufferType = SspiNative.SecBufferToken, pvBuffer = IntPtr.Zero };
                outBuffers.Add(tokenBuffer);
                outDescriptor = outBuffers.ToUnmanaged(SspiNative.SecBufferVersion);

                uint flags = SspiNative.IscReqSequenceDetect | SspiNative.IscReqReplayDetect | SspiNative.IscReqConfidentiality
                    | SspiNative.IscReqExtendedError | SspiNative.IscReqAllocateMemory | SspiNative.IscReqStream;
                smtpClient.Logger.WriteLine(ResourceStrings.Get(3965));
                uint contextAttributes = 0u;
                int status = SspiNative.InitializeSecurityContext(
                    ref this._credentialsHandle,
                    IntPtr.Zero,
                    this._target,
                    flags,
                    0u,
                    SspiNative.SecurityNativeDrep,
                    IntPtr.Zero,
                    0u,
                    ref this._securityContext,
                    outDescriptor,
                    ref contextAttributes,
                    this._expiryBuffer);
                if (status != (int)SspiNative.SecIContinueNeeded)
                {
                    throw new Win32Exception(status);
                }
                // Marked attached only after the call succeeds, so a failed first call leaves
                // nothing for Close to delete.
                this._securityContextAttached = true;

                smtpClient.Logger.WriteLine(ResourceStrings.Get(3923));
                // The token is copied into managed memory before the Schannel-allocated buffer is
                // freed.
                SspiNative.SecBuffer[] outTokens = SecBufferList.FromUnmanaged(outDescriptor);
                if (outTokens.Length != 0
                    && outTokens[0].cbBuffer > 0u
                    && outTokens[0].pvBuffer != IntPtr.Zero)
                {
                    byte[] token = new byte[(int)outTokens[0].cbBuffer];
                    Marshal.Copy(outTokens[0].pvBuffer, token, 0, (int)outTokens[0].cbBuffer);
                    SspiNative.FreeContextBuffer(outTokens[0].pvBuffer);
                    return token;
                }
                smtpClient.Logger.WriteLine(ResourceStrings.Get(3740));
                // A continue-needed result that carries no token cannot start a handshake, so it
                // is reported as an error using the incomplete-credentials status code.
                throw new Win32Exception((int)SspiNative.SecIIncompleteCredentials);
            }
            finally
            {
                // The descriptor is freed on both the return path and the throw paths.
                if (outDescriptor != IntPtr.Zero)
                {
                    smtpClient.Logger.WriteLine(ResourceStrings.Get(3829));
                    SecBufferList.Free(ref outDescriptor);
                    outDescriptor = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Queries the stream sizes into _streamSizes, which EncryptMessage needs, and returns the
        /// largest plaintext size minus one; a maximum of 16384 gives 16383. A negative status is
        /// thrown as Win32Exception.
        /// </summary>
        public int GetConnectionSize()
        {
            int error = SspiNative.QueryContextAttributes(ref this._securityContext, SspiNative.SecPkgAttrStreamSizes, ref this._streamSizes);
            if (error < 0)
            {
                throw new Win32Exception(error);
            }
            return (int)this._streamSizes.cbMaximumMessage - 1;
        }

        /// <summary>
        /// Encrypts count bytes from rawMsg into one TLS record and returns header, ciphertext and
        /// trailer as one array. GetConnectionSize must have run first.
        /// </summary>
        public byte[] EncryptMessage(byte[] rawMsg, int offset, int count)
        {
            IntPtr descriptor = IntPtr.Zero;
            IntPtr unmanagedBuffer = IntPtr.Zero;
            try
            {
                // Keeps count within the limit GetConnectionSize returned, so the data fits the
                // space set aside for it below.
                if (count > (long)(this._streamSizes.cbMaximumMessage - 1u))
                {
                    throw new ArgumentOutOfRangeException(ResourceStrings.Get(3789));
                }

                // One block holds header, data and trailer back to back: with header 5, maximum
                // 16384 and trailer 36, 16425 bytes are allocated, data starts at offset 5 and the
                // trailer starts at 5 + count.
                unmanagedBuffer = Marshal.AllocHGlobal((int)(this._streamSizes.cbHeader + this._streamSizes.cbMaximumMessage + this._streamSizes.cbTrailer));
                IntPtr dataBuffer = new IntPtr(unmanagedBuffer.ToInt64() + (int)this._streamSizes.cbHeader);
                Marshal.Copy(rawMsg, offset, dataBuffer, count);

                SecBufferList buffers = new SecBufferList();
                buffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferStreamHeader, cbBuffer = this._streamSizes.cbHeader, pvBuffer = unmanagedBuffer });
                buffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferData, cbBuffer = (uint)count, pvBuffer = dataBuffer });
                buffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferStreamTrailer, cbBuffer = this._streamSizes.cbTrailer, pvBuffer = new IntPtr(dataBuffer.ToInt64() + count) });
                // Schannel takes a fourth, empty buffer alongside the header, data and trailer
                // buffers, and encrypts the data in place.
                buffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferEmpty, cbBuffer = 0u, pvBuffer = IntPtr.Zero });
                descriptor = buffers.ToUnmanaged(SspiNative.SecBufferVersion);

                int error = SspiNative.EncryptMessage(ref this._securityContext, 0u, descriptor, 0u);
                if (error < 0)
                {
                    throw new Win32Exception(error);
                }

                // Schannel writes the actual sizes back into the buffers; because the three
                // regions sit next to each other from the start of the block, copying their summed
                // length from the block start yields the whole record.
                SspiNative.SecBuffer[] secBuffers = SecBufferList.FromUnmanaged(descriptor);
                int totalLength = (int)(secBuffers[0].cbBuffer + secBuffers[1].cbBuffer + secBuffers[2].cbBuffer);
                byte[] buffer = new byte[totalLength];
                Marshal.Copy(unmanagedBuffer, buffer, 0, totalLength);
                return buffer;
            }
            finally
            {
                if (unmanagedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(unmanagedBuffer);
                }
                if (descriptor != IntPtr.Zero)
                {
                    SecBufferList.Free(ref descriptor);
                }
            }
        }

        /// <summary>
        /// Decrypts one record from count bytes of buf. It returns the plaintext, or null if more
        /// bytes are needed, if the record had no data, or if a renegotiation was handled;
        /// needsContinue is true only in that last case.
        /// </summary>
        public byte[] DecryptMessage(byte[] buf, int offset, int count, ref bool needsContinue)
        {
            needsContinue = false;
            IntPtr descriptor = IntPtr.Zero;
            IntPtr unmanagedBuffer = IntPtr.Zero;
            try
            {
                // The copy is handed to Schannel as the single data buffer, followed by three
                // empty buffers that Schannel can use to return header, trailer and extra bytes.
                unmanagedBuffer = Marshal.AllocHGlobal(count + 1);
                Marshal.Copy(buf, offset, unmanagedBuffer, count);

                SecBufferList buffers = new SecBufferList();
                buffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferData, cbBuffer = (uint)count, pvBuffer = unmanagedBuffer });
                for (int i = 1; i <= 3; i++)
                {
                    buffers.Add(new SspiNative.SecBuffer() { BufferType = SspiNative.SecBufferEmpty, cbBuffer = 0u, pvBuffer = IntPtr.Zero });
                }
                descriptor = buffers.ToUnmanaged(SspiNative.SecBufferVersion);

                uint qualityOfProtection = 0u;
                int status = SspiNative.DecryptMessage(ref this._securityContext, descriptor, 0u, ref qualityOfProtection);
                // An incomplete record is not an error: the caller gets null with needsContinue
                // false and must call again once more bytes have arrived.
                if (status == (int)SspiNative.SecEIncompleteMessage)
                {
                    return null;
                }
                // Renegotiate and context-expired are let through, so their output buffers are
                // still read below; every other status is thrown.
                if (status != (int)SspiNative.SecEOk
                    && status != (int)SspiNative.SecIRenegotiate
                    && status != (int)SspiNative.SecIContextExpired)
                {
                    throw new Win32Exception(status);
                }

                byte[] data = null;
                byte[] extra = null;

                SspiNative.SecBuffer[] secBuffers = SecBufferList.FromUnmanaged(descriptor);
                // Only the first non-empty data buffer and the first non-empty extra buffer are
                // copied; later ones of either type are ignored.
                for (int i = 0; i < secBuffers.Length; i++)
                {
                    SspiNative.SecBuffer secBuffer = secBuffers[i];
                    if (data == null
                        && secBuffer.BufferType == SspiNative.SecBufferData
                        && secBuffer.cbBuffer > 0u
                        && secBuffer.pvBuffer != IntPtr.Zero)
                    {
                        data = new byte[(int)secBuffer.cbBuffer];
                        Marshal.Copy(secBuffer.pvBuffer, data, 0, data.Length);
                        continue;
                    }

                    if (extra == null
                        && secBuffer.BufferType == SspiNative.SecBufferExtra
                        && secBuffer.cbBuffer > 0u
                        && secBuffer.pvBuffer != IntPtr.Zero)
                    {
                        extra = new byte[(int)secBuffer.cbBuffer];
                        Marshal.Copy(secBuffer.pvBuffer, extra, 0, extra.Length);
                    }
                }

                // On renegotiation the extra bytes seed a new handshake run in ContinueHandshake
                // rather than being queued, and the caller is told through needsContinue that no
                // data came back.
                if (status == (int)SspiNative.SecIRenegotiate)
                {
                    ContinueHandshake(extra);
                    needsContinue = true;
                    return null;
                }

                // Trailing bytes belonging to the next record are appended after any already
                // saved, so the caller finds them through HasExtraData.
                if (extra != null)
                {
                    _extraData = ByteBuffer.Append(_extraData, extra, 0, extra.Length);
                }
                return data;
            }
            finally
            {
                if (unmanagedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(unmanagedBuffer);
                }
                if (descriptor != IntPtr.Zero)
                {
                    SecBufferList.Free(ref descriptor);
                }
            }
        }

        /// <summary>
        /// Releases the expiry buffer, then the context, then the credentials, and clears each
        /// pointer or flag, so a second Close call does nothing.
        /// </summary>
        public void Close()
        {
            if (_expiryBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_expiryBuffer);
                _expiryBuffer = IntPtr.Zero;
            }
            if (_securityContextAttached)
            {
                SspiNative.DeleteSecurityContext(ref this._securityContext);
                _securityContextAttached = false;
            }
            if (_credentialsAttached)
            {
                SspiNative.FreeCredentialsHandle(ref this._credentialsHandle);
                _credentialsAttached = false;
            }
        }
    }
}
