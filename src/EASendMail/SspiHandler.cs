/*
 * Runs a TLS client session through Windows SSPI (Schannel) over a raw socket stream: it acquires
 * credentials, performs the handshake, then encrypts and decrypts individual records. One of the
 * two credential methods must run first; it stores the stream, client and host that the later
 * calls share. Handshake sends the first token and then loops on server data until the context is
 * established. queryBufferSize must then fill streamSizes before Encrypt can size its buffers.
 * Bytes received beyond what the handshake or a decrypt consumed are kept in extraBuffer for the
 * caller. Close releases the unmanaged expiry block, the context and the credentials.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail
{
    internal sealed class SspiHandler
    {
        #region fields

        // SSPI credential handle
        private SspiApi.SecHandle credentialHandle;

        // SSPI security context handle
        private SspiApi.SecHandle contextHandle;

        /// <summary>
        /// Set only after AcquireCredentialsHandle succeeds, so Close frees the credential handle
        /// only when it holds a valid one.
        /// </summary>
        private bool credentialHandleCreated;

        /// <summary>
        /// Set only after the first InitializeSecurityContext returns continue-needed, so Close
        /// deletes the context only once it exists.
        /// </summary>
        private bool contextHandleCreated;

        /// <summary>
        /// Carries the raw handshake bytes in both directions; Encrypt and Decrypt work on
        /// caller-supplied arrays and do not touch it.
        /// </summary>
        private RawSocketStream innerStream;

        /// <summary>
        /// Used here only to write trace messages.
        /// </summary>
        private SmtpClient client;

        /// <summary>
        /// Header, trailer and maximum message sizes filled by queryBufferSize; Encrypt reads them,
        /// so the query must run after the handshake and before any Encrypt call.
        /// </summary>
        private SspiApi.SecPkgContextStreamSizes streamSizes;

        /// <summary>
        /// Unmanaged block sized for two SecurityInteger values, passed as the expiry output of
        /// every AcquireCredentialsHandle and InitializeSecurityContext call and freed in Close.
        /// </summary>
        private nint expiryPtr = IntPtr.Zero;

        /// <summary>
        /// Target name passed only to the first InitializeSecurityContext call in ClientHandshake.
        /// </summary>
        private string serverName = "";

        /// <summary>
        /// Encrypted bytes received past the end of what SSPI consumed, either after the final
        /// handshake message or after a decrypted record; the caller reads them through ExtraData
        /// and must process them as the start of the next record.
        /// </summary>
        private ByteBuffer extraBuffer = new ByteBuffer();

        #endregion

        /// <summary>
        /// All setup happens in the credential methods, which must be called before Handshake.
        /// </summary>
        public SspiHandler()
        {

        }

        /// <summary>
        /// Stores the connection state, then acquires an outbound Schannel credential handle;
        /// throws Win32Exception with the SSPI status if neither credential structure is accepted.
        /// </summary>
        public void CreateCredentials(nint certContext, string host, RawSocketStream stream, SmtpClient smtpClient)
        {
            client = smtpClient;
            innerStream = stream;
            serverName = host;
            // A new block is allocated on each call; Close is the only place that frees it.
            expiryPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiApi.SecurityInteger)) * 2);
            credentialHandleCreated = false;
            contextHandleCreated = false;

            SspiApi.SchannelCred schannelCred = default(SspiApi.SchannelCred);
            // With a client certificate, paCred becomes a one-element unmanaged array holding the
            // certificate context pointer; the array is freed right after acquisition.
            if (certContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1u;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(nint)));
                Marshal.WriteIntPtr(schannelCred.paCred, certContext);
            }

            schannelCred.dwVersion = SspiApi.SCHANNEL_CRED_VERSION;
            // Zero protocols and no algorithm list leave the choice to Schannel's system defaults;
            // SCH_CRED_NO_DEFAULT_CREDS stops Schannel from picking a client certificate by
            // itself.
            schannelCred.grbitEnabledProtocols = 0u;
            schannelCred.cSupportedAlgs = 0u;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            schannelCred.dwFlags = SspiApi.SCH_CRED_NO_DEFAULT_CREDS;

            SspiApi.SchCredentials schCredentials = default(SspiApi.SchCredentials);
            schCredentials.dwVersion = SspiApi.SCH_CREDENTIALS_VERSION;
            schCredentials.dwFlags = SspiApi.SCH_CRED_NO_DEFAULT_CREDS;

            // The newer SCH_CREDENTIALS structure is tried first when no client certificate is
            // given; if the provider rejects it, or a certificate is given, the call uses the
            // older SCHANNEL_CRED, which also carries the client certificate.
            int status = (int)SspiApi.SEC_E_OK;
            if (certContext == IntPtr.Zero)
            {
                status = SspiApi.AcquireCredentialsHandle(null, SspiApi.UNISP_NAME, SspiApi.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schCredentials, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryPtr);
            }
            // status is overwritten by the second call, so when the fallback runs, only its result
            // decides success.
            if (certContext != IntPtr.Zero || status != (int)SspiApi.SEC_E_OK)
            {
                status = SspiApi.AcquireCredentialsHandle(null, SspiApi.UNISP_NAME, SspiApi.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryPtr);
            }

            // Freed before the status check, so the array is released on failure as well as on
            // success.
            if (certContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (status != (int)SspiApi.SEC_E_OK)
            {
                throw new Win32Exception(status);
            }

            // Set last, so a thrown failure leaves the flag false and Close skips
            // FreeCredentialsHandle.
            credentialHandleCreated = true;
        }

        /// <summary>
        /// Same setup as CreateCredentials, but always uses only the older SCHANNEL_CRED structure,
        /// with no attempt at SCH_CREDENTIALS.
        /// </summary>
        public void CreateLegacyCredentials(nint certContext, string host, RawSocketStream stream, SmtpClient smtpClient)
        {
            client = smtpClient;
            innerStream = stream;
            serverName = host;
            expiryPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiApi.SecurityInteger)) * 2);
            credentialHandleCreated = false;
            contextHandleCreated = false;

            SspiApi.SchannelCred schannelCred = default(SspiApi.SchannelCred);
            if (certContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1u;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(nint)));
                Marshal.WriteIntPtr(schannelCred.paCred, certContext);
            }

            schannelCred.dwVersion = SspiApi.SCHANNEL_CRED_VERSION;
            schannelCred.grbitEnabledProtocols = 0u;
            schannelCred.cSupportedAlgs = 0u;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            schannelCred.dwFlags = SspiApi.SCH_CRED_NO_DEFAULT_CREDS;

            int status = SspiApi.AcquireCredentialsHandle(null, SspiApi.UNISP_NAME, SspiApi.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryPtr);

            if (certContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (status != (int)SspiApi.SEC_E_OK)
            {
                throw new Win32Exception(status);
            }

            credentialHandleCreated = true;
        }

        /// <summary>
        /// Requires a credential method to have run; sends the initial client token, then drives
        /// the rest of the exchange until the context is complete or an error is thrown.
        /// </summary>
        public void Handshake()
        {
            byte[] clientHandshake = ClientHandshake();
            innerStream.Write(clientHandshake, 0, clientHandshake.Length);

            client.Trace.WriteTrace("Start to client handshake loop.");
            // A null token leaves offset at 0, so the loop starts by reading the server's reply
            // from the socket.
            HandshakeLoop(null);
        }

        /// <summary>
        /// Feeds accumulated server bytes to InitializeSecurityContext, writes any output token to
        /// the socket, and repeats while SSPI asks for more; also used by Decrypt to renegotiate
        /// with the token it received.
        /// </summary>
        private void HandshakeLoop(byte[] token)
        {
            uint contextAttribute;
            // Reads are capped at ioBufferSize - offset, so the extra final byte of the array is
            // never filled.
            int ioBufferSize = (128 * 1024);
            byte[] ioBuffer = new byte[ioBufferSize + 1];

            nint inptr = IntPtr.Zero;
            nint outptr = IntPtr.Zero;
            nint indataPtr = IntPtr.Zero;
            try
            {
                int offset = 0;
                int status = (int)SspiApi.SEC_I_CONTINUE_NEEDED;

                // A renegotiation token is placed at the front of ioBuffer so the first pass
                // processes it without reading, because offset is non-zero.
                if ((token != null))
                {
                    if ((token.Length != 0))
                    {
                        System.Buffer.BlockCopy(token, 0, ioBuffer, 0, token.Length);
                        offset = token.Length;
                    }
                }

                do
                {
                    // Reads when nothing is held or the last call needed more bytes; new bytes are
                    // appended after the held ones, e.g. with 5 bytes held and an incomplete
                    // message, the read fills from index 5 on.
                    if (((offset == 0)
                                || (status == (int)SspiApi.SEC_E_INCOMPLETE_MESSAGE)))
                    {

                        int bytesRead = innerStream.Read(ioBuffer, offset, ioBufferSize - offset);
                        // A zero-byte read means the peer closed the connection, so the handshake
                        // cannot finish.
                        if (bytesRead == 0)
                        {
                            throw new System.IO.IOException("The connection was closed during the TLS handshake.");
                        }
                        offset += bytesRead;
                        client.Trace.WriteTrace(string.Format("Total {0} bytes in IoBuffer.", offset));
                    }

                    // Each pass copies the current bytes into a fresh unmanaged block, freeing the
                    // previous pass's block first.
                    if ((indataPtr != System.IntPtr.Zero))
                    {
                        client.Trace.WriteTrace("Free indataPtr");
                        Marshal.FreeHGlobal(indataPtr);
                        indataPtr = System.IntPtr.Zero;
                    }

                    client.Trace.WriteTrace("AllocHGlobal for indataPtr");
                    indataPtr = Marshal.AllocHGlobal(offset);
                    Marshal.Copy(ioBuffer, 0, indataPtr, offset);

                    // The previous pass's descriptors are released before new ones are built.
                    if ((inptr != System.IntPtr.Zero))
                    {
                        client.Trace.WriteTrace("SecBufferList.FreeSecBufferDescPtr(ref inptr)");
                        SecBufferList.FreeSecBufferDescPtr(ref inptr);
                    }

                    if ((outptr != System.IntPtr.Zero))
                    {
                        client.Trace.WriteTrace("SecBufferList.FreeSecBufferDescPtr(ref outptr)");
                        SecBufferList.FreeSecBufferDescPtr(ref outptr);
                    }

                    SecBufferList secBufferListIn = new SecBufferList();
                    // The TOKEN buffer holds every byte received so far; the EMPTY slot lets SSPI
                    // report unconsumed trailing bytes as SECBUFFER_EXTRA.
                    secBufferListIn.Add(new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_TOKEN, cbBuffer = (uint)offset, pvBuffer = indataPtr });
                    secBufferListIn.Add(new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });

                    client.Trace.WriteTrace("secBufferInList.ToPtr inptr");
                    inptr = secBufferListIn.ToPtr(SspiApi.SECBUFFER_VERSION);

                    // With ISC_REQ_ALLOCATE_MEMORY, SSPI allocates the output token itself, so it
                    // must be released with FreeContextBuffer.
                    SecBufferList secBufferListOut = new SecBufferList();
                    SspiApi.SecBuffer outBuffer = new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_TOKEN, cbBuffer = 0, pvBuffer = IntPtr.Zero };
                    secBufferListOut.Add(outBuffer);
                    client.Trace.WriteTrace("secBufferOutList.ToPtr outptr");
                    outptr = secBufferListOut.ToPtr(SspiApi.SECBUFFER_VERSION);

                    client.Trace.WriteTrace("Invoke InitializeSecurityContextW");
                    contextAttribute = 0;
                    // The same contextHandle is passed as both the existing and the new context,
                    // and no target name is given after the first call.
                    status = SspiApi.InitializeSecurityContext(
                        ref credentialHandle,
                        ref contextHandle,
                        IntPtr.Zero,
                        SspiApi.ISC_REQ_SEQUENCE_DETECT | SspiApi.ISC_REQ_REPLAY_DETECT | SspiApi.ISC_REQ_CONFIDENTIALITY | SspiApi.ISC_REQ_EXTENDED_ERROR | SspiApi.ISC_REQ_ALLOCATE_MEMORY | SspiApi.ISC_REQ_STREAM,
                        0,
                        SspiApi.SECURITY_NATIVE_DREP,
                        inptr,
                        0,
                        ref contextHandle,
                        outptr,
                        ref contextAttribute, expiryPtr);
                    client.Trace.WriteTrace(string.Format("InitializeSecurityContextW return {0}", status));

                    // Output is also sent for failures that came with extended-error data, so the
                    // server gets an alert token before the exception below.
                    if (((status == (int)SspiApi.SEC_E_OK)
                                || ((status == (int)SspiApi.SEC_I_CONTINUE_NEEDED)
                                || ((status < 0) && ((contextAttribute & SspiApi.ISC_REQ_EXTENDED_ERROR) != 0)))))
                    {
                        client.Trace.WriteTrace("SecBufferList.Decode(outptr)");
                        SspiApi.SecBuffer[] outBuffs = SecBufferList.Decode(outptr);
                        client.Trace.WriteTrace("outptr decoded");
                        // The token is copied to a managed array and the native buffer is freed
                        // before the socket write.
                        if ((outBuffs.Length > 0) && (outBuffs[0].pvBuffer != IntPtr.Zero) && (outBuffs[0].cbBuffer > 0))
                        {
                            byte[] outdata = new byte[outBuffs[0].cbBuffer];
                            Marshal.Copy(outBuffs[0].pvBuffer, outdata, 0, outdata.Length);
                            client.Trace.WriteTrace("FreeContextBuffer buffers[0].pvBuffer");
                            SspiApi.FreeContextBuffer(outBuffs[0].pvBuffer);
                            client.Trace.WriteTrace("Send raw data");
                            innerStream.Write(outdata, 0, outdata.Length);
                        }
                        client.Trace.WriteTrace("ss completed");
                    }

                    // offset is kept, so the next pass appends more socket data and resubmits the
                    // larger buffer.
                    if ((status == (int)SspiApi.SEC_E_INCOMPLETE_MESSAGE))
                    {
                        client.Trace.WriteTrace("SEC_E_INCOMPLETE_MESSAGE, continue to receive data");
                    }
                    else
                    {
                        // Handshake complete; any EXTRA bytes are already record-layer data, so
                        // they are saved in extraBuffer for the caller and the loop exits.
                        if ((status == (int)SspiApi.SEC_E_OK))
                        {
                            client.Trace.WriteTrace("SecBufferList.Decode(inptr)");
                            SspiApi.SecBuffer[] inBuffs = SecBufferList.Decode(inptr);
                            client.Trace.WriteTrace("inptr decoded");
                            if (((inBuffs.Length > 1) && (inBuffs[1].BufferType == SspiApi.SECBUFFER_EXTRA)
                                    && (inBuffs[1].cbBuffer > 0)))
                            {
                                client.Trace.WriteTrace("Copy remain data from ioBuffer to extraBuffer");
                                SspiApi.SecBuffer extarInBuff = inBuffs[1];
                                byte[] extraData = new byte[extarInBuff.cbBuffer];
                                // EXTRA bytes are the last cbBuffer bytes of the input, e.g.
                                // offset 1200 and cbBuffer 53 copy ioBuffer[1147..1199].
                                System.Buffer.BlockCopy(ioBuffer, (int)((long)offset - extarInBuff.cbBuffer), extraData, 0, extraData.Length);
                                extraBuffer = (ByteBuffer)extraData;
                                client.Trace.WriteTrace("Reset extraBuffer");
                                break;
                            }
                            client.Trace.WriteTrace("Clear extra buffer");
                            // No leftover, so data from an earlier pass must not remain visible
                            // through HasExtraData.
                            extraBuffer.Clear();
                        }
                        else
                        {
                            // A negative status is an SSPI error and is thrown only after any
                            // alert token has been sent above.
                            if ((status < 0))
                            {
                                throw new Win32Exception(status);
                            }
                            // Status is rewritten to continue-needed while offset and ioBuffer
                            // stay unchanged, so the next pass resubmits the same bytes without
                            // reading.
                            if ((status == (int)SspiApi.SEC_I_INCOMPLETE_CREDENTIALS))
                            {
                                status = (int)SspiApi.SEC_I_CONTINUE_NEEDED;
                                client.Trace.WriteTrace("SEC_I_CONTINUE_NEEDED, continue to receive data");
                            }
                            else
                            {
                                // Continue-needed: the consumed bytes are dropped, and any
                                // unconsumed tail becomes the next pass's input.
                                client.Trace.WriteTrace("Clear extra buffer");
                                extraBuffer.Clear();

                                client.Trace.WriteTrace("SecBufferList.Decode(inptr).1");
                                SspiApi.SecBuffer[] inBuffs = SecBufferList.Decode(inptr);
                                client.Trace.WriteTrace("inptr decoded");
                                if ((inBuffs.Length > 1) && (inBuffs[1].BufferType == SspiApi.SECBUFFER_EXTRA)
                                        && (inBuffs[1].cbBuffer > 0))
                                {
                                    client.Trace.WriteTrace("Copy extra data to ioBuffer");
                                    SspiApi.SecBuffer extarInBuff = inBuffs[1];
                                    byte[] extraData = new byte[extarInBuff.cbBuffer];
                                    System.Buffer.BlockCopy(ioBuffer, (int)((long)offset - extarInBuff.cbBuffer), extraData, 0, extraData.Length);
                                    // e.g. offset 3000 with 700 extra bytes moves
                                    // ioBuffer[2300..2999] to [0..699] and sets offset to 700; the
                                    // next pass then processes them without reading first.
                                    offset = extraData.Length;
                                    System.Buffer.BlockCopy(extraData, 0, ioBuffer, 0, offset);
                                    client.Trace.WriteTrace("Copy extra data to ioBuffer completed");
                                }
                                else
                                {
                                    offset = 0;
                                }
                            }
                        }
                    }
                } while (((status == (int)SspiApi.SEC_I_CONTINUE_NEEDED)
                            || ((status == (int)SspiApi.SEC_E_INCOMPLETE_MESSAGE)
                            || (status == (int)SspiApi.SEC_I_INCOMPLETE_CREDENTIALS))));
            }
            finally
            {
                // Runs on both normal exit and exceptions, releasing whatever the last pass
                // allocated.
                if ((indataPtr != System.IntPtr.Zero))
                {
                    client.Trace.WriteTrace("FreeHGlobal indataPtr");
                    Marshal.FreeHGlobal(indataPtr);
                    client.Trace.WriteTrace("Free completed");
                }

                if ((inptr != System.IntPtr.Zero))
                {
                    client.Trace.WriteTrace("FreeHGlobal inptr");
                    SecBufferList.FreeSecBufferDescPtr(ref inptr);
                    client.Trace.WriteTrace("Free completed");
                }

                if ((outptr != System.IntPtr.Zero))
                {
                    client.Trace.WriteTrace("FreeSecBufferDescPtr ref outptr");
                    SecBufferList.FreeSecBufferDescPtr(ref outptr);
                    client.Trace.WriteTrace("Free completed");
                }
            }
            return;
        }

        /// <summary>
        /// True while bytes left over from the handshake or from Decrypt still wait to be processed
        /// by the caller.
        /// </summary>
        public bool HasExtraData
        {
            get
            {
                return (extraBuffer.Length > 0);
            }
        }

        public byte[] ExtraData
        {
            get
            {
                return extraBuffer.Data;
            }
        }

        /// <summary>
        /// The caller clears the leftovers once it has consumed them.
        /// </summary>
        public void ClearExtraData()
        {
            extraBuffer.Clear();
        }

        /// <summary>
        /// Makes the first InitializeSecurityContext call with no input and with the server name,
        /// and returns the token to send to the server. It throws unless the status is
        /// continue-needed and a non-empty token comes back.
        /// </summary>
        private byte[] ClientHandshake()
        {
            uint outPutContextAttribute;
            byte[] clientHandshake;

            nint clientHandshakeOutBufferPtr = IntPtr.Zero;
            try
            {
                SecBufferList outBuffOuter = new SecBufferList();
                SspiApi.SecBuffer outBuff = new SspiApi.SecBuffer
                {
                    cbBuffer = 0,
                    BufferType = SspiApi.SECBUFFER_TOKEN,
                    pvBuffer = IntPtr.Zero,
                };
                outBuffOuter.Add(outBuff);
                clientHandshakeOutBufferPtr = outBuffOuter.ToPtr(SspiApi.SECBUFFER_VERSION);

                client.Trace.WriteTrace("InitializeSecurityContext");
                outPutContextAttribute = 0;
                // A zero existing context makes SSPI create a new one, which is written into
                // contextHandle.
                int status = SspiApi.InitializeSecurityContext(ref credentialHandle, System.IntPtr.Zero, serverName, SspiApi.ISC_REQ_SEQUENCE_DETECT | SspiApi.ISC_REQ_REPLAY_DETECT | SspiApi.ISC_REQ_CONFIDENTIALITY | SspiApi.ISC_REQ_EXTENDED_ERROR | SspiApi.ISC_REQ_ALLOCATE_MEMORY | SspiApi.ISC_REQ_STREAM, 0, SspiApi.SECURITY_NATIVE_DREP, System.IntPtr.Zero, 0, ref contextHandle, clientHandshakeOutBufferPtr, ref outPutContextAttribute, expiryPtr);

                //In our case, it should be SEC_I_CONTINUE_NEEDED.
                if ((status != (int)SspiApi.SEC_I_CONTINUE_NEEDED))
                {
                    throw new Win32Exception(status);
                }

                // Set only after the status check, so a failed first call never leads Close to
                // delete a context.
                contextHandleCreated = true;

                client.Trace.WriteTrace("InitializeSecurityContext completed successfully, SecBufferList.Decode");
                SspiApi.SecBuffer[] outBuffs = SecBufferList.Decode(clientHandshakeOutBufferPtr);
                // A missing token is reported as a Win32Exception carrying the
                // SEC_I_INCOMPLETE_CREDENTIALS code.
                if ((outBuffs.Length > 0) && (outBuffs[0].cbBuffer > 0) && (outBuffs[0].pvBuffer != IntPtr.Zero))
                {
                    byte[] outdata = new byte[outBuffs[0].cbBuffer];
                    Marshal.Copy(outBuffs[0].pvBuffer, outdata, 0, (int)outBuffs[0].cbBuffer);
                    SspiApi.FreeContextBuffer(outBuffs[0].pvBuffer);
                    clientHandshake = outdata;
                }
                else
                {
                    client.Trace.WriteTrace("Incomplete credentials");
                    throw new Win32Exception((int)SspiApi.SEC_I_INCOMPLETE_CREDENTIALS);
                }
            }
            finally
            {
                // The descriptor is freed whether the token was obtained or an exception was
                // thrown.
                if ((clientHandshakeOutBufferPtr != System.IntPtr.Zero))
                {
                    client.Trace.WriteTrace("SecBufferList.FreeSecBufferDescPtr");
                    SecBufferList.FreeSecBufferDescPtr(ref clientHandshakeOutBufferPtr);
                    clientHandshakeOutBufferPtr = System.IntPtr.Zero;
                }
            }

            return clientHandshake;
        }

        /// <summary>
        /// Must run after the handshake, because the stream sizes exist only for an established
        /// context; the stored sizes are later used by Encrypt.
        /// </summary>
        public int queryBufferSize()
        {
            int status = SspiApi.QueryContextAttributes(ref contextHandle, SspiApi.SECPKG_ATTR_STREAM_SIZES, ref streamSizes);
            if ((status < 0))
            {
                throw new Win32Exception(status);
            }

            // Returns the same bound Encrypt enforces, e.g. a cbMaximumMessage of 16384 gives
            // 16383 as the largest plaintext chunk.
            return (int)streamSizes.cbMaximumMessage - 1;
        }

        /// <summary>
        /// Encrypts n bytes starting at offset into a single TLS record: header, data and trailer
        /// share one unmanaged block, EncryptMessage works in place, and the used part of the block
        /// is returned.
        /// </summary>
        public byte[] Encrypt(byte[] data, int offset, int n)
        {
            nint bufferPtr = IntPtr.Zero;
            nint secBufferListPtr = IntPtr.Zero;
            byte[] buffer = null;
            try
            {
                int messageSize = n;
                // Plaintext longer than the bound returned by queryBufferSize is rejected before
                // any allocation.
                if ((messageSize > (streamSizes.cbMaximumMessage - 1)))
                {
                    throw new System.ArgumentOutOfRangeException("input");
                }
                // The block is sized for the maximum message, so any accepted n fits between the
                // header and the trailer.
                bufferPtr = Marshal.AllocHGlobal((int)(streamSizes.cbHeader + streamSizes.cbMaximumMessage + streamSizes.cbTrailer));
                nint myBufferPtr = new IntPtr(bufferPtr.ToInt64() + (int)(streamSizes.cbHeader));
                Marshal.Copy(data, offset, myBufferPtr, messageSize);

                SecBufferList secBufferList = new SecBufferList();
                secBufferList.Add(new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_STREAM_HEADER, cbBuffer = streamSizes.cbHeader, pvBuffer = bufferPtr });
                secBufferList.Add(new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_DATA, cbBuffer = (uint)messageSize, pvBuffer = myBufferPtr });
                // The trailer starts right after the actual message, not after the maximum size,
                // so the output stays contiguous, e.g. header 5 and n 100 put the data at 5..104
                // and the trailer from 105.
                secBufferList.Add(new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_STREAM_TRAILER, cbBuffer = streamSizes.cbTrailer, pvBuffer = new IntPtr(myBufferPtr.ToInt64() + messageSize) });
                secBufferList.Add(new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = System.IntPtr.Zero });
                secBufferListPtr = secBufferList.ToPtr(SspiApi.SECBUFFER_VERSION);

                int status = SspiApi.EncryptMessage(ref contextHandle, 0, secBufferListPtr, 0);
                if ((status < 0))
                {
                    throw new System.ComponentModel.Win32Exception(status);
                }

                SspiApi.SecBuffer[] outBuffs = SecBufferList.Decode(secBufferListPtr);
                // The total uses the buffer lengths as updated by EncryptMessage, so the copy from
                // the block start holds exactly header, data and trailer.
                int outSize = (int)(outBuffs[0].cbBuffer + outBuffs[1].cbBuffer + outBuffs[2].cbBuffer);

                byte[] total = new byte[outSize];
                Marshal.Copy(bufferPtr, total, 0, outSize);
                buffer = total;
            }
            finally
            {
                // Both unmanaged allocations are released even when EncryptMessage throws.
                if ((bufferPtr != System.IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(bufferPtr);
                }
                if ((secBufferListPtr != System.IntPtr.Zero))
                {
                    SecBufferList.FreeSecBufferDescPtr(ref secBufferListPtr);
                }
            }

            return buffer;
        }

        /// <summary>
        /// Decrypts one record from data[offset..offset+n) in place. It returns the plaintext, or
        /// null when the record is incomplete or a renegotiation ran. renegotiatin is true only in
        /// the renegotiation case, and any trailing ciphertext is added to extraBuffer.
        /// </summary>
        public byte[] Decrypt(byte[] data, int offset, int n, ref bool renegotiatin)
        {
            renegotiatin = false;

            byte[] buffer = null;
            nint bufferPtr = IntPtr.Zero;
            nint inSecBufferListPtr = IntPtr.Zero;
            try
            {
                bufferPtr = Marshal.AllocHGlobal(n + 1);
                Marshal.Copy(data, offset, bufferPtr, n);

                SecBufferList inBufferList = new SecBufferList();
                SspiApi.SecBuffer inBuff = new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_DATA, cbBuffer = (uint)n, pvBuffer = bufferPtr };
                inBufferList.Add(inBuff);
                // The three EMPTY slots let DecryptMessage report the stream header, the trailer
                // and any extra bytes.
                for (int i = 1; i <= 3; i++)
                {
                    SspiApi.SecBuffer emptyBuff = new SspiApi.SecBuffer { BufferType = SspiApi.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = System.IntPtr.Zero };
                    inBufferList.Add(emptyBuff);
                }

                inSecBufferListPtr = inBufferList.ToPtr(SspiApi.SECBUFFER_VERSION);

                uint qop = 0;

                int status = SspiApi.DecryptMessage(ref contextHandle, inSecBufferListPtr, 0, ref qop);

                // Nothing was consumed: the caller must supply more bytes and retry with the whole
                // record, and extraBuffer is left unchanged.
                if ((status == (int)SspiApi.SEC_E_INCOMPLETE_MESSAGE))
                {
                    return null;
                }

                // SEC_I_CONTEXT_EXPIRED is handled like success here, so any data and extra bytes
                // it returns are processed as usual.
                if ((status != (int)SspiApi.SEC_E_OK) && (status != (int)SspiApi.SEC_I_RENEGOTIATE) && (status != (int)SspiApi.SEC_I_CONTEXT_EXPIRED))
                {
                    throw new Win32Exception(status);
                }

                byte[] myBuffer = null;
                byte[] tmpToken = null;
                SspiApi.SecBuffer[] outBuffs = SecBufferList.Decode(inSecBufferListPtr);

                // Only the first non-empty DATA and EXTRA buffers are taken; they point into
                // bufferPtr's block, so they must be copied before the finally block frees it.
                for (int j = 0; j < outBuffs.Length; j++)
                {
                    SspiApi.SecBuffer outBuff = outBuffs[j];
                    if ((myBuffer == null)
                                && ((outBuff.BufferType == SspiApi.SECBUFFER_DATA)
                                && ((outBuff.cbBuffer > 0) && (outBuff.pvBuffer != System.IntPtr.Zero))))
                    {
                        myBuffer = new byte[outBuff.cbBuffer];
                        Marshal.Copy(outBuff.pvBuffer, myBuffer, 0, myBuffer.Length);
                    }

                    else if ((tmpToken == null)
                                && ((outBuff.BufferType == SspiApi.SECBUFFER_EXTRA)
                                && ((outBuff.cbBuffer > 0) && (outBuff.pvBuffer != System.IntPtr.Zero))))
                    {
                        tmpToken = new byte[(int)outBuff.cbBuffer];
                        Marshal.Copy(outBuff.pvBuffer, tmpToken, 0, tmpToken.Length);
                    }
                }

                // During renegotiation the EXTRA bytes are the server's handshake token; with
                // none, HandshakeLoop starts by reading from the socket and may itself set
                // extraBuffer.
                if (status == (int)SspiApi.SEC_I_RENEGOTIATE)
                {
                    HandshakeLoop(tmpToken); //Do additional handshake in this call
                    renegotiatin = true;
                    return null;
                }

                // Appended rather than replaced, so leftovers the caller has not yet consumed come
                // before the new ones.
                if ((tmpToken != null))
                {
                    extraBuffer = ByteBuffer.Append(extraBuffer, tmpToken, 0, tmpToken.Length);
                }
                buffer = myBuffer;
            }
            finally
            {
                // Both unmanaged blocks are released on every exit, including the early null
                // returns.
                if ((bufferPtr != System.IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(bufferPtr);
                }

                if ((inSecBufferListPtr != System.IntPtr.Zero))
                {
                    SecBufferList.FreeSecBufferDescPtr(ref inSecBufferListPtr);
                }
            }

            return buffer;
        }

        /// <summary>
        /// Releases the expiry block, the security context and the credential handle in that order;
        /// each step resets its pointer or flag, so a second Close does nothing.
        /// </summary>
        public void Close()
        {
            if ((expiryPtr != IntPtr.Zero))
            {
                Marshal.FreeHGlobal(expiryPtr);
                expiryPtr = IntPtr.Zero;
            }

            if (contextHandleCreated)
            {
                SspiApi.DeleteSecurityContext(ref contextHandle);
                contextHandleCreated = false;
            }

            if (credentialHandleCreated)
            {
                SspiApi.FreeCredentialsHandle(ref credentialHandle);
                credentialHandleCreated = false;
            }
        }
    }
}
