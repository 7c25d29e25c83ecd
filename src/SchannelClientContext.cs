/// <summary>
/// Runs a TLS client session over Windows Schannel through SSPI calls. It acquires an outbound
/// credential, drives the handshake over a raw transport, and then encrypts and decrypts records
/// with the resulting context. Calls go in this order: one of the two credential methods, then
/// Handshake, then GetMaxDataSize before any Encrypt, with Decrypt used after the handshake and
/// Close last. The credential handle, context handle, expiry block and stream sizes are shared
/// state written by earlier steps and read by later ones. Ciphertext bytes that arrive beyond what
/// a handshake or decrypt call consumed are kept for the caller to read through ExtraData and clear
/// after feeding them back, and Decrypt re-enters the handshake loop when the server asks to
/// renegotiate.
/// </summary>
internal sealed class SchannelClientContext
{
    /// <summary>
    /// Outbound Schannel credential handle, valid only while hasCredential is true; every
    /// InitializeSecurityContext call uses it.
    /// </summary>
    private SspiNative.SecurityHandle credentialHandle;
    /// <summary>
    /// Security context created by CreateInitialToken and updated in place by each handshake step;
    /// GetMaxDataSize, Encrypt and Decrypt all run against it.
    /// </summary>
    private SspiNative.SecurityHandle contextHandle;
    /// <summary>
    /// Set only after a credential handle is obtained and cleared by Close, so Close frees the
    /// credential only when one was acquired.
    /// </summary>
    private bool hasCredential;
    /// <summary>
    /// Set once the first InitializeSecurityContext call returns continue-needed; Close deletes the
    /// context only while this is true.
    /// </summary>
    private bool hasContext;
    private RawTransport transport;
    /// <summary>
    /// Unmanaged block sized for two TimeStamp values, allocated by the credential methods and
    /// passed as the expiry output of every acquire and initialize call; Close frees it.
    /// </summary>
    private nint expiry = System.IntPtr.Zero;
    /// <summary>
    /// Server name given only to the first InitializeSecurityContext call, in CreateInitialToken.
    /// </summary>
    private string targetName = "";
    private EASendMail.SmtpClient client;
    /// <summary>
    /// HandshakeLoop replaces this when a handshake ends, while Decrypt appends to it, so it can
    /// hold bytes from several calls until cleared.
    /// </summary>
    private ByteBuffer extraData = new(); //hold extra data which returned by token buffer
    /// <summary>
    /// Header, trailer and maximum-message sizes filled by GetMaxDataSize; Encrypt reads them, so
    /// it depends on that call having been made first.
    /// </summary>
    private SspiNative.StreamSizes streamSizes;

    /// <summary>
    /// Builds an outbound credential that optionally carries one client certificate, and resets
    /// state so a fresh handshake can follow. If both attempts fail it throws Win32Exception with
    /// the last status and hasCredential stays false.
    /// </summary>
    public void AcquireCredentials(nint certificateContext, string target, RawTransport channel, EASendMail.SmtpClient smtpClient)
    {
        client = smtpClient;
        // Allocated before any call that can fail, so Close is still needed to free it if
        // acquisition throws.
        this.expiry = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.TimeStamp)) * 2);
        this.transport = channel;
        this.hasCredential = false;
        this.hasContext = false;
        this.targetName = target;
        SspiNative.SchannelCredential credential = default;
        // With a certificate context, Schannel gets a one-element unmanaged array holding that
        // pointer; with zero, no client certificate is offered and the count and array stay zero.
        if (certificateContext != System.IntPtr.Zero)
        {
            credential.CredentialCount = 1U;
            credential.Credentials = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(nint)));
            System.Runtime.InteropServices.Marshal.WriteIntPtr(credential.Credentials, certificateContext);
        }
        credential.Version = SspiNative.SchannelCredVersion;
        // A zero protocol mask leaves protocol choice to the system defaults, and zero algorithms
        // likewise leaves cipher choice to Schannel.
        credential.EnabledProtocols = 0U;
        credential.SupportedAlgorithmCount = 0U;
        credential.SupportedAlgorithms = System.IntPtr.Zero;
        // No default credentials stops Schannel from picking a client certificate on its own, and
        // automatic validation has it check the server certificate during the handshake.
        credential.Flags = SspiNative.SchCredNoDefaultCreds | SspiNative.SchCredAutoCredValidation;
        SspiNative.SchCredentials value = default;
        value.Version = SspiNative.SchCredentialsVersion;
        value.Flags = SspiNative.SchCredNoDefaultCreds | SspiNative.SchCredAutoCredValidation;
        value.CredentialCount = credential.CredentialCount;
        value.Credentials = credential.Credentials;
        // The newer SCH_CREDENTIALS structure is tried first, with the same certificate array; if
        // the provider rejects it, the older SCHANNEL_CRED structure built above is used instead.
        int num2 = SspiNative.AcquireSchCredentialsHandle(null, SspiNative.UnifiedSecurityPackage, SspiNative.CredentialOutbound, System.IntPtr.Zero, ref value, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);
        if (num2 != (int)SspiNative.SecEOk)
        {
            num2 = SspiNative.AcquireCredentialsHandle(null, SspiNative.UnifiedSecurityPackage, SspiNative.CredentialOutbound, System.IntPtr.Zero, ref credential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);
        }
        // The pointer array is only needed during the acquire calls, so it is freed here whatever
        // their result.
        if (certificateContext != System.IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(credential.Credentials);
        }
        if (num2 != (int)SspiNative.SecEOk)
        {
            throw new System.ComponentModel.Win32Exception(num2);
        }
        hasCredential = true;
    }

    /// <summary>
    /// Same as AcquireCredentials but uses the older SCHANNEL_CRED structure directly, without
    /// trying SCH_CREDENTIALS first.
    /// </summary>
    public void AcquireLegacyCredentials(nint certificateContext, string target, RawTransport channel, EASendMail.SmtpClient smtpClient)
    {
        client = smtpClient;
        this.expiry = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.TimeStamp)) * 2);
        this.transport = channel;
        this.hasCredential = false;
        this.hasContext = false;
        this.targetName = target;
        SspiNative.SchannelCredential credential = new()
        {
            Version = SspiNative.SchannelCredVersion,
            Flags = SspiNative.SchCredNoDefaultCreds | SspiNative.SchCredAutoCredValidation,
            EnabledProtocols = 0U,
            SupportedAlgorithmCount = 0U,
            SupportedAlgorithms = System.IntPtr.Zero
        };
        if (certificateContext != System.IntPtr.Zero)
        {
            credential.CredentialCount = 1U;
            credential.Credentials = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(nint)));
            System.Runtime.InteropServices.Marshal.WriteIntPtr(credential.Credentials, certificateContext);
        }
        int num = SspiNative.AcquireCredentialsHandle(null, SspiNative.UnifiedSecurityPackage, SspiNative.CredentialOutbound, System.IntPtr.Zero, ref credential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);
        if (certificateContext != System.IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(credential.Credentials);
        }
        if (num != (int)SspiNative.SecEOk)
        {
            throw new System.ComponentModel.Win32Exception(num);
        }
        hasCredential = true;
    }

    /// <summary>
    /// Sends the first client token, produced with no server input, then lets HandshakeLoop handle
    /// the server's replies; passing null makes the loop start by reading from the transport.
    /// </summary>
    public void Handshake()
    {
        byte[] blob = this.CreateInitialToken();
        this.transport.Write(blob, 0, blob.Length);
        client.Logger.WriteLine("Start to client handshake loop.");
        this.HandshakeLoop(null); //receive and send back server's reply
    }

    /// <summary>
    /// Feeds received handshake bytes to InitializeSecurityContext until it reports success or an
    /// error, sending each output token back to the server. initialData holds bytes already
    /// received, such as those Decrypt passes on renegotiation; null or empty means the first pass
    /// reads. A transport read of zero or less throws IOException, and a failing status throws
    /// Win32Exception.
    /// </summary>
    private void HandshakeLoop(byte[] initialData)
    {
        int securityResult = (int)SspiNative.SecIContinueNeeded;

        // Bytes from one or more reads build up in ioBuffer until Schannel can consume a whole
        // handshake message; iobufferLength tracks how much is held.
        int ioBufferSize = 1024 * 128;
        byte[] ioBuffer = new byte[ioBufferSize + 1];
        int iobufferLength = 0;
        uint contextAttribute = 0U;

        if (initialData != null && initialData.Length != 0)
        {
            System.Buffer.BlockCopy(initialData, 0, ioBuffer, 0, initialData.Length);
            iobufferLength = initialData.Length;
        }

        nint inputDescriptor = System.IntPtr.Zero;
        nint outputDescriptor = System.IntPtr.Zero;
        nint inputData = System.IntPtr.Zero;
        SspiNative.SecurityBuffer[] outputBuffers;
        SspiNative.SecurityBuffer extraBuffer;
        uint securityAttributes;
        SspiNative.SecurityBuffer[] inputBuffers;
        try
        {
            while (securityResult == (int)SspiNative.SecIContinueNeeded || securityResult == (int)SspiNative.SecEIncompleteMessage || securityResult == (int)SspiNative.SecIIncompleteCredentials)
            {
                //fullfill ioBuffer size
                if (iobufferLength == 0 || securityResult == (int)SspiNative.SecEIncompleteMessage)
                {
                    // A read happens when nothing is buffered or Schannel asked for more bytes,
                    // and new data is appended after what is held, so a partial message is
                    // completed rather than replaced.
                    int bytesRead = this.transport.Read(ioBuffer, iobufferLength, ioBufferSize - iobufferLength);
                    if (bytesRead <= 0)
                    {
                        throw new System.IO.IOException("The connection was closed during the handshake.");
                    }
                    iobufferLength += bytesRead;
                    client.Logger.WriteLine(string.Format("Total {0} bytes in IoBuffer.", iobufferLength));
                }

                // Each pass copies all buffered input into a fresh unmanaged block and frees the
                // previous one, because the buffered length changes between passes.
                if (inputData != System.IntPtr.Zero)
                {
                    client.Logger.WriteLine("Free indataPtr");
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(inputData);
                    inputData = System.IntPtr.Zero;
                }
                client.Logger.WriteLine("AllocHGlobal for indataPtr");
                inputData = System.Runtime.InteropServices.Marshal.AllocHGlobal(iobufferLength);
                System.Runtime.InteropServices.Marshal.Copy(ioBuffer, 0, inputData, iobufferLength);

                // Descriptors from the previous pass are released before new ones are built; the
                // final pair is released in the finally block.
                if (inputDescriptor != System.IntPtr.Zero)
                {
                    client.Logger.WriteLine("SecBufferList.FreeSecBufferDescPtr(ref inptr)");
                    SecurityBufferList.FreeDescriptor(ref inputDescriptor);
                }
                if (outputDescriptor != System.IntPtr.Zero)
                {
                    client.Logger.WriteLine("SecBufferList.FreeSecBufferDescPtr(ref outptr)");
                    SecurityBufferList.FreeDescriptor(ref outputDescriptor);
                }

                //pack inptr
                SecurityBufferList securityBufferList = new();
                // Input is the buffered bytes as a token buffer plus an empty buffer, which
                // Schannel can turn into an extra buffer to report trailing bytes it did not
                // consume.
                SspiNative.SecurityBuffer securityBuffer = new()
                {
                    Type = SspiNative.SecBufferToken, //class SecBuffer
                    Size = (uint)iobufferLength,
                    Data = inputData
                };
                securityBufferList.Add(securityBuffer);
                securityBuffer = new()
                {
                    Type = SspiNative.SecBufferEmpty, //Empty
                    Size = 0U,
                    Data = System.IntPtr.Zero
                };
                securityBufferList.Add(securityBuffer);
                client.Logger.WriteLine("secBufferInList.ToPtr inptr");
                inputDescriptor = securityBufferList.ToPointer(SspiNative.SecBufferVersion);

                //prepare outptr
                SecurityBufferList securityBufferOutList = new();
                // With allocate-memory requested, the output token starts empty and Schannel
                // allocates it; that memory is freed with FreeContextBuffer after copying.
                securityBuffer = new()
                {
                    Type = SspiNative.SecBufferToken, //class SecBuffer
                    Size = 0U,
                    Data = System.IntPtr.Zero
                };
                securityBufferOutList.Add(securityBuffer);
                client.Logger.WriteLine("secBufferOutList.ToPtr outptr");
                outputDescriptor = securityBufferOutList.ToPointer(SspiNative.SecBufferVersion);

                client.Logger.WriteLine("Invoke InitializeSecurityContextW");

                securityAttributes = SspiNative.IscReqSequenceDetect | SspiNative.IscReqReplayDetect | SspiNative.IscReqConfidentiality | SspiNative.IscReqExtendedError | SspiNative.IscReqAllocateMemory | SspiNative.IscReqStream;
                contextAttribute = 0U;
                // The same context handle is passed as both the existing and the new context so
                // each step updates it in place; the target name is not passed again after the
                // first call.
                securityResult = SspiNative.InitializeSecurityContextContinue(ref credentialHandle, ref contextHandle, System.IntPtr.Zero, securityAttributes, 0U, SspiNative.SecurityNativeDrep, inputDescriptor, 0U, ref contextHandle, outputDescriptor, ref contextAttribute, expiry);

                client.Logger.WriteLine(string.Format("InitializeSecurityContextW return {0}", securityResult));

                // process token buffers
                if (securityResult == (int)SspiNative.SecEOk || securityResult == (int)SspiNative.SecIContinueNeeded || (securityResult < 0 && (contextAttribute & SspiNative.IscReqExtendedError) != 0U))
                {
                    // Output is sent on success and continue-needed, and also on an error when
                    // extended errors were granted, so a token produced for the failure still
                    // reaches the server before the exception further down.
                    client.Logger.WriteLine("SecBufferList.Decode(outptr)");
                    outputBuffers = SecurityBufferList.Decode(outputDescriptor);
                    client.Logger.WriteLine("outptr decoded");
                    if (outputBuffers.Length != 0)
                    {
                        // The token may be empty, for example when a step has nothing to send;
                        // then nothing is written.
                        if (outputBuffers[0].Data != System.IntPtr.Zero && outputBuffers[0].Size > 0U)
                        {
                            byte[] token = new byte[(int)outputBuffers[0].Size];
                            System.Runtime.InteropServices.Marshal.Copy(outputBuffers[0].Data, token, 0, token.Length);

                            client.Logger.WriteLine("FreeContextBuffer buffers[0].pvBuffer");
                            SspiNative.FreeContextBuffer(outputBuffers[0].Data);
                            client.Logger.WriteLine("Send raw data");
                            transport.Write(token, 0, token.Length);
                        }
                    }
                    client.Logger.WriteLine("ss completed");
                }

                // iobufferLength is kept, so the next pass appends a fresh read to the same
                // partial input.
                if (securityResult == (int)SspiNative.SecEIncompleteMessage)
                {
                    // continue to receive data
                    client.Logger.WriteLine("SEC_E_INCOMPLETE_MESSAGE, continue to receive data");
                }
                else if (securityResult == (int)SspiNative.SecEOk)
                {
                    // On success, an extra buffer marks bytes at the end of ioBuffer that follow
                    // the last handshake message. With 1500 bytes buffered and an extra size of
                    // 200, bytes 1300 to 1499 are copied into extraData for the caller to decrypt.
                    client.Logger.WriteLine("SecBufferList.Decode(inptr)");
                    inputBuffers = SecurityBufferList.Decode(inputDescriptor);
                    client.Logger.WriteLine("inptr decoded");
                    if (inputBuffers.Length > 1 && inputBuffers[1].Type == SspiNative.SecBufferExtra && inputBuffers[1].Size > 0U)
                    {
                        client.Logger.WriteLine("Copy remain data from ioBuffer to extraBuffer");
                        extraBuffer = inputBuffers[1];
                        byte[] remainData = new byte[(int)extraBuffer.Size];
                        System.Buffer.BlockCopy(ioBuffer, (int)(iobufferLength - (long)extraBuffer.Size), remainData, 0, remainData.Length);
                        extraData = (ByteBuffer)remainData;
                        client.Logger.WriteLine("Reset extraBuffer");
                        return;
                    }
                    client.Logger.WriteLine("Clear extra buffer");
                    // Without extra bytes, leftovers from an earlier handshake are dropped so none
                    // are replayed.
                    this.extraData.Clear();
                    return;
                }
                else if (securityResult >= 0)
                {
                    // Incomplete-credentials is retried as continue-needed; iobufferLength is
                    // unchanged, so the same input is passed again without a new read.
                    if (securityResult == (int)SspiNative.SecIIncompleteCredentials)
                    {
                        securityResult = (int)SspiNative.SecIContinueNeeded;
                        client.Logger.WriteLine("SEC_I_CONTINUE_NEEDED, continue to receive data");
                    }
                    else
                    {
                        // For continue-needed, extraData is emptied and any unconsumed tail moves
                        // to the front of ioBuffer. With 900 bytes buffered and 300 extra, bytes
                        // 600 to 899 move to offset 0 and iobufferLength becomes 300, which skips
                        // the read; with no extra the length resets to 0 and the next pass reads.
                        client.Logger.WriteLine("Clear extra buffer");
                        this.extraData.Clear(); //clear extra buffer

                        client.Logger.WriteLine("SecBufferList.Decode(inptr).1");
                        inputBuffers = SecurityBufferList.Decode(inputDescriptor);
                        client.Logger.WriteLine("inptr decoded");

                        if (inputBuffers.Length > 1 && inputBuffers[1].Type == SspiNative.SecBufferExtra && inputBuffers[1].Size > 0U)
                        {
                            client.Logger.WriteLine("Copy extra data to ioBuffer");
                            extraBuffer = inputBuffers[1];
                            byte[] remainData = new byte[(int)extraBuffer.Size];
                            System.Buffer.BlockCopy(ioBuffer, (int)(iobufferLength - (long)extraBuffer.Size), remainData, 0, remainData.Length);
                            iobufferLength = remainData.Length;
                            System.Buffer.BlockCopy(remainData, 0, ioBuffer, 0, iobufferLength);
                            client.Logger.WriteLine("Copy extra data to ioBuffer completed");
                        }
                        else
                        {
                            iobufferLength = 0;
                        }
                    }
                }
                else
                {
                    // Any negative status not handled above ends the handshake with its code.
                    throw new System.ComponentModel.Win32Exception(securityResult);
                }
            }
        }
        finally
        {
            //clean context
            if (inputData != System.IntPtr.Zero)
            {
                // On every exit path the last input block and both descriptors are freed here; the
                // loop frees the earlier ones as it goes.
                client.Logger.WriteLine("FreeHGlobal indataPtr");
                System.Runtime.InteropServices.Marshal.FreeHGlobal(inputData);
                client.Logger.WriteLine("Free completed");
            }
            if (inputDescriptor != System.IntPtr.Zero)
            {
                client.Logger.WriteLine("FreeHGlobal inptr");
                SecurityBufferList.FreeDescriptor(ref inputDescriptor);
                client.Logger.WriteLine("Free completed");
            }
            if (outputDescriptor != System.IntPtr.Zero)
            {
                client.Logger.WriteLine("FreeSecBufferDescPtr ref outptr");
                SecurityBufferList.FreeDescriptor(ref outputDescriptor);
                client.Logger.WriteLine("Free completed");
            }
        }
    }

    /// <summary>
    /// True when bytes received past the end of a handshake or a decrypted record are waiting to be
    /// fed to Decrypt.
    /// </summary>
    public bool HasExtraData
    {
        get
        {
            return extraData.Length > 0;
        }
    }

    /// <summary>
    /// Returns the stored bytes as ByteBuffer exposes them; the buffer keeps them until
    /// ClearExtraData or the next handshake end.
    /// </summary>
    public byte[] ExtraData
    {
        get
        {
            return extraData.Bytes;
        }
    }

    /// <summary>
    /// Needed after the caller consumes ExtraData, because Decrypt appends to the buffer rather
    /// than replacing it.
    /// </summary>
    public void ClearExtraData()
    {
        extraData.Clear();
    }

    /// <summary>
    /// Makes the first InitializeSecurityContext call with no existing context and no input, using
    /// targetName, and returns the token to send first. Any status but continue-needed throws, and
    /// an empty token throws Win32Exception with the incomplete-credentials code. hasContext is set
    /// before the token is checked, so Close still deletes the context after that second throw.
    /// </summary>
    private byte[] CreateInitialToken()
    {
        uint securityAttributes = 0U;
        uint contextAttribute = 0U;
        nint descriptor = System.IntPtr.Zero;
        byte[] blob;
        try
        {
            SecurityBufferList securityBufferList = new();
            SspiNative.SecurityBuffer securityBuffer = new()
            {
                Size = 0U, // 0 bytes
                Type = SspiNative.SecBufferToken, // class SecBuffer
                Data = System.IntPtr.Zero
            };
            securityBufferList.Add(securityBuffer);
            descriptor = securityBufferList.ToPointer(SspiNative.SecBufferVersion);
            securityAttributes = SspiNative.IscReqSequenceDetect | SspiNative.IscReqReplayDetect | SspiNative.IscReqConfidentiality | SspiNative.IscReqExtendedError | SspiNative.IscReqAllocateMemory | SspiNative.IscReqStream;
            client.Logger.WriteLine("InitializeSecurityContext");
            int num = SspiNative.InitializeSecurityContext(ref credentialHandle, System.IntPtr.Zero, targetName, securityAttributes, 0U, SspiNative.SecurityNativeDrep, System.IntPtr.Zero, 0U, ref contextHandle, descriptor, ref contextAttribute, expiry);
            if (num != (int)SspiNative.SecIContinueNeeded)
            {
                throw new System.ComponentModel.Win32Exception(num);
            }

            hasContext = true;
            byte[] token = null;
            client.Logger.WriteLine("InitializeSecurityContext completed successfully, SecBufferList.Decode");
            SspiNative.SecurityBuffer[] outputBuffers = SecurityBufferList.Decode(descriptor);
            if (outputBuffers.Length != 0 && outputBuffers[0].Size > 0U && outputBuffers[0].Data != System.IntPtr.Zero)
            {
                token = new byte[(int)outputBuffers[0].Size];
                System.Runtime.InteropServices.Marshal.Copy(outputBuffers[0].Data, token, 0, (int)outputBuffers[0].Size);
                // Schannel allocated the token because of allocate-memory, so it is copied out and
                // freed here.
                SspiNative.FreeContextBuffer(outputBuffers[0].Data);
                blob = token;
            }
            else
            {
                client.Logger.WriteLine("Incomplete credentials");
                throw new System.ComponentModel.Win32Exception((int)SspiNative.SecIIncompleteCredentials);
            }
        }
        finally
        {
            // Frees the descriptor whether the call succeeded or threw.
            if (descriptor != System.IntPtr.Zero)
            {
                client.Logger.WriteLine("SecBufferList.FreeSecBufferDescPtr");
                SecurityBufferList.FreeDescriptor(ref descriptor);
                descriptor = System.IntPtr.Zero;
            }
        }
        return blob;
    }

    /// <summary>
    /// Queries the stream sizes into streamSizes and returns one less than the maximum message
    /// size, the largest count Encrypt accepts. For example, a maximum message of 16384 gives
    /// 16383.
    /// </summary>
    public int GetMaxDataSize()
    {
        int num = SspiNative.QueryContextAttributes(ref contextHandle, SspiNative.SecpkgAttrStreamSizes, ref streamSizes);
        if (num < 0)
        {
            throw new System.ComponentModel.Win32Exception(num);
        }
        return (int)(streamSizes.MaximumMessage - 1U);
    }

    /// <summary>
    /// Wraps count bytes from buffer into one TLS record. Header, data and trailer are laid out in
    /// one unmanaged block, Schannel encrypts in place, and the result is the first header plus
    /// data plus trailer bytes, using the sizes it reports back.
    /// </summary>
    public byte[] Encrypt(byte[] buffer, int offset, int count)
    {
        nint descriptor = System.IntPtr.Zero;
        System.IntPtr message = System.IntPtr.Zero;
        System.IntPtr data;
        byte[] result;
        try
        {
            int num = count;
            // Counts above the value GetMaxDataSize returns are rejected before anything is
            // allocated.
            if (num > (long)(streamSizes.MaximumMessage - 1U))
            {
                throw new System.ArgumentOutOfRangeException("input");
            }
            // Room for the largest record: header, maximum message and trailer.
            message = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)(streamSizes.Header + streamSizes.MaximumMessage + streamSizes.Trailer));
            data = new System.IntPtr(message.ToInt64() + (int)streamSizes.Header);
            System.Runtime.InteropServices.Marshal.Copy(buffer, offset, data, num);

            SspiNative.SecurityBuffer headerBuffer = default;
            headerBuffer.Type = SspiNative.SecBufferStreamHeader;
            headerBuffer.Size = streamSizes.Header;
            headerBuffer.Data = message;

            SspiNative.SecurityBuffer dataBuffer = default;
            dataBuffer.Type = SspiNative.SecBufferData;
            dataBuffer.Size = (uint)num;
            dataBuffer.Data = data;

            SspiNative.SecurityBuffer trailerBuffer = default;
            trailerBuffer.Type = SspiNative.SecBufferStreamTrailer;
            trailerBuffer.Size = streamSizes.Trailer;
            // The trailer starts right after the actual data, not after the maximum message, so
            // the three parts stay contiguous from the start of message.
            trailerBuffer.Data = new System.IntPtr(data.ToInt64() + num);

            SspiNative.SecurityBuffer emptyBuffer = default;
            emptyBuffer.Type = SspiNative.SecBufferEmpty;
            emptyBuffer.Size = 0U;
            emptyBuffer.Data = System.IntPtr.Zero;

            SecurityBufferList securityBuffer = new();
            securityBuffer.Add(headerBuffer);
            securityBuffer.Add(dataBuffer);
            securityBuffer.Add(trailerBuffer);
            securityBuffer.Add(emptyBuffer);
            descriptor = securityBuffer.ToPointer(SspiNative.SecBufferVersion);

            int num2 = SspiNative.EncryptMessage(ref contextHandle, 0U, descriptor, 0U);
            if (num2 < 0)
            {
                throw new System.ComponentModel.Win32Exception(num2);
            }
            SspiNative.SecurityBuffer[] buffers = SecurityBufferList.Decode(descriptor);
            // The reported sizes can differ from those passed in; their sum is the record length.
            // With a 5-byte header, 100 data bytes and a trailer reported as 20, 125 bytes are
            // copied from the start of the block.
            num = (int)(buffers[0].Size + buffers[1].Size + buffers[2].Size);
            byte[] encrypted = new byte[num];
            System.Runtime.InteropServices.Marshal.Copy(message, encrypted, 0, num);
            result = encrypted;
        }
        finally
        {
            if (message != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(message);
            }
            if (descriptor != System.IntPtr.Zero)
            {
                SecurityBufferList.FreeDescriptor(ref descriptor);
            }
        }
        return result;
    }

    /// <summary>
    /// Decrypts one received record in place. It returns null when the bytes do not yet form a
    /// whole record, so the caller supplies more and calls again, and also after a renegotiation,
    /// reported through renegotiated. Context-expired is accepted like success, so the result may
    /// be null when no data buffer comes back. Bytes past the record are appended to extraData.
    /// </summary>
    public byte[] Decrypt(byte[] buffer, int offset, int count, ref bool renegotiated)
    {
        renegotiated = false;
        nint descriptor = System.IntPtr.Zero;
        nint data = System.IntPtr.Zero;
        try
        {
            // Schannel decrypts within this block, so the data and extra buffers it returns point
            // into it and are copied out before the finally frees it.
            data = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
            System.Runtime.InteropServices.Marshal.Copy(buffer, offset, data, count);
            SecurityBufferList securityBufferList = new();
            securityBufferList.Add(new SspiNative.SecurityBuffer
            {
                Type = SspiNative.SecBufferData,
                Size = (uint)count,
                Data = data
            });
            // Three empty buffers give Schannel room to report the stream header, trailer and
            // extra bytes.
            for (int num = 1; num <= 3; num++)
            {
                securityBufferList.Add(new SspiNative.SecurityBuffer
                {
                    Type = SspiNative.SecBufferEmpty,
                    Size = 0U,
                    Data = System.IntPtr.Zero
                });
            }
            descriptor = securityBufferList.ToPointer(SspiNative.SecBufferVersion);
            uint qualityOfProtection = 0U;
            int status = SspiNative.DecryptMessage(ref contextHandle, descriptor, 0U, ref qualityOfProtection);
            if (status == (int)SspiNative.SecEIncompleteMessage)
            {
                return null;
            }
            if (status != (int)SspiNative.SecEOk && status != (int)SspiNative.SecIRenegotiate && status != (int)SspiNative.SecIContextExpired)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }
            byte[] plainData = null;
            byte[] extra = null;
            SspiNative.SecurityBuffer[] buffers = SecurityBufferList.Decode(descriptor);
            // Only the first non-empty data buffer and the first non-empty extra buffer are taken;
            // header and trailer buffers are ignored.
            for (int i = 0; i < buffers.Length; i++)
            {
                SspiNative.SecurityBuffer securityBuffer = buffers[i];
                if (plainData == null && securityBuffer.Type == SspiNative.SecBufferData && securityBuffer.Size > 0U && securityBuffer.Data != System.IntPtr.Zero)
                {
                    plainData = new byte[(int)securityBuffer.Size];
                    System.Runtime.InteropServices.Marshal.Copy(securityBuffer.Data, plainData, 0, plainData.Length);
                }
                if (extra == null && securityBuffer.Type == SspiNative.SecBufferExtra && securityBuffer.Size > 0U && securityBuffer.Data != System.IntPtr.Zero)
                {
                    extra = new byte[(int)securityBuffer.Size];
                    System.Runtime.InteropServices.Marshal.Copy(securityBuffer.Data, extra, 0, extra.Length);
                }
            }
            // On renegotiation the bytes after the record start the server's handshake, so they
            // seed HandshakeLoop instead of going into extraData, and the method returns null
            // rather than plaintext.
            if (status == (int)SspiNative.SecIRenegotiate)
            {
                this.HandshakeLoop(extra);
                renegotiated = true;
                return null;
            }

            if (extra != null)
            {
                this.extraData = ByteBuffer.Append(this.extraData, extra, 0, extra.Length);
            }
            return plainData;
        }
        finally
        {
            if (data != System.IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.FreeHGlobal(data);

            if (descriptor != System.IntPtr.Zero)
                SecurityBufferList.FreeDescriptor(ref descriptor);
        }
    }

    /// <summary>
    /// Releases the expiry block, context and credential in that order, each only if present, and
    /// resets the flags so a second call does nothing further.
    /// </summary>
    public void Close()
    {
        if (this.expiry != System.IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(this.expiry);
            this.expiry = System.IntPtr.Zero;
        }
        if (this.hasContext)
        {
            SspiNative.DeleteSecurityContext(ref this.contextHandle);
            this.hasContext = false;
        }
        if (this.hasCredential)
        {
            SspiNative.FreeCredentialsHandle(ref this.credentialHandle);
            this.hasCredential = false;
        }
    }
}
