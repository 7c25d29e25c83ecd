/*
 * Runs the client side of a TLS session over a raw transport stream through Windows Schannel: it
 * acquires an outbound credential, performs the handshake, then encrypts and decrypts application
 * records. The expected order is AcquireCredentials or AcquireLegacyCredentials, then Handshake,
 * then GetMaxMessageSize (which fills the stream sizes Encrypt depends on), then any mix of
 * Encrypt and Decrypt, and finally Release. The credential handle, context handle and expiry
 * buffer are shared by the native calls and stay owned by this object until Release frees them.
 * Bytes the server sent beyond a complete handshake or record are kept in _extraData, which the
 * caller reads and empties through HasExtraData, ExtraData and ClearExtraData.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class SchannelContext
{
    private EASendMail.SspiNative.SecHandle _credentialHandle; //SecHandle
    private EASendMail.SspiNative.SecHandle _contextHandle; //SecHandle
    /// <summary>
    /// Each flag is set only after the matching native call succeeds and is reset when Release
    /// frees that handle, so a second Release frees nothing twice.
    /// </summary>
    private bool _hasCredential = false;
    private bool _hasContext = false;

    /// <summary>
    /// Unmanaged block that receives the expiry time from the credential and context calls; the
    /// acquire methods allocate it and Release frees it.
    /// </summary>
    private IntPtr _expiryPtr = IntPtr.Zero; //allocated memory pointers.
    /// <summary>
    /// Passed only to the first InitializeSecurityContext call; the handshake continuation calls
    /// pass no target name.
    /// </summary>
    private string _targetName = "";

    private EASendMail.SmtpStream _stream; //stream for exchanging data.
    /// <summary>
    /// Holds server bytes that belong to the next record: the tail left after the handshake, or
    /// leftovers from Decrypt, appended in arrival order.
    /// </summary>
    private ByteString _extraData = new ByteString(); //Used to store extra data from server.
    private EASendMail.SmtpClient _client;
    /// <summary>
    /// Filled by GetMaxMessageSize; Encrypt sizes its header, data and trailer areas from it, so it
    /// is empty until that method has run.
    /// </summary>
    private EASendMail.SspiNative.StreamSizes _streamSizes;

    /// <summary>
    /// Acquires an outbound Schannel credential, trying the newer credential structure first when
    /// there is no client certificate and falling back to the older structure that can carry one.
    /// </summary>
    public void AcquireCredentials(IntPtr clientCertificate, string targetName, EASendMail.SmtpStream stream, EASendMail.SmtpClient client)
    {
        _client = client;

        this._expiryPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                System.Runtime.InteropServices.Marshal.SizeOf(typeof(EASendMail.SspiNative.SecHandle)) * 2);

        this._hasCredential = false;
        this._hasContext = false;
        this._targetName = targetName;
        this._stream = stream;

        EASendMail.SspiNative.SchannelCred pAuthData = new EASendMail.SspiNative.SchannelCred();

        if (clientCertificate != IntPtr.Zero)
        {
            // The Creds field points to an array of certificate context pointers, so the single
            // pointer is written into a one-entry unmanaged array that is freed right after the
            // credential call.
            pAuthData.CredCount = 1u;
            pAuthData.Creds = System.Runtime.InteropServices.Marshal.AllocHGlobal(
            System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
            System.Runtime.InteropServices.Marshal.WriteIntPtr(pAuthData.Creds, clientCertificate);
        }
        pAuthData.Version = EASendMail.SspiNative.SchannelCredVersion;
        // Zero protocols and zero algorithms leave both choices to the system defaults. The flags
        // stop Schannel from picking a client certificate by itself and from checking the server
        // certificate automatically, leaving that check to the caller.
        pAuthData.EnabledProtocols = 0u;
        pAuthData.SupportedAlgCount = 0u;
        pAuthData.SupportedAlgs = IntPtr.Zero;
        pAuthData.Flags = EASendMail.SspiNative.NoDefaultCreds | EASendMail.SspiNative.ManualCredValidation;

        // The newer structure gets the same flags but no certificate, which is why it is only used
        // when clientCertificate is zero.
        EASendMail.SspiNative.SchCredentials fCred = new EASendMail.SspiNative.SchCredentials();

        fCred.Version = EASendMail.SspiNative.SchCredentialsVersion;
        fCred.Flags = EASendMail.SspiNative.NoDefaultCreds | EASendMail.SspiNative.ManualCredValidation;

        // Starting at the success code matters: with a certificate the first call is skipped, and
        // the condition below still forces the second call through its certificate check.
        int ts = (int)EASendMail.SspiNative.SecEOk;
        if (clientCertificate == IntPtr.Zero)
        ts = EASendMail.SspiNative.AcquireSchCredentialsHandle(
            null, //Username
            EASendMail.SspiNative.UnispName,
            EASendMail.SspiNative.CredOutbound,
            IntPtr.Zero,
            ref fCred,
            IntPtr.Zero,
            IntPtr.Zero,
            ref _credentialHandle, //Outbound pzCredential handle
            _expiryPtr);

        // The first credential call uses a different structure and is skipped when a client
        // certificate is given. If it is skipped or does not return the success code, the older
        // authentication-data structure, which carries the certificate, is tried with the same
        // arguments. Its result replaces ts, so only the second call's result is checked.
        if (clientCertificate != IntPtr.Zero || ts != (int)EASendMail.SspiNative.SecEOk)
        {
            ts = EASendMail.SspiNative.AcquireSchannelCredentialsHandle(
                null,
                EASendMail.SspiNative.UnispName,
                EASendMail.SspiNative.CredOutbound,
                IntPtr.Zero,
                ref pAuthData,
                IntPtr.Zero,
                IntPtr.Zero,
                ref _credentialHandle, //Outbound pzCredential handle
                _expiryPtr);
        }

        if (clientCertificate != IntPtr.Zero)
        {
            // Freed before the status check so the array does not leak when the call fails and an
            // exception is thrown.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pAuthData.Creds);
        }
        if (ts != (int)EASendMail.SspiNative.SecEOk)
        {
            // The exception carries the raw SSPI status; _hasCredential stays false, so Release
            // will not try to free a handle that was never created.
            throw new System.ComponentModel.Win32Exception(ts);
        }

        this._hasCredential = true;
    }

    /// <summary>
    /// Same setup as AcquireCredentials but goes straight to the older authentication-data
    /// structure without trying the newer one first.
    /// </summary>
    public void AcquireLegacyCredentials(IntPtr clientCertificate, string targetName, EASendMail.SmtpStream stream, EASendMail.SmtpClient client)
    {
        _client = client;
        this._hasCredential = false;
        this._hasContext = false;
        this._expiryPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
            System.Runtime.InteropServices.Marshal.SizeOf(typeof(EASendMail.SspiNative.SecHandle)) * 2);
        EASendMail.SspiNative.SchannelCred AuthData = new EASendMail.SspiNative.SchannelCred();

        if (clientCertificate != IntPtr.Zero)
        {
            AuthData.CredCount = 1u;
            AuthData.Creds = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
            System.Runtime.InteropServices.Marshal.WriteIntPtr(AuthData.Creds, clientCertificate);
        }

        this._targetName = targetName;
        this._stream = stream;

        AuthData.Version = EASendMail.SspiNative.SchannelCredVersion;
        AuthData.EnabledProtocols = 0u;
        AuthData.SupportedAlgCount = 0u;
        AuthData.SupportedAlgs = IntPtr.Zero;
        AuthData.Flags = EASendMail.SspiNative.NoDefaultCreds | EASendMail.SspiNative.ManualCredValidation;

        int ts = EASendMail.SspiNative.AcquireSchannelCredentialsHandle(
            null,  //Use default account.
            EASendMail.SspiNative.UnispName,
            EASendMail.SspiNative.CredOutbound,
            IntPtr.Zero,
            ref AuthData,
            IntPtr.Zero,
            IntPtr.Zero,
            ref _credentialHandle, //Outbound pzCredential handle
            _expiryPtr);

        if (clientCertificate != IntPtr.Zero)
        {
            //Only needed if authdata is not null.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(AuthData.Creds);
        }
        if (ts != (int)EASendMail.SspiNative.SecEOk)
        {
            throw new System.ComponentModel.Win32Exception(ts);
        }

        this._hasCredential = true;
    }

    public void Handshake()
    {
        // InitializeContext throws unless Schannel asked to continue and returned a non-empty
        // token, so bt is never null here.
        byte[] bt = InitializeContext();
        //send authorization blob
        _stream.WriteTransport(bt, 0, bt.Length);
        _client._sessionState.WriteVerbose("Start to client handshake loop.");
        // Null because nothing has been received yet; the loop reads from the transport on its
        // first pass.
        HandshakeLoop(null);
    }

    /// <summary>
    /// Drives the handshake after the first token: feeds buffered server bytes to Schannel, sends
    /// any token it produces, and repeats until Schannel reports success or an error. Decrypt calls
    /// it again with leftover bytes when the server asks to renegotiate.
    /// </summary>
    private void HandshakeLoop(byte[] initialData)
    {
        uint dwFlags;
        uint pfContextAttr;
        //One read buffer
        int bufferSize = 1024 * 128;
        byte[] ioBuffer = new byte[bufferSize + 1];
        int ioBufferPos = 0;//where to put incoming data into ioBuffer
        IntPtr outptr = IntPtr.Zero;
        IntPtr inptr = IntPtr.Zero;
        IntPtr indataPtr = IntPtr.Zero;

        try
        {
            //Initialize context buffer
            if (initialData != null && initialData.Length > 0)
            {
                // Renegotiation path: bytes already received are treated as the start of the
                // buffer, so the first pass skips the read.
                System.Buffer.BlockCopy(initialData, 0, ioBuffer, 0, initialData.Length);
                ioBufferPos = initialData.Length;
            }

            // Seeded with continue-needed so the first pass reads only when the buffer is empty.
            int ret = (int)EASendMail.SspiNative.SecIContinueNeeded;
            do
            {
                // Reads when nothing is buffered or Schannel needs more of a partial message; new
                // bytes are appended after those held. Example: with 300 bytes held after an
                // incomplete-message result, the read lands at offset 300 with room for bufferSize
                // - 300 bytes.
                if (ioBufferPos == 0 || ret == (int)EASendMail.SspiNative.SecEIncompleteMessage) //SEC_E_INCOMPLETE_MESSAGE)
                {
                    //Receive raw data from server.
                    ioBufferPos += _stream.ReadTransport(ioBuffer, ioBufferPos, bufferSize - ioBufferPos);
                    _client._sessionState.WriteVerbose(string.Format("Total {0} bytes in IoBuffer.", ioBufferPos));
                }

                //Free prev data
                if (indataPtr != IntPtr.Zero)
                {
                    _client._sessionState.WriteVerbose("Free indataPtr");
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(indataPtr);
                    indataPtr = IntPtr.Zero;
                }

                //Copy data into unmanaged memory.
                _client._sessionState.WriteVerbose("AllocHGlobal for indataPtr");
                indataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(ioBufferPos);
                System.Runtime.InteropServices.Marshal.Copy(ioBuffer, 0, indataPtr, ioBufferPos);

                //Prepare input data.
                if (inptr != IntPtr.Zero)
                {
                    _client._sessionState.WriteVerbose("SecBufferList.FreeSecBufferDescPtr(ref inptr)");
                    EASendMail.SecBufferDescBuilder.FreeBufferDescPtr(ref inptr);
                }

                if (outptr != IntPtr.Zero)
                {
                    _client._sessionState.WriteVerbose("SecBufferList.FreeSecBufferDescPtr(ref outptr)");
                    EASendMail.SecBufferDescBuilder.FreeBufferDescPtr(ref outptr);
                }

                //Pack indata into SecBufferDesc.
                EASendMail.SecBufferDescBuilder secBufferInList = new EASendMail.SecBufferDescBuilder();

                // All buffered bytes go in as one token; the empty second buffer is where Schannel
                // can report, as an extra buffer, how many trailing bytes it did not consume.
                secBufferInList.AddBuffer(new EASendMail.SspiNative.SecBuffer { //SecBuffer
                    BufferType = EASendMail.SspiNative.SecBufferToken, //BufType.Token
                    Size = (uint)ioBufferPos,
                    Data = indataPtr
                });

                secBufferInList.AddBuffer(new EASendMail.SspiNative.SecBuffer {
                    BufferType = EASendMail.SspiNative.SecBufferEmpty,
                    Size = 0,
                    Data = System.IntPtr.Zero
                });

                _client._sessionState.WriteVerbose("secBufferInList.ToPtr inptr");
                inptr = secBufferInList.GetBufferDescPtr(EASendMail.SspiNative.SecBufferVersion); //SEC_BUFFER_DESC_VERSION

                // AllocateMemory makes Schannel allocate the output token itself, which is why it
                // is released with FreeContextBuffer below rather than freed from managed code.
                dwFlags =
                    EASendMail.SspiNative.IscReqSequenceDetect |
                    EASendMail.SspiNative.IscReqReplayDetect |
                    EASendMail.SspiNative.IscReqConfidentiality |
                    EASendMail.SspiNative.IscReqExtendedError |
                    EASendMail.SspiNative.IscReqAllocateMemory |
                    EASendMail.SspiNative.IscReqStream;

                //Prepare output buffer.
                EASendMail.SecBufferDescBuilder secBufferOutList = new EASendMail.SecBufferDescBuilder();

                secBufferOutList.AddBuffer(new EASendMail.SspiNative.SecBuffer { //SecBuffer
                    BufferType = EASendMail.SspiNative.SecBufferToken,//Token
                    Size = 0,
                    Data = System.IntPtr.Zero //pvBuffer
                });

                _client._sessionState.WriteVerbose("secBufferOutList.ToPtr outptr");
                outptr = secBufferOutList.GetBufferDescPtr(EASendMail.SspiNative.SecBufferVersion);

                _client._sessionState.WriteVerbose("Invoke InitializeSecurityContextW");
                pfContextAttr = 0;
                // The existing context is passed as both the input and output handle, so the same
                // _contextHandle is updated in place on each pass.
                ret = EASendMail.SspiNative.InitializeSecurityContextContinue(
                   ref _credentialHandle, //credential
                   ref _contextHandle, //context
                   IntPtr.Zero, //serverName
                   dwFlags,
                   0,
                   EASendMail.SspiNative.SecurityNativeDrep, //SECURITY_NATIVE_DREP
                   inptr, //input buffer from server
                   0,
                   ref _contextHandle,
                   outptr, //prepare any output that needs to be sent to the server
                   ref pfContextAttr,
                   _expiryPtr);

                _client._sessionState.WriteVerbose(string.Format("InitializeSecurityContextW return {0}", ret));

                //Resovle output buffer
                if (ret == (int)EASendMail.SspiNative.SecEOk || ret == (int)EASendMail.SspiNative.SecIContinueNeeded ||
                    (ret < 0 && (pfContextAttr & EASendMail.SspiNative.IscReqExtendedError) != 0))
                {
                    _client._sessionState.WriteVerbose("SecBufferList.Decode(outptr)");

                    //Resolve output to managed
                    EASendMail.SspiNative.SecBuffer[] outbuffers = EASendMail.SecBufferDescBuilder.GetBuffers(outptr);
                    _client._sessionState.WriteVerbose("outptr decoded");
                    if (outbuffers.Length > 0 && outbuffers[0].Data != System.IntPtr.Zero && outbuffers[0].Size > 0)
                    {
                        // The token is copied into managed memory and the Schannel-owned buffer
                        // freed before sending, so a transport failure cannot leave that buffer
                        // allocated.
                        byte[] outbuffer = new byte[outbuffers[0].Size];
                        System.Runtime.InteropServices.Marshal.Copy(outbuffers[0].Data, outbuffer, 0, outbuffer.Length);

                        _client._sessionState.WriteVerbose("FreeContextBuffer buffers[0].pvBuffer");
                        EASendMail.SspiNative.FreeContextBuffer(outbuffers[0].Data);

                        _client._sessionState.WriteVerbose("Send raw data");
                        //Send auth data to server.
                        _stream.WriteTransport(outbuffer, 0, outbuffer.Length);
                    }
                    _client._sessionState.WriteVerbose("ss completed");
                }

                // Nothing else to do: ret stays incomplete-message, so the loop repeats and the
                // read at the top appends more bytes.
                if (ret == (int)EASendMail.SspiNative.SecEIncompleteMessage) //SEC_E_INCOMPLETE_MESSAGE
                {
                    _client._sessionState.WriteVerbose("SEC_E_INCOMPLETE_MESSAGE, continue to receive data");
                }
                else if (ret == (int)EASendMail.SspiNative.SecEOk)
                {
                    //Read buffer.
                    _client._sessionState.WriteVerbose("SecBufferList.Decode(inptr)");
                    // On success, bytes after the last handshake message already belong to the
                    // first application records and are kept in _extraData. Example: 500 bytes
                    // held and an extra size of 120 means bytes 380 to 499 are kept.
                    EASendMail.SspiNative.SecBuffer[] inbuffers = EASendMail.SecBufferDescBuilder.GetBuffers(inptr);
                    _client._sessionState.WriteVerbose("inptr decoded");
                    if (inbuffers.Length > 1 && inbuffers[1].BufferType == EASendMail.SspiNative.SecBufferExtra && inbuffers[1].Size > 0)
                    {
                        _client._sessionState.WriteVerbose("Copy remain data from ioBuffer to extraBuffer");
                        //Copy remain data to extra buffer.
                        EASendMail.SspiNative.SecBuffer remain = inbuffers[1];

                        byte[] extraBuffer = new byte[remain.Size];
                        System.Buffer.BlockCopy(ioBuffer, (int)(ioBufferPos - remain.Size), extraBuffer, 0, extraBuffer.Length);
                        this._extraData = (ByteString)extraBuffer;

                        _client._sessionState.WriteVerbose("Reset extraBuffer");
                    }
                    else
                    {
                        _client._sessionState.WriteVerbose("Clear extra buffer");
                        // With no extra buffer, leftovers from an earlier session are dropped so
                        // they are not mistaken for new records.
                        this._extraData.Clear();
                    }
                    break; //Authenticate completed.
                }
                else if (ret < 0)
                {
                    // Any negative status ends the handshake here, after any alert token was
                    // already sent above.
                    throw new System.ComponentModel.Win32Exception(ret);
                }
                else if (ret == (int)EASendMail.SspiNative.SecIIncompleteCredentials)
                {
                    // Rewritten to continue-needed; ioBufferPos is not touched, so the next pass
                    // hands the same buffered bytes to Schannel again without reading.
                    ret = (int)EASendMail.SspiNative.SecIContinueNeeded;
                    _client._sessionState.WriteVerbose("SEC_I_CONTINUE_NEEDED, continue to receive data");
                }
                else //Receive extra data from server
                {
                    _client._sessionState.WriteVerbose("Clear extra buffer");
                    // Continue-needed and other positive codes: the server's unconsumed tail is
                    // moved to the front of ioBuffer, otherwise the buffer is emptied so the next
                    // pass reads.
                    this._extraData.Clear();
                    _client._sessionState.WriteVerbose("SecBufferList.Decode(inptr).1");
                    EASendMail.SspiNative.SecBuffer[] inbuffers = EASendMail.SecBufferDescBuilder.GetBuffers(inptr);

                    _client._sessionState.WriteVerbose("inptr decoded");

                    //Copy remain data to extra buffer.
                    if (inbuffers.Length > 1 && inbuffers[1].BufferType == EASendMail.SspiNative.SecBufferExtra && inbuffers[1].Size > 0)
                    {
                        _client._sessionState.WriteVerbose("Copy extra data to ioBuffer");
                        EASendMail.SspiNative.SecBuffer remain = inbuffers[1];

                        //Store extra data into buffer for reuse
                        byte[] extraBuffer = new byte[remain.Size];

                        //Copy extra buffer
                        System.Buffer.BlockCopy(ioBuffer, (int)(ioBufferPos - remain.Size), extraBuffer, 0, extraBuffer.Length);

                        // Example: 700 bytes held and an extra size of 200 means bytes 500 to 699
                        // move to 0 to 199 and ioBufferPos becomes 200, so the next pass calls
                        // Schannel without a read.
                        ioBufferPos = extraBuffer.Length;

                        //Reserve extra data to buffer and process in next loop.
                        System.Buffer.BlockCopy(extraBuffer, 0, ioBuffer, 0, ioBufferPos);
                        _client._sessionState.WriteVerbose("Copy extra data to ioBuffer completed");
                    }
                    else
                    {
                        //Clean buffer
                        ioBufferPos = 0;
                    }
                }
            } while (ret == (int)EASendMail.SspiNative.SecIContinueNeeded || ret == (int)EASendMail.SspiNative.SecEIncompleteMessage || ret == (int)EASendMail.SspiNative.SecIIncompleteCredentials);
        }
        finally
        {
            //Clean up heap memory.
            if (indataPtr != IntPtr.Zero)
            {
                _client._sessionState.WriteVerbose("FreeHGlobal indataPtr");
                System.Runtime.InteropServices.Marshal.FreeHGlobal(indataPtr);
                _client._sessionState.WriteVerbose("Free completed");
            }

            if (inptr != IntPtr.Zero)
            {
                _client._sessionState.WriteVerbose("FreeHGlobal inptr");
                EASendMail.SecBufferDescBuilder.FreeBufferDescPtr(ref inptr);
                _client._sessionState.WriteVerbose("Free completed");
            }

            if (outptr != IntPtr.Zero)
            {
                _client._sessionState.WriteVerbose("FreeSecBufferDescPtr ref outptr");
                EASendMail.SecBufferDescBuilder.FreeBufferDescPtr(ref outptr);
                _client._sessionState.WriteVerbose("Free completed");
            }
        }
    }


    public bool HasExtraData
    {
        get
        {
            // True when handshake or Decrypt left bytes that the caller must process before
            // reading more from the transport.
            return (this._extraData.Length > 0);
        }
    }

    public byte[] ExtraData
    {
        get
        {
            // Exposes the stored bytes without clearing them; the caller calls ClearExtraData once
            // it has taken them.
            return this._extraData.Bytes;
        }
    }

    public void ClearExtraData()
    {
        this._extraData.Clear();
    }

    /// <summary>
    /// Makes the first InitializeSecurityContext call, which creates _contextHandle and returns the
    /// first token to send to the server.
    /// </summary>
    private byte[] InitializeContext()
    {
        uint pfContextAttr;
        uint dwSSPIFlags;
        int ss;

        byte[] r = null;
        IntPtr psecdesc = IntPtr.Zero;

        try
        {
            EASendMail.SecBufferDescBuilder rgsecbuff = new EASendMail.SecBufferDescBuilder();

            // A single empty token buffer; with AllocateMemory Schannel fills its pointer and
            // size.
            rgsecbuff.AddBuffer(new EASendMail.SspiNative.SecBuffer
            {
                Size = 0, //The byte count of the output buffer.
                BufferType = EASendMail.SspiNative.SecBufferToken, //Token
                Data = IntPtr.Zero //The pvBuffer.
            });

            psecdesc = rgsecbuff.GetBufferDescPtr(EASendMail.SspiNative.SecBufferVersion); //SEC_BUFFER_DESC_VERSION

            dwSSPIFlags =
                  EASendMail.SspiNative.IscReqSequenceDetect |
                  EASendMail.SspiNative.IscReqReplayDetect |
                  EASendMail.SspiNative.IscReqConfidentiality |
                  EASendMail.SspiNative.IscReqExtendedError |
                  EASendMail.SspiNative.IscReqAllocateMemory |
                  EASendMail.SspiNative.IscReqStream;

            _client._sessionState.WriteVerbose("InitializeSecurityContext");
            pfContextAttr = 0;
            // No existing context and no input on the first call; the target name is given only
            // here.
            ss = EASendMail.SspiNative.InitializeSecurityContext(
                ref _credentialHandle,//fCred
                IntPtr.Zero, //context
                _targetName,
                dwSSPIFlags,
                0,
                EASendMail.SspiNative.SecurityNativeDrep, //SECURITY_NATIVE_DREP
                IntPtr.Zero,
                0,
                ref _contextHandle,//context
                psecdesc, //secbufferlist
                ref pfContextAttr,
                _expiryPtr);

            // At this stage any status other than continue-needed is treated as failure, including
            // plain success.
            if (ss != (int)EASendMail.SspiNative.SecIContinueNeeded)
            {
                throw new System.ComponentModel.Win32Exception(ss);
            }
            // Set before the token check, so Release still deletes the context if the check below
            // throws.
            _hasContext = true;

            _client._sessionState.WriteVerbose("InitializeSecurityContext completed successfully, SecBufferList.Decode");

            //Resolve output data.
            EASendMail.SspiNative.SecBuffer[] outbuffers = EASendMail.SecBufferDescBuilder.GetBuffers(psecdesc);

            if (outbuffers.Length > 0 && outbuffers[0].Size > 0 && outbuffers[0].Data != IntPtr.Zero)
            {
                byte[] token = new byte[outbuffers[0].Size];
                System.Runtime.InteropServices.Marshal.Copy(outbuffers[0].Data, token, 0, (int)outbuffers[0].Size);
                // The Schannel-owned token buffer is freed once copied; the returned array is the
                // only copy left.
                EASendMail.SspiNative.FreeContextBuffer(outbuffers[0].Data);
                r = token;
            }
            else
            {
                //Authentication failed
                _client._sessionState.WriteVerbose("Incomplete credentials");
                // An empty token cannot start a handshake, so the incomplete-credentials status is
                // raised as an exception.
                throw new System.ComponentModel.Win32Exception((int)EASendMail.SspiNative.SecIIncompleteCredentials);
            }
        }
        finally
        {
            if (psecdesc != IntPtr.Zero)
            {
                _client._sessionState.WriteVerbose("SecBufferList.FreeSecBufferDescPtr");
                // Frees the descriptor on both the success and the exception path.
                EASendMail.SecBufferDescBuilder.FreeBufferDescPtr(ref psecdesc);
                psecdesc = IntPtr.Zero;
            }
        }
        return r;
    }

    /// <summary>
    /// Queries header, trailer and maximum message sizes for the finished context and stores them
    /// for Encrypt; it must be called after Handshake and before Encrypt.
    /// </summary>
    public int GetMaxMessageSize()
    {
        int ts = EASendMail.SspiNative.QueryContextAttributes(ref _contextHandle, EASendMail.SspiNative.AttrStreamSizes, ref _streamSizes);
        if (ts < 0)
        {
            throw new System.ComponentModel.Win32Exception(ts);
        }

        // Returns one less than the reported maximum; Encrypt rejects counts above the same bound,
        // so callers that chunk by this value stay within it.
        return (int)_streamSizes.MaximumMessage - 1;
    }

    /// <summary>
    /// Wraps count bytes from buffer into one TLS record and returns header, encrypted data and
    /// trailer as one array.
    /// </summary>
    public byte[] Encrypt(byte[] buffer, int offset, int count)
    {
        IntPtr ioBuffer = IntPtr.Zero;
        IntPtr secBufferList = IntPtr.Zero;

        try
        {
            int messageSize = count;

            // Counts above MaximumMessage - 1 are rejected before any unmanaged memory is
            // allocated.
            if (messageSize > _streamSizes.MaximumMessage - 1)
            {
                throw new ArgumentOutOfRangeException("input");
            }

            // One block laid out as header, then data, then trailer, sized for the largest message
            // so any accepted count fits.
            ioBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                (int)(_streamSizes.Header + _streamSizes.MaximumMessage + _streamSizes.Trailer));

            IntPtr dataPtr = new IntPtr(ioBuffer.ToInt64() + _streamSizes.Header);
            System.Runtime.InteropServices.Marshal.Copy(buffer, offset, dataPtr, messageSize);

            EASendMail.SecBufferDescBuilder secBufferList1 = new EASendMail.SecBufferDescBuilder();

            secBufferList1.AddBuffer(new EASendMail.SspiNative.SecBuffer { //SecBuffer
                BufferType = EASendMail.SspiNative.SecBufferStreamHeader,
                Size = _streamSizes.Header,
                Data = ioBuffer
            });
            secBufferList1.AddBuffer(new EASendMail.SspiNative.SecBuffer { //SecBuffer,
                BufferType = EASendMail.SspiNative.SecBufferData, //BufType.Data
                Size = (uint)messageSize,
                Data = dataPtr
            });
            // The trailer starts right after the actual message rather than after MaximumMessage,
            // so header, data and trailer sit contiguously from the start of the block.
            secBufferList1.AddBuffer(new EASendMail.SspiNative.SecBuffer { //SecBuffer,
                BufferType = EASendMail.SspiNative.SecBufferStreamTrailer,
                Size = _streamSizes.Trailer,
                Data = new IntPtr(dataPtr.ToInt64() + messageSize)
            });
            // The fourth buffer is left empty as part of the stream-mode layout passed to
            // EncryptMessage.
            secBufferList1.AddBuffer(new EASendMail.SspiNative.SecBuffer { //SecBuffer,
                BufferType = EASendMail.SspiNative.SecBufferEmpty, //BufType.Empty
                Size = 0,
                Data = IntPtr.Zero
            });
            secBufferList = secBufferList1.GetBufferDescPtr(EASendMail.SspiNative.SecBufferVersion); //SEC_BUFFER_DESC_VERSION

            int ss = EASendMail.SspiNative.EncryptMessage(ref _contextHandle, 0, secBufferList, 0);

            if (ss < 0)
            {
                throw new System.ComponentModel.Win32Exception(ss);
            }

            // Sizes are read back after the call because EncryptMessage can set the final sizes of
            // the buffers it fills.
            EASendMail.SspiNative.SecBuffer[] outsecbuffers = EASendMail.SecBufferDescBuilder.GetBuffers(secBufferList);

            // Example: header 10, data 100 and a trailer of 20 give 130 bytes copied from the
            // start of the block, which works only because the three areas are contiguous.
            int msgLength = (int)(outsecbuffers[0].Size + outsecbuffers[1].Size + outsecbuffers[2].Size);
            byte[] wrappedData = new byte[msgLength];

            Marshal.Copy(ioBuffer, wrappedData, 0, msgLength);
            return wrappedData;
        }
        finally
        {
            if (ioBuffer != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ioBuffer);
            }

            if (secBufferList != IntPtr.Zero)
            {
                EASendMail.SecBufferDescBuilder.FreeBufferDescPtr(ref secBufferList);
            }
        }
    }

    /// <summary>
    /// Decrypts one record from buffer; returns null when more bytes are needed or after a
    /// renegotiation, and sets renegotiated in the latter case.
    /// </summary>
    public byte[] Decrypt(byte[] buffer, int offset, int count, ref bool renegotiated)
    {
        renegotiated = false;

        IntPtr ioBuffer = IntPtr.Zero;
        IntPtr secBufferList = IntPtr.Zero;

        try
        {
            // The input is copied to unmanaged memory because DecryptMessage decrypts in place and
            // points its output buffers into this block.
            ioBuffer = Marshal.AllocHGlobal(count + 1);

            Marshal.Copy(buffer, offset, ioBuffer, count);

            EASendMail.SecBufferDescBuilder bufferList = new EASendMail.SecBufferDescBuilder();

            // One data buffer holding the whole input plus three empty ones, which Schannel turns
            // into header, data, trailer and extra buffers as it parses the record.
            bufferList.AddBuffer(new EASendMail.SspiNative.SecBuffer { //SecBuffer,
                BufferType = EASendMail.SspiNative.SecBufferData, //BufType.Data
                Size = (uint)count,
                Data = ioBuffer
            });

            for (int n = 1; n <= 3; n++)
            {
                bufferList.AddBuffer(new EASendMail.SspiNative.SecBuffer {
                    BufferType = EASendMail.SspiNative.SecBufferEmpty,//BufType.Empty,
                    Size = 0,
                    Data = IntPtr.Zero
                });
            }

            secBufferList = bufferList.GetBufferDescPtr(EASendMail.SspiNative.SecBufferVersion); //SecBuffer.SEC_BUFFER_DESC_VERSION

            //Decrypt 
            uint qop = 0;
            int ss = EASendMail.SspiNative.DecryptMessage(
                ref _contextHandle, //Sechandle
                secBufferList,
                0,
                ref qop);

            // The record is not complete yet; nothing is stored, so the caller has to supply the
            // same bytes plus more on a later call.
            if (ss == (int)EASendMail.SspiNative.SecEIncompleteMessage)
            {
                //SEC_E_INCOMPLETE_MESSAGE (Less than buffer size to that awaited by the SecPkg.)
                return null;
            }

            // Context-expired is let through with renegotiate and success, so its decrypted data
            // and extra bytes are still collected below.
            if (ss != (int)EASendMail.SspiNative.SecEOk && ss != (int)EASendMail.SspiNative.SecIRenegotiate &&
                ss != (int)EASendMail.SspiNative.SecIContextExpired)
            {
                //Throw an exception if failed
                throw new System.ComponentModel.Win32Exception(ss);
            }

            byte[] decryptedData = null;
            byte[] extraData = null;

            //Locate encrypted data and padding.
            EASendMail.SspiNative.SecBuffer[] securityBufferDescriptor = EASendMail.SecBufferDescBuilder.GetBuffers(secBufferList);

            for (int i = 0; i < securityBufferDescriptor.Length; i++)
            {
                EASendMail.SspiNative.SecBuffer nSecBuffer = securityBufferDescriptor[i];

                // Only the first non-empty data buffer and the first non-empty extra buffer are
                // taken; the data buffer points into ioBuffer, so it is copied before the finally
                // block frees that block.
                if (decryptedData == null && nSecBuffer.BufferType == EASendMail.SspiNative.SecBufferData
                    /*BufType.Data*/ && nSecBuffer.Size > 0 && nSecBuffer.Data != IntPtr.Zero)
                {
                    //Generate buffer for decrypted data
                    decryptedData = new byte[nSecBuffer.Size];
                    System.Runtime.InteropServices.Marshal.Copy(nSecBuffer.Data, decryptedData, 0, decryptedData.Length);
                }
                else if (extraData == null && nSecBuffer.BufferType == EASendMail.SspiNative.SecBufferExtra/*BufType.Extra*/
                    && nSecBuffer.Size > 0 && nSecBuffer.Data != IntPtr.Zero)
                {
                    extraData = new byte[nSecBuffer.Size];
                    Marshal.Copy(nSecBuffer.Data, extraData, 0, extraData.Length);
                }
            } //decryption completed.

            // The extra bytes are the start of the server's handshake message, so they seed
            // HandshakeLoop; any data decrypted in this call is not returned.
            if (ss == (int)EASendMail.SspiNative.SecIRenegotiate) //SEC_I_RENEGOTIATE
            {
                //Initialize securitycontext with renegotiation.
                HandshakeLoop(extraData);

                //Continue to process more data
                renegotiated = true;
                return null;
            }
            else
            {
                //Re-store extraData
                if (extraData != null)
                {
                    // Appended rather than replaced, so leftovers from earlier calls stay ahead of
                    // these bytes.
                    this._extraData = ByteString.ConcatRange(this._extraData, extraData, 0, extraData.Length);
                }

                return decryptedData;
            }
        }
        finally
        {
            if (ioBuffer != IntPtr.Zero)
            {
                // Frees the copy of the input on every exit, including the early null returns and
                // thrown exceptions.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ioBuffer);
            }

            if (secBufferList != IntPtr.Zero)
            {
                EASendMail.SecBufferDescBuilder.FreeBufferDescPtr(ref secBufferList);
            }
        }
    }

    /// <summary>
    /// Frees the expiry block, then the context, then the credential; each handle is freed only
    /// when its flag shows it was created, and each flag is reset so a repeated call does nothing.
    /// </summary>
    public void Release()
    {
        //Free credential handler.
        if (_expiryPtr != IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(_expiryPtr);
            _expiryPtr = IntPtr.Zero;
        }

        if (this._hasContext)
        {
            EASendMail.SspiNative.DeleteSecurityContext(ref _contextHandle);
            this._hasContext = false;
        }
        if (this._hasCredential)
        {
            EASendMail.SspiNative.FreeCredentialsHandle(ref _credentialHandle);
            this._hasCredential = false;
        }
    }
}
