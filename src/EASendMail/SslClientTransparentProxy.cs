/*
 * Runs a client-side TLS session through the Windows SSPI/Schannel functions wrapped by Interop.
 * It acquires an outbound credentials handle, runs the handshake over an SslClientChannel, then
 * encrypts and decrypts records. The calls must come in order: DoHandshake with a certificate
 * pointer (or DoHandshake2) stores the channel, owner and host and acquires credentials; the
 * parameterless DoHandshake creates the context and loops until Schannel reports OK;
 * GetHeaderMessageMaxLength fills the stream sizes that Encrypt relies on; ClearHandle releases
 * the handles and the shared native block. Native buffer arrays are built with SecBufferList and
 * read back with its Decode. Ciphertext left over after the handshake or a decrypted record is
 * kept in m_Extra, which the caller reads through hasExtra and extraBuffer.
 */
using System;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.ComponentModel;

using System.Runtime.InteropServices;

namespace EASendMail
{
    /// <summary>
    /// Interface for SSL Channel Transparent Proxy, an internal class, not for external use.
    /// </summary>
    internal sealed class SslClientTransparentProxy
    {
        /// <summary>
        /// Acquires the outbound Schannel credentials handle, trying the newer credentials
        /// structure first and the legacy one if that fails.
        /// </summary>
        /// <param name="certificatePtr">Pointer of X509 certificate.</param>
        /// <param name="hosturl">hosturl of handshake</param>
        /// <param name="client">Methods used to take care of connecting with a STARTTLS server, an unencrypted connection</param>
        /// <param name="owner">The reference mail client object</param>
        /// <remarks>Exception is thrown if any error occurs.</remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">Raised on operation failure.</exception>
        public void DoHandshake(nint certificatePtr, string hosturl, SslClientChannel client, SmtpClient owner)
        {
            // The channel, owner and host are kept for the later steps: the handshake loop sends
            // and receives through the channel and logs through the owner, and
            // InitializeSecurityContext passes the host as the target name.
            m_owner = owner;
            m_pSslClientChannel = client;
            m_hosturl = hosturl;

            // A native block the size of two SecurityBufferDescriptor structures, passed as the
            // last argument of AcquireCredentialsHandleW and InitializeSecurityContextW; it lives
            // until ClearHandle frees it.
            _sspiio = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Interop.SecurityBufferDescriptor)) * 2);

            // Both flags start false so ClearHandle only releases handles this attempt really
            // obtained; the credentials flag is set at the end, after a successful acquire.
            m_credentialsHandleAllocated = false;
            m_contextHandleAllocated = false;

            Interop.SCHANNEL_CRED credentials = new Interop.SCHANNEL_CRED();

            // With a certificate, paCred becomes a one-entry native array holding that pointer;
            // with IntPtr.Zero, cCreds and paCred keep their default values and no client
            // certificate is offered.
            if (certificatePtr != IntPtr.Zero)
            {
                credentials.cCreds = 1;
                credentials.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(credentials.paCred, certificatePtr);
            }

            credentials.dwVersion = Interop.SCHANNEL_CRED.SCHANNEL_CRED_VERSION;
            // Zero protocols and an empty algorithm list leave the choice of protocol and cipher
            // to Schannel's defaults.
            credentials.grbitEnabledProtocols = 0;
            credentials.cSupportedAlgs = 0;
            credentials.palgSupportedAlgs = IntPtr.Zero;

            // SCH_CRED_NO_DEFAULT_CREDS keeps Schannel from picking a client certificate by
            // itself, so only the one passed in can be offered.
            credentials.dwFlags = Interop.SCHANNEL_CRED.SCH_SEND_AUX_RECORD | Interop.SCHANNEL_CRED.SCH_CRED_NO_DEFAULT_CREDS;

            // The newer structure shares the certificate array with the legacy one, so the
            // certificate is offered by either call.
            Interop.SCH_CREDENTIALS schCredentials = new Interop.SCH_CREDENTIALS();
            schCredentials.cCreds = credentials.cCreds;
            schCredentials.paCred = credentials.paCred;
            schCredentials.dwVersion = Interop.SCH_CREDENTIALS.SCH_CREDENTIALS_VERSION;
            schCredentials.dwFlags = Interop.SCHANNEL_CRED.SCH_SEND_AUX_RECORD | Interop.SCHANNEL_CRED.SCH_CRED_NO_DEFAULT_CREDS;

            int retVal = (int)Interop.SecurityStatus.Win32Error;
            retVal = Interop.AcquireCredentialsHandleW
            (
                null,
                Interop.UNISP_NAME,
                Interop.SECPKG_CRED_OUTBOUND,
                IntPtr.Zero,
                ref schCredentials,
                IntPtr.Zero,
                IntPtr.Zero,
                ref _credentialsHandle,
                _sspiio
            );

            // Any status other than OK, not just one particular error, triggers the retry, and
            // from then on only the second call's status decides success.
            if (retVal != (int)Interop.SecurityStatus.OK)
            {
                // Fall back to the legacy credentials structure.
                retVal = Interop.AcquireCredentialsHandleW
                (
                    null,
                    Interop.UNISP_NAME,
                    Interop.SECPKG_CRED_OUTBOUND,
                    IntPtr.Zero,
                    ref credentials,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref _credentialsHandle,
                    _sspiio
                );
            }

            // The pointer array is freed before the status check, so it is released on both the
            // success path and the throwing path.
            if (certificatePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(credentials.paCred);
            }

            // On failure the status becomes the Win32Exception's error code, and
            // m_credentialsHandleAllocated stays false so ClearHandle will not call
            // FreeCredentialsHandle.
            if (retVal != (int)Interop.SecurityStatus.OK)
            {
                throw new System.ComponentModel.Win32Exception(retVal);
            }

            m_credentialsHandleAllocated = true;
        }

        /// <summary>
        /// Acquires the outbound Schannel credentials handle with the legacy credentials structure only.
        /// </summary>
        /// <param name="certificatePtr">Point of X509 certificate</param>
        /// <param name="hosturl">Hosturl of handshake</param>
        /// <param name="client">Methods used to take care of connecting with a STARTTLS server, an unencrypted connection</param>
        /// <param name="owner">The reference mail client object</param>
        /// <remarks>Exception is thrown if any error occurs.</remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">Raised on operation failure.</exception>
        public void DoHandshake2(nint certificatePtr, string hosturl, SslClientChannel client, SmtpClient owner)
        {
            // Same setup as the other overload with a certificate pointer, except that only the
            // legacy SCHANNEL_CRED structure is tried and there is no fallback.
            m_owner = owner;
            m_pSslClientChannel = client;
            m_hosturl = hosturl;

            _sspiio = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Interop.SecurityBufferDescriptor)) * 2);

            m_credentialsHandleAllocated = false;
            m_contextHandleAllocated = false;

            Interop.SCHANNEL_CRED credentials = new Interop.SCHANNEL_CRED();

            if (certificatePtr != IntPtr.Zero)
            {
                credentials.cCreds = 1;
                credentials.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(credentials.paCred, certificatePtr);
            }

            credentials.dwVersion = Interop.SCHANNEL_CRED.SCHANNEL_CRED_VERSION;
            credentials.grbitEnabledProtocols = 0;
            credentials.cSupportedAlgs = 0;
            credentials.palgSupportedAlgs = IntPtr.Zero;
            credentials.dwFlags = Interop.SCHANNEL_CRED.SCH_SEND_AUX_RECORD | Interop.SCHANNEL_CRED.SCH_CRED_NO_DEFAULT_CREDS;

            int retVal = (int)Interop.SecurityStatus.Win32Error;
            retVal = Interop.AcquireCredentialsHandleW
            (
                null ,
                Interop.UNISP_NAME,
                Interop.SECPKG_CRED_OUTBOUND,
                IntPtr.Zero,
                ref credentials,
                IntPtr.Zero,
                IntPtr.Zero,
                ref _credentialsHandle,
                _sspiio
            );

            // As in the other overload, the one-entry certificate array is freed whether or not
            // the acquire succeeded.
            if (certificatePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(credentials.paCred);
            }

            if (retVal != (int)Interop.SecurityStatus.OK)
            {
                throw new System.ComponentModel.Win32Exception(retVal);
            }

            // Only reached after an OK status, so the handle is marked for release by ClearHandle.
            m_credentialsHandleAllocated = true;
        }       

        /// <summary>
        /// Sends the initial SSPI handshake data and runs the handshake loop.
        /// </summary>
        /// <remarks>Exception is thrown if any error occurs.</remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">Raised on operation failure.</exception>
        public void DoHandshake()
        {
            // Requires the credentials handle from DoHandshake(certificatePtr, ...) or
            // DoHandshake2. The first token is sent as raw bytes before anything is read from the
            // server.
            byte[] plainbytes = InitializeSecurityContext();
            m_pSslClientChannel.Send(plainbytes, 0, plainbytes.Length);
            m_owner.SmtpPerformanceLogger.Log("Start to client handshake loop.");
            // Passing null means the loop starts with an empty input buffer, so its first pass
            // receives the server's reply.
            DoHandshakeLoop(null);
        }


        /// <summary>
        /// Exchanges SSPI handshake data with the server until the handshake is complete.
        /// </summary>
        /// <param name="extraBuffer">This buffer may more than handshake bytes(extra).</param>
        /// <remarks>Exception is thrown if any error occurs.</remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">Raised on operation failure.</exception>
        private void DoHandshakeLoop(byte[] extraBuffer)
        {
            // PrivateInputBuffer holds received handshake bytes and dataLength counts the valid
            // bytes at its start; each Receive is limited to bufferSize - dataLength, so the array
            // is never overrun.
            const int bufferSize = 128 * 1024; // 128K: the max expect tls packet size 
            Byte[] PrivateInputBuffer = new Byte[bufferSize + 1];

            IntPtr InDataPtr = IntPtr.Zero;
            IntPtr pSSPIInput = IntPtr.Zero;
            IntPtr pSSPIOutput = IntPtr.Zero;

            try
            {

                // Starting at ContinueNeeded makes the loop body run at least once.
                int Status = (int)Interop.SecurityStatus.ContinueNeeded;
                int dataLength = 0;

                // Bytes already received elsewhere, such as the Extra data handed over by Decrypt
                // on renegotiation, seed the buffer; with dataLength above zero the first pass
                // skips Receive and feeds them to Schannel directly.
                if (extraBuffer != null && extraBuffer.Length > 0)
                {
                    Buffer.BlockCopy(extraBuffer, 0, PrivateInputBuffer, 0, extraBuffer.Length);
                    dataLength = extraBuffer.Length;
                }

                // The loop keeps going while Schannel wants more; an OK status leaves through
                // break and a negative status through an exception.
                while (Status == (int)Interop.SecurityStatus.ContinueNeeded ||
                    Status == (int)Interop.SecurityStatus.IncompleteMessage ||
                    Status == (int)Interop.SecurityStatus.IncompleteCredentials)
                {
                    // Receive when nothing is buffered, or when Schannel said the buffered record
                    // is incomplete; new bytes are appended after the existing ones. Example: 300
                    // bytes buffered and IncompleteMessage returned, so up to 131072 - 300 bytes
                    // are read into offset 300.
                    if (dataLength == 0 || Status == (int)Interop.SecurityStatus.IncompleteMessage)
                    {
                        int bytesRead = m_pSslClientChannel.Receive(PrivateInputBuffer, dataLength, bufferSize - dataLength);
                        // A zero or negative read ends the handshake with an IOException; the
                        // finally block still frees the native memory.
                        if (bytesRead <= 0)
                        {
                            throw new System.IO.IOException("The connection was closed during the handshake.");
                        }
                        dataLength += bytesRead;
                        m_owner.SmtpPerformanceLogger.Log(String.Format("Total {0} bytes in IoBuffer.", dataLength));
                    }

                    // The buffered input is copied to a fresh native block on every pass because
                    // its length changes; the previous block is freed first.
                    if (InDataPtr != IntPtr.Zero)
                    {
                        m_owner.SmtpPerformanceLogger.Log("Free indataPtr");
                        Marshal.FreeHGlobal(InDataPtr);
                        InDataPtr = IntPtr.Zero;
                    }

                    m_owner.SmtpPerformanceLogger.Log("AllocHGlobal for indataPtr");
                    InDataPtr = Marshal.AllocHGlobal(dataLength);
                    Marshal.Copy(PrivateInputBuffer, 0, InDataPtr, dataLength);

                    // Descriptors from the previous pass are freed before new ones are built; the
                    // finally block frees whatever the last pass leaves.
                    if (pSSPIInput != IntPtr.Zero)
                    {
                        m_owner.SmtpPerformanceLogger.Log("SecBufferList.FreeSecBufferDescPtr(ref inptr)");
                        SecBufferList.FreeSecBufferDescPtr(ref pSSPIInput);
                    }

                    if (pSSPIOutput != IntPtr.Zero)
                    {
                        m_owner.SmtpPerformanceLogger.Log("SecBufferList.FreeSecBufferDescPtr(ref outptr)");
                        SecBufferList.FreeSecBufferDescPtr(ref pSSPIOutput);
                    }

                    // The input holds a Token buffer with all buffered bytes plus an Empty buffer
                    // that Schannel can turn into an Extra buffer counting the trailing bytes it
                    // did not consume.
                    SecBufferList secBufferInList = new SecBufferList();
                    secBufferInList.Add(new Interop.SecurityBuffer
                    {
                        cbBuffer = (uint)dataLength,
                        BufferType = (uint)Interop.SecurityBufferType.Token,
                        pvBuffer = InDataPtr
                    });
                    secBufferInList.Add(new Interop.SecurityBuffer
                    {
                        cbBuffer = 0,
                        BufferType = (uint)Interop.SecurityBufferType.Empty,
                        pvBuffer = IntPtr.Zero
                    });

                    m_owner.SmtpPerformanceLogger.Log("secBufferInList.ToPtr inptr");
                    pSSPIInput = secBufferInList.ToPtr(Interop.SecurityBufferDescriptor.SECBUFFER_VERSION);

                    // Prepare output buffer
                    uint outFlags =
                        (uint)Interop.ISC_ReturnCode.ISC_RET_ALLOCATED_MEMORY |
                        (uint)Interop.ISC_ReturnCode.ISC_RET_EXTENDED_ERROR |
                        (uint)Interop.ISC_ReturnCode.ISC_RET_REPLAY_DETECT |
                        (uint)Interop.ISC_ReturnCode.ISC_RET_CONFIDENTIALITY |
                        (uint)Interop.ISC_ReturnCode.ISC_RET_MUTUAL_AUTH |
                        (uint)Interop.ISC_ReturnCode.ISC_RET_SEQUENCE_DETECT;

                    // The output token buffer has no memory and zero size, and the flags include
                    // ISC_RET_ALLOCATED_MEMORY, so the reply token is memory Schannel allocates
                    // and FreeContextBuffer releases.
                    SecBufferList secBufferOutList = new SecBufferList();
                    Interop.SecurityBuffer secBufferOut = new Interop.SecurityBuffer
                    {
                        cbBuffer = 0,
                        BufferType = (uint)Interop.SecurityBufferType.Token,
                        pvBuffer = IntPtr.Zero
                    };
                    secBufferOutList.Add(secBufferOut);

                    m_owner.SmtpPerformanceLogger.Log("secBufferOutList.ToPtr outptr");
                    pSSPIOutput = secBufferOutList.ToPtr(Interop.SecurityBufferDescriptor.SECBUFFER_VERSION);

                    m_owner.SmtpPerformanceLogger.Log("Invoke InitializeSecurityContextW");

                    uint outFlag = 0;
                    // Continues the existing context: _contextHandle is passed as both the old and
                    // the new context, with no target name and the descriptor of received bytes as
                    // input.
                    Status = Interop.InitializeSecurityContextW
                        (
                        ref _credentialsHandle,
                        ref _contextHandle,
                        IntPtr.Zero,
                        outFlags,
                        0,
                        (uint)Interop.Endianness.SECURITY_NATIVE_DREP,
                        pSSPIInput,
                        0,
                        ref _contextHandle,
                        pSSPIOutput,
                        ref outFlag,
                        _sspiio
                        );
                    m_owner.SmtpPerformanceLogger.Log(String.Format("InitializeSecurityContextW return {0}", Status));

                    // The output token is sent for OK and ContinueNeeded, and also for a failure
                    // when outFlag carries the extended-error bit, because then the token can hold
                    // an alert meant for the server.
                    if ((Status == (int)Interop.SecurityStatus.OK)
                        || (Status == (int)Interop.SecurityStatus.ContinueNeeded)
                        || ((Status < 0) && ((outFlag & (uint)Interop.ISC_ReturnCode.ISC_RET_EXTENDED_ERROR) > 0)))
                    {
                        m_owner.SmtpPerformanceLogger.Log("SecBufferList.Decode(outptr)");
                        Interop.SecurityBuffer[] buffers = SecBufferList.Decode(pSSPIOutput);
                        m_owner.SmtpPerformanceLogger.Log("outptr decoded");

                        // Only a non-empty token is sent, and it is copied to a managed array
                        // before FreeContextBuffer releases Schannel's memory.
                        if (buffers.Length > 0 && buffers[0].pvBuffer != IntPtr.Zero && buffers[0].cbBuffer > 0)
                        {
                            byte[] outByte = new byte[buffers[0].cbBuffer];
                            Marshal.Copy(buffers[0].pvBuffer, outByte, 0, outByte.Length);

                            m_owner.SmtpPerformanceLogger.Log("FreeContextBuffer buffers[0].pvBuffer");
                            //Need to free buffers[0].Buffer every time after use it.
                            Interop.FreeContextBuffer(buffers[0].pvBuffer);
                            				
                            m_owner.SmtpPerformanceLogger.Log("Send raw data");
                            m_pSslClientChannel.Send(outByte, 0, outByte.Length);
                        }

                        m_owner.SmtpPerformanceLogger.Log("ss completed");
                    }

                    // Nothing more is done here: dataLength is kept, so the next pass receives
                    // more bytes and appends them to the partial record.
                    if (Status == (int)Interop.SecurityStatus.IncompleteMessage)
                    {
                        m_owner.SmtpPerformanceLogger.Log("SEC_E_INCOMPLETE_MESSAGE, continue to receive data");
                    }
                    else if (Status == (int)Interop.SecurityStatus.OK)
                    {
                        // The input descriptor is read back because Schannel rewrites its second
                        // entry. Extra bytes are the last cbBuffer bytes of the input: with
                        // dataLength 1000 and an Extra count of 53, bytes 947 to 999 go into
                        // m_Extra for the caller.
                        m_owner.SmtpPerformanceLogger.Log("SecBufferList.Decode(inptr)");
                        Interop.SecurityBuffer[] SInbuffers = SecBufferList.Decode(pSSPIInput);
                        m_owner.SmtpPerformanceLogger.Log("inptr decoded");

                        if (SInbuffers.Length > 1 &&
                            SInbuffers[1].BufferType == (uint)Interop.SecurityBufferType.Extra &&
                            SInbuffers[1].cbBuffer > 0)
                        {
                            m_owner.SmtpPerformanceLogger.Log("Copy remain data from ioBuffer to extraBuffer");
                            Interop.SecurityBuffer extraSecBuffer = SInbuffers[1];
                            byte[] xbuffer = new byte[extraSecBuffer.cbBuffer];

                            Buffer.BlockCopy(PrivateInputBuffer,
                                (int)(dataLength - extraSecBuffer.cbBuffer),
                                xbuffer, 0, xbuffer.Length);

                            // hasExtra and extraBuffer expose these bytes after the handshake
                            // returns.
                            m_Extra = (XBufferSSPI)xbuffer;
                            m_owner.SmtpPerformanceLogger.Log("Reset extraBuffer");
                        }
                        else
                        {
                            m_owner.SmtpPerformanceLogger.Log("Clear extra buffer");
                            m_Extra.Reset();
                        }

                        // OK ends the handshake and leaves the loop.
                        break;
                    }
                    else if (Status < 0)
                    {
                        // Any other negative status is thrown as its Win32 code; the finally block
                        // frees the native memory.
                        throw new System.ComponentModel.Win32Exception(Status);
                    }
                    else if (Status == (int)Interop.SecurityStatus.IncompleteCredentials)
                    {
                        // IncompleteCredentials is turned into ContinueNeeded so the loop runs
                        // again; dataLength is left as it is, so with bytes buffered the next pass
                        // submits them again without receiving first.
                        Status = (int)Interop.SecurityStatus.ContinueNeeded;
                        m_owner.SmtpPerformanceLogger.Log("SEC_I_CONTINUE_NEEDED, continue to receive data");
                    }
                    else
                    {
                        // Reached for ContinueNeeded and any other non-negative status not handled
                        // above; only ContinueNeeded keeps the loop running after this branch.
                        m_owner.SmtpPerformanceLogger.Log("Clear extra buffer");
                        m_Extra.Reset();

                        // The work data in the read buffer is brought to the beginning of the buffer for the next round of i/o. 
                        // Copy any extra data for next time.
                        m_owner.SmtpPerformanceLogger.Log("SecBufferList.Decode(inptr).1");
                        // Example of the move: dataLength 900 with an Extra count of 120 copies
                        // bytes 780 to 899 to the start and sets dataLength to 120, so the next
                        // pass submits them without receiving first.
                        Interop.SecurityBuffer[] SInbuffers = SecBufferList.Decode(pSSPIInput);
                        m_owner.SmtpPerformanceLogger.Log("inptr decoded");

                        if (SInbuffers.Length > 1 &&
                            SInbuffers[1].BufferType == (uint)Interop.SecurityBufferType.Extra &&
                            SInbuffers[1].cbBuffer > 0)
                        {
                            m_owner.SmtpPerformanceLogger.Log("Copy extra data to ioBuffer");
                            Interop.SecurityBuffer extraSecBuffer = SInbuffers[1];
                            byte[] xbuffer = new byte[extraSecBuffer.cbBuffer];

                            Buffer.BlockCopy(PrivateInputBuffer,
                                (int)(dataLength - extraSecBuffer.cbBuffer),
                                xbuffer, 0, xbuffer.Length);

                            dataLength = xbuffer.Length;

                            Buffer.BlockCopy(xbuffer, 0, PrivateInputBuffer, 0, dataLength);
                            m_owner.SmtpPerformanceLogger.Log("Copy extra data to ioBuffer completed");
                        }
                        else
                        {
                            // With no leftover bytes, a zero dataLength forces the next pass to
                            // receive.
                            dataLength = 0;
                        }
                    }
                }
            }
            finally
            {
                // FreeSecBufferDescPtr frees only the descriptor and its SecurityBuffer array, not
                // the memory the entries point to, so the input data block is freed separately
                // here.
                if (InDataPtr != IntPtr.Zero)
                {
                    m_owner.SmtpPerformanceLogger.Log("FreeHGlobal indataPtr");
                    Marshal.FreeHGlobal(InDataPtr);
                    m_owner.SmtpPerformanceLogger.Log("Free completed");
                }

                if (pSSPIInput != IntPtr.Zero)
                {
                    m_owner.SmtpPerformanceLogger.Log("FreeHGlobal inptr");
                    SecBufferList.FreeSecBufferDescPtr(ref pSSPIInput);
                    m_owner.SmtpPerformanceLogger.Log("Free completed");
                }

                if (pSSPIOutput != IntPtr.Zero)
                {
                    m_owner.SmtpPerformanceLogger.Log("FreeSecBufferDescPtr ref outptr");
                    SecBufferList.FreeSecBufferDescPtr(ref pSSPIOutput);
                    m_owner.SmtpPerformanceLogger.Log("Free completed");
                }
            }
        }

        /// <summary>
        /// Whether there is extra data to decode after the handshake.
        /// </summary>
        public bool hasExtra
        {
            get
            {
                // True when m_Extra holds bytes left after the final handshake record or appended
                // by Decrypt.
                return (m_Extra.Size > 0);
            }
        }

        /// <summary>
        /// Returns the extra buffer.
        /// </summary>
        public byte[] extraBuffer
        {
            get
            {
                // Hands out m_Extra's buffer; ClearExtraBuffer resets it once the caller has used
                // the bytes.
                return m_Extra.Buffer;
            }
        }

        /// <summary>
        /// Clear the extra buffer.
        /// </summary>
        public void ClearExtraBuffer()
        {
            // Lets the caller drop leftover bytes after feeding them back to Decrypt.
            m_Extra.Reset();
        }

        /// <summary>
        /// Filled by AcquireCredentialsHandleW and used by every InitializeSecurityContextW call;
        /// ClearHandle frees it only when m_credentialsHandleAllocated is true.
        /// </summary>
        private Interop.SecurityHandle _credentialsHandle;
        /// <summary>
        /// Created by the first InitializeSecurityContextW call, updated on each handshake pass,
        /// and used by the stream size query, Encrypt and Decrypt.
        /// </summary>
        private Interop.SecurityHandle _contextHandle;
        private SslClientChannel m_pSslClientChannel;
        private SmtpClient m_owner;
        /// <summary>
        /// Set the first time EncryptMessage or DecryptMessage throws; after that both Encrypt and
        /// Decrypt call only the ...2 functions.
        /// </summary>
        private bool m_isVersion2;
        /// <summary>
        /// Filled only by GetHeaderMessageMaxLength, so that method must run before Encrypt, which
        /// sizes its record buffer from these fields.
        /// </summary>
        private Interop.SecPkgContext_StreamSizes m_SecStreamSizes;

        private nint _sspiio = IntPtr.Zero;
        private bool m_credentialsHandleAllocated = false;
        private string m_hosturl = "";
        private bool m_contextHandleAllocated = false;
        /// <summary>
        /// Ciphertext past the end of the handshake or of a decrypted record, kept for the caller
        /// until ClearExtraBuffer.
        /// </summary>
        private XBufferSSPI m_Extra = new XBufferSSPI();

        /// <summary>
        /// Creates the security context and returns the first handshake token.
        /// </summary>
        /// <remarks>Exception is thrown if any error occurs.</remarks>
        /// <returns>Returns the first handshake token to be sent to the server.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">Raised on operation failure.</exception>
        private byte[] InitializeSecurityContext()
        {
            nint InDataPtr = IntPtr.Zero;
            try
            {
                // Prepare output buffer ( empty )
                SecBufferList SecBufferInList = new SecBufferList();
                // One Token buffer with no memory for Schannel to fill with the first token;
                // InDataPtr here holds this output descriptor.
                Interop.SecurityBuffer secBufferIn = new Interop.SecurityBuffer
                {
                    cbBuffer = 0,
                    BufferType = (uint)Interop.SecurityBufferType.Token,
                    pvBuffer = IntPtr.Zero
                };
                SecBufferInList.Add(secBufferIn);
                InDataPtr = SecBufferInList.ToPtr(Interop.SecurityBufferDescriptor.SECBUFFER_VERSION);

                // Context requirements
                uint outFlag = (uint)Interop.ISC_ReturnCode.ISC_RET_ALLOCATED_MEMORY |
                    (uint)Interop.ISC_ReturnCode.ISC_RET_EXTENDED_ERROR |
                    (uint)Interop.ISC_ReturnCode.ISC_RET_REPLAY_DETECT |
                    (uint)Interop.ISC_ReturnCode.ISC_RET_CONFIDENTIALITY |
                    (uint)Interop.ISC_ReturnCode.ISC_RET_MUTUAL_AUTH |
                    (uint)Interop.ISC_ReturnCode.ISC_RET_SEQUENCE_DETECT;

                m_owner.SmtpPerformanceLogger.Log("InitializeSecurityContext");
                uint outFlags = 0;
                // First call: no existing context (IntPtr.Zero), m_hosturl as target name, no
                // input, and the new context written to _contextHandle.
                int Status = Interop.InitializeSecurityContextW
                    (
                    ref _credentialsHandle,
                    IntPtr.Zero,
                    m_hosturl,
                    outFlag,
                    0,
                    (uint)Interop.Endianness.SECURITY_NATIVE_DREP,
                    IntPtr.Zero,
                    0,
                    ref _contextHandle,
                    InDataPtr,
                    ref outFlags,
                    _sspiio
                    );

                // The first call has to produce a token and wait for the server, so only
                // ContinueNeeded is accepted; any other status, OK included, is thrown.
                if (Status != (int)Interop.SecurityStatus.ContinueNeeded)
                {
                    // error encountered.
                    throw new System.ComponentModel.Win32Exception(Status);
                }

                // Set before the token is checked, so ClearHandle deletes the context even if the
                // next steps throw.
                m_contextHandleAllocated = true;


                m_owner.SmtpPerformanceLogger.Log("InitializeSecurityContext completed successfully, SecBufferList.Decode");
                // The descriptor is read back to find the token Schannel allocated; it is copied
                // to a managed array before FreeContextBuffer releases it.
                Interop.SecurityBuffer[] outBuffer = SecBufferList.Decode(InDataPtr);
                if (outBuffer.Length > 0 && outBuffer[0].cbBuffer > 0 && outBuffer[0].pvBuffer != IntPtr.Zero)
                {
                    byte[] outByte = new byte[outBuffer[0].cbBuffer];
                    Marshal.Copy(outBuffer[0].pvBuffer, outByte, 0, (int)outBuffer[0].cbBuffer);

                    Interop.FreeContextBuffer(outBuffer[0].pvBuffer);

                    return outByte;
                }
                else
                {
                    // An empty token is reported as an IncompleteCredentials Win32Exception.
                    m_owner.SmtpPerformanceLogger.Log("Incomplete credentials");
                    throw new System.ComponentModel.Win32Exception((int)Interop.SecurityStatus.IncompleteCredentials);
                }
            }
            finally
            {
                // Frees the descriptor and its buffer array on every path; the token memory itself
                // was already released with FreeContextBuffer.
                if (InDataPtr != IntPtr.Zero)
                {
                    m_owner.SmtpPerformanceLogger.Log("SecBufferList.FreeSecBufferDescPtr");
                    SecBufferList.FreeSecBufferDescPtr(ref InDataPtr);
                    InDataPtr = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Get the maximum message length that can be passed to Encrypt.
        /// </summary>
        /// <returns>Returns the maximum message length for encryption</returns>
        public int GetHeaderMessageMaxLength()
        {
            // Needs the established context; the header, trailer and maximum message sizes are
            // stored in m_SecStreamSizes for Encrypt.
            int status = Interop.QueryContextAttributesW(
                    ref _contextHandle,
                    Interop.SECPKG_ATTR_STREAM_SIZES,
                    ref m_SecStreamSizes);

            if (status < 0)
            {
                // A negative status is thrown as its Win32 code and nothing is returned.
                throw new System.ComponentModel.Win32Exception(status);
            }

            // Returns the same bound Encrypt enforces; if cbMaximumMessage were 16384 the result
            // would be 16383.
            return (int)m_SecStreamSizes.cbMaximumMessage - 1;
        }

        /// <summary>
        /// Encrypt the plain bytes with the established ssl connection.
        /// </summary>
        /// <param name="input">The plaint bytes to encrypt </param>
        /// <param name="offset">The position to start encrypting in the input buffer.</param>
        /// <param name="size">The number of bytes to encrypt.</param>
        /// <returns>Returns the encrypted record (header, data and trailer)</returns>
        /// <remarks>Exception is thrown if any error occurs.</remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">Raised on operation failure.</exception>
        public byte[] Encrypt(byte[] input, int offset, int size)
        {
            nint InPtrData = IntPtr.Zero;
            System.IntPtr ptrSec = IntPtr.Zero;

            try
            {
                // A size above cbMaximumMessage - 1 throws ArgumentOutOfRangeException, so callers
                // split plaintext into chunks no larger than GetHeaderMessageMaxLength().
                int encryptSize = size;
                if (encryptSize > (m_SecStreamSizes.cbMaximumMessage - 1))
                {
                    throw new ArgumentOutOfRangeException("input");
                }
                // One native block holds header, maximum message and trailer; the plaintext goes
                // right after the header so Schannel encrypts it in place and writes the header
                // and trailer around it.
                ptrSec = Marshal.AllocHGlobal(
                        (int)m_SecStreamSizes.cbHeader +
                        (int)m_SecStreamSizes.cbMaximumMessage +
                        (int)m_SecStreamSizes.cbTrailer);

                IntPtr messagePointer = new IntPtr(ptrSec.ToInt64() + m_SecStreamSizes.cbHeader);
                Marshal.Copy(input, offset, messagePointer, encryptSize);

                SecBufferList SecBufferList = new SecBufferList();
                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = m_SecStreamSizes.cbHeader,
                    BufferType = (uint)Interop.SecurityBufferType.StreamHeader,
                    pvBuffer = ptrSec
                });

                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = (uint)encryptSize,
                    BufferType = (uint)Interop.SecurityBufferType.Data,
                    pvBuffer = messagePointer
                });

                // The trailer sits right after the actual data, not after the maximum message, so
                // header, data and trailer are contiguous. With header 5, size 100 and trailer 36,
                // the data starts at offset 5 and the trailer at 105.
                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = m_SecStreamSizes.cbTrailer,
                    BufferType = (uint)Interop.SecurityBufferType.StreamTrailer,
                    pvBuffer = new IntPtr(messagePointer.ToInt64() + encryptSize)
                });

                // A final Empty buffer completes the four-entry layout passed to EncryptMessage.
                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = 0,
                    BufferType = (uint)Interop.SecurityBufferType.Empty,
                    pvBuffer = IntPtr.Zero
                });


                InPtrData = SecBufferList.ToPtr(Interop.SecurityBufferDescriptor.SECBUFFER_VERSION);

                int status = 0;
                try
                {
                    // Uses EncryptMessage until it throws once; then m_isVersion2 is set for good
                    // and the call is retried with EncryptMessage2. If EncryptMessage2 itself
                    // throws, the exception is rethrown.
                    status = (this.m_isVersion2) ? Interop.EncryptMessage2(
                        ref _contextHandle,
                        0,
                        InPtrData,
                        0) : Interop.EncryptMessage(
                        ref _contextHandle,
                        0,
                        InPtrData,
                        0);
                }
                catch (Exception)
                {
                    if (this.m_isVersion2)
                    {
                        throw;
                    }

                    this.m_isVersion2 = true;

                    status = Interop.EncryptMessage2(
                        ref _contextHandle,
                        0,
                        InPtrData,
                        0);
                }

                // A negative status is thrown as its Win32 code; the finally block still frees the
                // native memory.
                if (status < 0)
                {
                    throw new System.ComponentModel.Win32Exception(status);
                }

                // The descriptor is read back for the sizes Schannel wrote; because the three
                // parts are contiguous the record is copied from the start of ptrSec, e.g. 5 + 100
                // + 36 = 141 bytes.
                Interop.SecurityBuffer[] sbuffer = SecBufferList.Decode(InPtrData);

                int result_size = (int)(sbuffer[0].cbBuffer + sbuffer[1].cbBuffer + sbuffer[2].cbBuffer);

                byte[] result = new byte[result_size];

                Marshal.Copy(ptrSec, result, 0, result_size);

                return result;
            }
            finally
            {
                // Frees the record block and the descriptor with its buffer array on every path,
                // including the size check's exception.
                if (ptrSec != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrSec);
                }

                if (InPtrData != IntPtr.Zero)
                {
                    SecBufferList.FreeSecBufferDescPtr(ref InPtrData);
                }
            }
        }

        /// <summary>
        /// Decrypt the encrypted bytes with the established ssl connection.
        /// </summary>
        /// <param name="input">encrypted bytes</param>
        /// <param name="offset">The position to start decrypting in the input buffer.</param>
        /// <param name="size">The number of bytes to decrypt.</param>
        /// <param name="isContinue">Set to true when the server requested renegotiation and the handshake loop was run again.</param>
        /// <returns>plain bytes</returns>
        /// <remarks>Exception is thrown if any error occurs.</remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">Raised on operation failure.</exception>
        public byte[] Decrypt(byte[] input, int offset, int size, ref bool isContinue)
        {
            // Reset first so a caller sees true only when this call ran the renegotiation
            // handshake.
            isContinue = false;

            nint InPtrData = IntPtr.Zero;
            nint ptrmessage = IntPtr.Zero;
            try
            {
                // The ciphertext is copied to a native block that Schannel decrypts in place.
                ptrmessage = Marshal.AllocHGlobal(size + 1);

                Marshal.Copy(input, offset, ptrmessage, size);

                SecBufferList SecBufferList = new SecBufferList();

                // One Data buffer with the ciphertext plus three Empty buffers that Schannel can
                // turn into header, data, trailer and Extra entries.
                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = (uint)size,
                    BufferType = (uint)Interop.SecurityBufferType.Data,
                    pvBuffer = ptrmessage
                });

                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = 0,
                    BufferType = (uint)Interop.SecurityBufferType.Empty,
                    pvBuffer = IntPtr.Zero
                });

                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = 0,
                    BufferType = (uint)Interop.SecurityBufferType.Empty,
                    pvBuffer = IntPtr.Zero
                });

                SecBufferList.Add(new Interop.SecurityBuffer
                {
                    cbBuffer = 0,
                    BufferType = (uint)Interop.SecurityBufferType.Empty,
                    pvBuffer = IntPtr.Zero
                });

                InPtrData = SecBufferList.ToPtr(Interop.SecurityBufferDescriptor.SECBUFFER_VERSION);

                uint qop = 0;
                int status = 0;
                try
                {
                    // Same switch as in Encrypt, and the m_isVersion2 flag is shared, so a switch
                    // made by either method applies to both.
                    status = (!this.m_isVersion2) ? Interop.DecryptMessage(
                        ref _contextHandle,
                        InPtrData,
                        0,
                        ref qop) : Interop.DecryptMessage2(
                        ref _contextHandle,
                        InPtrData,
                        0,
                        ref qop);
                }
                catch (Exception)
                {
                    if (this.m_isVersion2)
                    {
                        throw;
                    }

                    this.m_isVersion2 = true;

                    status = Interop.DecryptMessage2(
                        ref _contextHandle,
                        InPtrData,
                        0,
                        ref qop);
                }

                // An incomplete record returns null and nothing is kept, so the same bytes plus
                // more must be passed again.
                if (status == (int)Interop.SecurityStatus.IncompleteMessage)
                {
                    return null;
                }
                else if (status != (int)Interop.SecurityStatus.OK &&
                    status != (int)Interop.SecurityStatus.Renegotiate &&
                    status != (int)Interop.SecurityStatus.ContextExpired)
                {
                    // Besides OK, Renegotiate and ContextExpired go on to read the buffers; every
                    // other status is thrown as its Win32 code.
                    throw new System.ComponentModel.Win32Exception(status);
                }

                byte[] pdata = null;
                byte[] pExtra = null;

                // The first non-empty Data buffer is the plaintext and the first non-empty Extra
                // buffer is leftover ciphertext; both are copied to managed arrays because
                // ptrmessage is freed in the finally block.
                Interop.SecurityBuffer[] decrypt_bufs = SecBufferList.Decode(InPtrData);
                foreach (Interop.SecurityBuffer sec_buf in decrypt_bufs)
                {
                    if (pdata == null && sec_buf.BufferType == (uint)Interop.SecurityBufferType.Data &&
                        sec_buf.cbBuffer > 0 && sec_buf.pvBuffer != IntPtr.Zero)
                    {
                        pdata = new byte[sec_buf.cbBuffer];
                        Marshal.Copy(sec_buf.pvBuffer, pdata, 0, pdata.Length);
                    }
                    else if (pExtra == null && sec_buf.BufferType == (uint)Interop.SecurityBufferType.Extra &&
                        sec_buf.cbBuffer > 0 && sec_buf.pvBuffer != IntPtr.Zero)
                    {
                        pExtra = new byte[sec_buf.cbBuffer];
                        Marshal.Copy(sec_buf.pvBuffer, pExtra, 0, pExtra.Length);
                    }
                }

                //   In case of renegotiate, continue client side handshake loop
                if (status == (int)Interop.SecurityStatus.Renegotiate)
                {
                    // Leftover ciphertext is handed to the handshake loop as its first input; the
                    // loop then exchanges data through the channel until the new handshake
                    // finishes, and this call returns null with isContinue set to true.
                    DoHandshakeLoop(pExtra);

                    isContinue = true;

                    return null;
                }
                else
                {
                    // Leftover ciphertext is appended to m_Extra rather than returned, so hasExtra
                    // tells the caller to decrypt it next.
                    if (pExtra != null)
                    {
                        this.m_Extra = XBufferSSPI.Append(this.m_Extra, pExtra, 0, pExtra.Length);
                    }

                    // Null when no non-empty Data buffer was found.
                    return pdata;
                }
            }
            finally
            {
                // Frees the ciphertext block and the descriptor with its buffer array on every
                // path, including the renegotiation branch.
                if (ptrmessage != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrmessage);
                }
                if (InPtrData != IntPtr.Zero)
                {
                    SecBufferList.FreeSecBufferDescPtr(ref InPtrData);
                }
            }
        }

        /// <summary>
        /// Free the context and credentials handles and the allocated memory.
        /// </summary>  
        public void ClearHandle()
        {
            // Frees the native block shared by the credentials and context calls.
            if (_sspiio != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_sspiio);

                _sspiio = IntPtr.Zero;
            }

            // Each handle is released only if its flag shows it was obtained, and each flag is
            // cleared so a second ClearHandle call does nothing more.
            if (m_contextHandleAllocated)
            {
                Interop.DeleteSecurityContext(ref _contextHandle);
                m_contextHandleAllocated = false;
            }

            if (m_credentialsHandleAllocated)
            {
                Interop.FreeCredentialsHandle(ref _credentialsHandle);
                m_credentialsHandleAllocated = false;
            }
        }
    }
}
