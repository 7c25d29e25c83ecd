/*
 * Runs a client-side TLS session over an SmtpStream through the Windows SSPI Schannel package.
 * Login or LegacyLogin acquires an outbound credentials handle. StartSession then builds the first
 * context token, writes it, and drives Handshake until the context is established or a failure
 * status is thrown. After that, GetMaxMessageSize fills the stream sizes that Encrypt needs,
 * Encrypt turns plaintext into one TLS record, and Decrypt unwraps records, re-entering Handshake
 * when the server renegotiates. Ciphertext that arrives past the end of a handshake message or
 * record is kept in the shared extraData buffer, and Reset releases the native memory and handles.
 */
using System;
using System.Runtime.InteropServices;

namespace EASendMail
{
    /// <summary>
    /// Holds the native credential and context handles for one connection plus an unmanaged expiry
    /// buffer, so calls must run in the order login, StartSession, GetMaxMessageSize, Encrypt or
    /// Decrypt, and finally Reset.
    /// </summary>
    internal sealed class SSPIAuthentication
    {
        /// <summary>
        /// Outbound Schannel credentials from AcquireCredentialsHandle; Reset releases them only
        /// when credentialsAcquired is true.
        /// </summary>
        private SecurityDll.SecurityHandle credentialsHandle;
        /// <summary>
        /// Context created by SessionMsg and then updated in place by every
        /// InitializeSecurityContext call in Handshake; Encrypt, Decrypt and the stream-size query
        /// all use it.
        /// </summary>
        private SecurityDll.SecurityHandle contextHandle;
        /// <summary>
        /// These two flags record which native handles exist, so Reset frees each one only after it
        /// was created; both login methods clear them before acquiring.
        /// </summary>
        private bool credentialsAcquired = false;
        private bool contextCreated = false;
        /// <summary>
        /// Unmanaged block sized for two TimeStamp structures, passed as the expiry output to every
        /// SSPI call; the login methods allocate it and Reset frees it.
        /// </summary>
        private IntPtr expiryBuffer = IntPtr.Zero;
        /// <summary>
        /// Passed only to the first InitializeSecurityContext call in SessionMsg; later handshake
        /// calls pass IntPtr.Zero instead.
        /// </summary>
        private string targetName = "";
        /// <summary>
        /// Ciphertext bytes received beyond the current handshake message or record, kept so they
        /// can be processed as the start of the next record.
        /// </summary>
        private StreamBuffer extraData = new StreamBuffer();
        private SmtpStream stream;
        private SmtpClient smtpClient;
        /// <summary>
        /// Header, trailer and maximum message sizes of the context; only GetMaxMessageSize fills
        /// it, and Encrypt sizes its native block from these values.
        /// </summary>
        private SecurityDll.SecPkgContext_StreamSizes streamSizes;

        /// <summary>
        /// Acquires outbound Schannel credentials, first with the SCH_CREDENTIALS structure and, if
        /// that call fails, again with the SCHANNEL_CRED structure built from the same certificate
        /// array. SCH_CRED_NO_DEFAULT_CREDS stops Schannel from choosing a client certificate by
        /// itself. Throws Win32Exception carrying the status of the last attempt.
        /// </summary>
        public void Login(IntPtr certificateContext, string targetName, SmtpStream stream, SmtpClient client)
        {
            smtpClient = client;
            int result;

            this.stream = stream;

            this.targetName = targetName;

            // Every later SSPI call writes its expiry here, so this block must stay allocated for
            // the whole session until Reset.
            expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecurityDll.TimeStamp)) * 2);

            credentialsAcquired = false;

            contextCreated = false;

            SecurityDll.SCHANNEL_CRED schannelCred = new SecurityDll.SCHANNEL_CRED();

            // With no certificate, cCreds stays 0 and paCred stays IntPtr.Zero, so no client
            // certificate is offered.
            if (certificateContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, certificateContext);
            }

            schannelCred.dwVersion = SecurityDll.SCHANNEL_CRED_VERSION;
            schannelCred.cSupportedAlgs = 0;
            schannelCred.cMappers = 0;
            schannelCred.aphMappers = IntPtr.Zero;
            schannelCred.dwFlags = SecurityDll.SCH_CRED_NO_DEFAULT_CREDS;

            // Both structures point at the same paCred array, so it must stay allocated until both
            // AcquireCredentialsHandle attempts have returned.
            SecurityDll.SCH_CREDENTIALS schCredentials = new SecurityDll.SCH_CREDENTIALS();
            schCredentials.dwVersion = SecurityDll.SCH_CREDENTIALS_VERSION;
            schCredentials.dwFlags = SecurityDll.SCH_CRED_NO_DEFAULT_CREDS;
            schCredentials.cCreds = schannelCred.cCreds;
            schCredentials.paCred = schannelCred.paCred;

            result = SecurityDll.AcquireCredentialsHandle(null, SecurityDll.UNISP_NAME, SecurityDll.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schCredentials, IntPtr.Zero, IntPtr.Zero, ref credentialsHandle, expiryBuffer);

            // Any failure status from the first structure, not only an unsupported one, triggers
            // the retry with SCHANNEL_CRED.
            if (result != (int)SecurityDll.SEC_E_OK)
            {
                result = SecurityDll.AcquireCredentialsHandle(null, SecurityDll.UNISP_NAME, SecurityDll.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref credentialsHandle, expiryBuffer);
            }

            // The one-entry pointer array is freed right after the acquire attempts, whether they
            // succeeded or failed.
            if (certificateContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (result != (int)SecurityDll.SEC_E_OK)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }

            // Set only after success, so a thrown exception leaves Reset with no credentials
            // handle to release.
            credentialsAcquired = true;
        }

        /// <summary>
        /// Same steps as Login, but acquires credentials only with the SCHANNEL_CRED structure and
        /// never tries SCH_CREDENTIALS.
        /// </summary>
        public void LegacyLogin(IntPtr certificateContext, string targetName, SmtpStream stream, SmtpClient client)
        {
            smtpClient = client;
            int result;

            this.stream = stream;

            this.targetName = targetName;

            expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecurityDll.TimeStamp)) * 2);

            credentialsAcquired = false;

            contextCreated = false;

            SecurityDll.SCHANNEL_CRED schannelCred = new SecurityDll.SCHANNEL_CRED();

            if (certificateContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, certificateContext);
            }

            schannelCred.dwVersion = SecurityDll.SCHANNEL_CRED_VERSION;
            schannelCred.cSupportedAlgs = 0;
            schannelCred.cMappers = 0;
            schannelCred.aphMappers = IntPtr.Zero;
            schannelCred.dwFlags = SecurityDll.SCH_CRED_NO_DEFAULT_CREDS;

            result = SecurityDll.AcquireCredentialsHandle(null, SecurityDll.UNISP_NAME, SecurityDll.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref credentialsHandle, expiryBuffer);

            if (certificateContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (result != (int)SecurityDll.SEC_E_OK)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }

            credentialsAcquired = true;
        }

        /// <summary>
        /// Starts the TLS handshake. SessionMsg creates the context and returns the first token,
        /// which is written to the server before Handshake reads the reply. A successful login must
        /// come first, because both steps use credentialsHandle and expiryBuffer.
        /// </summary>
        public void StartSession()
        {
            byte[] authenData = SessionMsg();
            stream.Write(authenData, 0, authenData.Length);
            smtpClient.DebugLogger.AddString(StringTable.Get(135));
            // Null means no bytes are buffered yet, so Handshake begins by reading from the
            // stream.
            Handshake(null);
        }

        /// <summary>
        /// Calls InitializeSecurityContext on tokens read from the stream until it returns SEC_E_OK
        /// or a failure. Each pass copies the received bytes into fresh native memory and passes
        /// them as a TOKEN buffer, followed by an EMPTY buffer that Schannel may turn into
        /// SECBUFFER_EXTRA. Any output token is written to the server. The extra argument seeds the
        /// buffer with bytes left over from Decrypt during renegotiation.
        /// </summary>
        private void Handshake(byte[] extra)
        {
            // Bytes build up in buffer across passes while a message is incomplete; each read
            // starts at offset received and never asks past bufferSize.
            const int bufferSize = 131072;
            byte[] buffer = new byte[bufferSize + 1];
            IntPtr outputDesc = IntPtr.Zero;
            IntPtr inputDesc = IntPtr.Zero;
            IntPtr inputData = IntPtr.Zero;

            try
            {
                int received = 0;
                // Seeded with CONTINUE_NEEDED so the loop body runs at least once.
                int result = (int)SecurityDll.SEC_I_CONTINUE_NEEDED;

                if (extra != null && extra.Length != 0)
                {
                    Buffer.BlockCopy(extra, 0, buffer, 0, extra.Length);
                    received = extra.Length;
                }

                while (result == (int)SecurityDll.SEC_I_CONTINUE_NEEDED || result == (int)SecurityDll.SEC_E_INCOMPLETE_MESSAGE || result == (int)SecurityDll.SEC_I_INCOMPLETE_CREDENTIALS)
                {
                    // A read happens when nothing is buffered, or when Schannel needs more of a
                    // partial message, in which case new bytes are appended after the existing
                    // ones. After SEC_I_INCOMPLETE_CREDENTIALS, received is non-zero, so the same
                    // input is submitted again without a read.
                    if (received == 0 || result == (int)SecurityDll.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        int bytesRead = stream.Read(buffer, received, bufferSize - received);
                        if (bytesRead <= 0)
                        {
                            throw new System.IO.IOException("The connection was closed during the handshake.");
                        }
                        received += bytesRead;
                        smtpClient.DebugLogger.AddString(string.Format(StringTable.Get(202), received));
                    }

                    // Native copies and descriptors from the previous pass are released before new
                    // ones are built, so only one set is live at a time and the finally block
                    // frees just the last set.
                    if (inputData != IntPtr.Zero)
                    {
                        smtpClient.DebugLogger.AddString(StringTable.Get(251));
                        Marshal.FreeHGlobal(inputData);
                        inputData = IntPtr.Zero;
                    }

                    smtpClient.DebugLogger.AddString(StringTable.Get(25));
                    inputData = Marshal.AllocHGlobal(received);
                    Marshal.Copy(buffer, 0, inputData, received);

                    if (inputDesc != IntPtr.Zero)
                    {
                        smtpClient.DebugLogger.AddString(StringTable.Get(34));
                        SecBufferList.Free(ref inputDesc);
                    }

                    if (outputDesc != IntPtr.Zero)
                    {
                        smtpClient.DebugLogger.AddString(StringTable.Get(80));
                        SecBufferList.Free(ref outputDesc);
                    }

                    // The second, EMPTY buffer is where Schannel reports unconsumed trailing input
                    // as SECBUFFER_EXTRA, which is read back after the call.
                    SecBufferList inputBuffers = new SecBufferList();
                    inputBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_TOKEN, cbBuffer = (uint)received, pvBuffer = inputData });
                    inputBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                    smtpClient.DebugLogger.AddString(StringTable.Get(897));
                    inputDesc = inputBuffers.ToUnmanaged(SecurityDll.SECBUFFER_VERSION);

                    // ISC_REQ_ALLOCATE_MEMORY makes SSPI allocate the output token, which is why
                    // it is freed with FreeContextBuffer. ISC_REQ_STREAM selects stream mode,
                    // matching the header, data and trailer buffers used by Encrypt and Decrypt.
                    uint contextAttributes =
                            SecurityDll.ISC_REQ_SEQUENCE_DETECT |
                            SecurityDll.ISC_REQ_REPLAY_DETECT |
                            SecurityDll.ISC_REQ_CONFIDENTIALITY |
                            SecurityDll.ISC_RET_EXTENDED_ERROR |
                            SecurityDll.ISC_REQ_ALLOCATE_MEMORY |
                            SecurityDll.ISC_REQ_STREAM;

                    SecBufferList outputBuffers = new SecBufferList();
                    outputBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_TOKEN, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                    smtpClient.DebugLogger.AddString(StringTable.Get(979));
                    outputDesc = outputBuffers.ToUnmanaged(SecurityDll.SECBUFFER_VERSION);

                    smtpClient.DebugLogger.AddString(StringTable.Get(945));
                    uint outAttributes = 0;

                    // The existing context is passed as both input and output, so Schannel updates
                    // contextHandle in place; the target name is IntPtr.Zero because SessionMsg
                    // already supplied it.
                    result = SecurityDll.InitializeSecurityContext(ref credentialsHandle, ref contextHandle, IntPtr.Zero, contextAttributes, 0, SecurityDll.SECURITY_NATIVE_DREP, inputDesc, 0, ref contextHandle, outputDesc, ref outAttributes, expiryBuffer);
                    smtpClient.DebugLogger.AddString(string.Format(StringTable.Get(796), result));

                    // A token is sent on success and on CONTINUE_NEEDED. It is also sent on a
                    // failure that returns the extended-error flag, so the error token reaches the
                    // server before the throw below.
                    if (result == (int)SecurityDll.SEC_E_OK || result == (int)SecurityDll.SEC_I_CONTINUE_NEEDED || (result < 0 && (outAttributes & SecurityDll.ISC_RET_EXTENDED_ERROR) != 0))
                    {
                        smtpClient.DebugLogger.AddString(StringTable.Get(1009));
                        SecurityDll.SecBuffer[] outputSecurityToken = SecBufferList.GetBuffers(outputDesc);
                        smtpClient.DebugLogger.AddString(StringTable.Get(928));

                        // With ALLOCATE_MEMORY, a null or zero-length token means there is nothing
                        // to send on this pass.
                        if (outputSecurityToken.Length > 0 && outputSecurityToken[0].pvBuffer != IntPtr.Zero && outputSecurityToken[0].cbBuffer > 0)
                        {
                            byte[] authenData = new byte[outputSecurityToken[0].cbBuffer];
                            Marshal.Copy(outputSecurityToken[0].pvBuffer, authenData, 0, authenData.Length);
                            smtpClient.DebugLogger.AddString(StringTable.Get(818));
                            // The token is copied to managed memory first because the native block
                            // is freed before the write.
                            SecurityDll.FreeContextBuffer(outputSecurityToken[0].pvBuffer);
                            smtpClient.DebugLogger.AddString(StringTable.Get(872));
                            stream.Write(authenData, 0, authenData.Length);
                        }

                        smtpClient.DebugLogger.AddString(StringTable.Get(870));
                    }

                    // Returns to the top to read more bytes and append them; received is kept so
                    // the whole partial message is submitted again.
                    if (result == (int)SecurityDll.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        smtpClient.DebugLogger.AddString(StringTable.Get(885));
                        continue;
                    }

                    // Handshake finished. Bytes after the final handshake message already belong
                    // to the record layer, so they are saved in extraData rather than dropped.
                    if (result == (int)SecurityDll.SEC_E_OK)
                    {
                        smtpClient.DebugLogger.AddString(StringTable.Get(678));
                        SecurityDll.SecBuffer[] inputSecurityToken = SecBufferList.GetBuffers(inputDesc);
                        smtpClient.DebugLogger.AddString(StringTable.Get(706));

                        if (inputSecurityToken.Length > 1 && inputSecurityToken[1].BufferType == SecurityDll.SECBUFFER_EXTRA && inputSecurityToken[1].cbBuffer > 0)
                        {
                            smtpClient.DebugLogger.AddString(StringTable.Get(720));
                            byte[] extraBytes = new byte[inputSecurityToken[1].cbBuffer];
                            // EXTRA bytes are the tail of the input: with received 1500 and an
                            // extra size of 300, bytes 1200 to 1499 are copied.
                            Buffer.BlockCopy(buffer, received - (int)inputSecurityToken[1].cbBuffer, extraBytes, 0, extraBytes.Length);
                            extraData = (StreamBuffer)extraBytes;
                            smtpClient.DebugLogger.AddString(StringTable.Get(526));
                            return;
                        }

                        smtpClient.DebugLogger.AddString(StringTable.Get(528));
                        // No leftover input, so any stale bytes from earlier are discarded.
                        extraData.Clear();
                        return;
                    }

                    // Remaining negative statuses are failures; SEC_E_INCOMPLETE_MESSAGE was
                    // handled above and never reaches this throw.
                    if (result < 0)
                    {
                        throw new System.ComponentModel.Win32Exception(result);
                    }

                    // Changed to CONTINUE_NEEDED so the loop condition still holds and the same
                    // buffered input is submitted again.
                    if (result == (int)SecurityDll.SEC_I_INCOMPLETE_CREDENTIALS)
                    {
                        result = (int)SecurityDll.SEC_I_CONTINUE_NEEDED;
                        smtpClient.DebugLogger.AddString(StringTable.Get(549));
                        continue;
                    }

                    // At this point the status is CONTINUE_NEEDED: any output token has been
                    // written, and the next server message is awaited.
                    smtpClient.DebugLogger.AddString(StringTable.Get(528));
                    extraData.Clear();
                    smtpClient.DebugLogger.AddString(StringTable.Get(597));
                    SecurityDll.SecBuffer[] remainingSecurityToken = SecBufferList.GetBuffers(inputDesc);
                    smtpClient.DebugLogger.AddString(StringTable.Get(706));

                    // If one read held more than one server message, the unconsumed tail moves to
                    // the start of buffer and is processed next pass without a read; for example,
                    // received 900 with 400 extra leaves received at 400.
                    if (remainingSecurityToken.Length > 1 && remainingSecurityToken[1].BufferType == SecurityDll.SECBUFFER_EXTRA && remainingSecurityToken[1].cbBuffer > 0)
                    {
                        smtpClient.DebugLogger.AddString(StringTable.Get(627));
                        byte[] leftover = new byte[remainingSecurityToken[1].cbBuffer];
                        Buffer.BlockCopy(buffer, received - (int)remainingSecurityToken[1].cbBuffer, leftover, 0, leftover.Length);
                        received = leftover.Length;
                        Buffer.BlockCopy(leftover, 0, buffer, 0, received);
                        smtpClient.DebugLogger.AddString(StringTable.Get(1439));
                        continue;
                    }

                    // All input was consumed, so zero forces a read at the top of the next pass.
                    received = 0;
                }
            }
            finally
            {
                // Frees whatever native copies and descriptors the last pass left, on both normal
                // exit and exception.
                if (inputData != IntPtr.Zero)
                {
                    smtpClient.DebugLogger.AddString(StringTable.Get(1461));
                    Marshal.FreeHGlobal(inputData);
                    smtpClient.DebugLogger.AddString(StringTable.Get(1499));
                }

                if (inputDesc != IntPtr.Zero)
                {
                    smtpClient.DebugLogger.AddString(StringTable.Get(1512));
                    SecBufferList.Free(ref inputDesc);
                    smtpClient.DebugLogger.AddString(StringTable.Get(1499));
                }

                if (outputDesc != IntPtr.Zero)
                {
                    smtpClient.DebugLogger.AddString(StringTable.Get(1530));
                    SecBufferList.Free(ref outputDesc);
                    smtpClient.DebugLogger.AddString(StringTable.Get(1499));
                }
            }
        }

        /// <summary>
        /// True when ciphertext left over from the handshake or from Decrypt is waiting to be
        /// processed.
        /// </summary>
        public bool IsInMessage
        {
            get { return extraData.Count > 0;  }
        }
        /// <summary>
        /// Leftover ciphertext held in extraData, returned through the buffer's Message property.
        /// </summary>
        public byte[] Message
        {
            get
            {
                return extraData.Message;
            }
        }
        /// <summary>
        /// Empties the leftover-byte buffer held in extraData.
        /// </summary>
        public void ClearInMessage()
        {
            extraData.Clear();
        }


        /// <summary>
        /// Makes the first InitializeSecurityContext call with no input and no existing context,
        /// passing targetName, and returns the first handshake token as managed bytes. Any status
        /// other than SEC_I_CONTINUE_NEEDED throws, and so does an empty token, using the
        /// SEC_I_INCOMPLETE_CREDENTIALS code.
        /// </summary>
        private byte[] SessionMsg()
        {
            IntPtr outputDesc = IntPtr.Zero;
            try
            {
                SecBufferList outputBuffers = new SecBufferList();
                SecurityDll.SecBuffer outputBuffer = new SecurityDll.SecBuffer() { cbBuffer = 0, BufferType = SecurityDll.SECBUFFER_TOKEN, pvBuffer = IntPtr.Zero };
                outputBuffers.Add(outputBuffer);
                outputDesc = outputBuffers.ToUnmanaged(SecurityDll.SECBUFFER_VERSION);

                uint contextAttributes = SecurityDll.ISC_REQ_SEQUENCE_DETECT | SecurityDll.ISC_REQ_REPLAY_DETECT | SecurityDll.ISC_REQ_CONFIDENTIALITY | SecurityDll.ISC_RET_EXTENDED_ERROR | SecurityDll.ISC_REQ_ALLOCATE_MEMORY | SecurityDll.ISC_REQ_STREAM;

                smtpClient.DebugLogger.AddString(StringTable.Get(1067));

                uint outAttributes = 0;

                int result = SecurityDll.InitializeSecurityContext(ref credentialsHandle, IntPtr.Zero, targetName, contextAttributes, 0, SecurityDll.SECURITY_NATIVE_DREP, IntPtr.Zero, 0, ref contextHandle, outputDesc, ref outAttributes, expiryBuffer);

                if (result != (int)SecurityDll.SEC_I_CONTINUE_NEEDED)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                // Set as soon as the context exists, before the token is checked, so Reset deletes
                // the context even if the throw below happens.
                contextCreated = true;

                smtpClient.DebugLogger.AddString(StringTable.Get(1092));

                SecurityDll.SecBuffer[] outputSecurityToken = SecBufferList.GetBuffers(outputDesc);

                if (outputSecurityToken.Length > 0 && outputSecurityToken[0].cbBuffer > 0 && outputSecurityToken[0].pvBuffer != IntPtr.Zero)
                {
                    byte[] authenData = new byte[outputSecurityToken[0].cbBuffer];
                    Marshal.Copy(outputSecurityToken[0].pvBuffer, authenData, 0, (int)outputSecurityToken[0].cbBuffer);
                    // Freed with FreeContextBuffer because SSPI allocated it under
                    // ISC_REQ_ALLOCATE_MEMORY.
                    SecurityDll.FreeContextBuffer(outputSecurityToken[0].pvBuffer);
                    return authenData;
                }

                smtpClient.DebugLogger.AddString(StringTable.Get(1936));
                throw new System.ComponentModel.Win32Exception((int)SecurityDll.SEC_I_INCOMPLETE_CREDENTIALS);
            }
            finally
            {
                // Only the descriptor is freed here; the token block inside it was already freed
                // above when present.
                if (outputDesc != IntPtr.Zero)
                {
                    smtpClient.DebugLogger.AddString(StringTable.Get(1977));
                    SecBufferList.Free(ref outputDesc);
                    outputDesc = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Queries the stream sizes of the established context into streamSizes and returns the
        /// largest plaintext Encrypt accepts, one less than cbMaximumMessage; for example, 16384
        /// gives 16383. Must run after the handshake and before Encrypt, since it is the only place
        /// streamSizes is filled.
        /// </summary>
        public int GetMaxMessageSize()
        {
            int result = SecurityDll.QueryContextAttributes(ref contextHandle, SecurityDll.SECPKG_ATTR_STREAM_SIZES, ref streamSizes);
            if (result < 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }

            return (int)streamSizes.cbMaximumMessage - 1;
        }

        /// <summary>
        /// Encrypts size bytes of inbuf, starting at startIndex, into one record laid out as
        /// header, data and trailer in a single native block. The plaintext is placed after
        /// cbHeader bytes and the trailer buffer begins right after the data. An EMPTY buffer
        /// completes the four buffers passed to EncryptMessage.
        /// </summary>
        public byte[] Encrypt(byte[] inbuf, int startIndex, int size)
        {
            IntPtr buffDesc = IntPtr.Zero;
            IntPtr pbuffer = IntPtr.Zero;
            try
            {
                int cApsz = size;
                // Rejects plaintext larger than GetMaxMessageSize reports, so the data and trailer
                // always fit inside the allocated block.
                if (cApsz > (long)(streamSizes.cbMaximumMessage - 1u))
                {
                    throw new System.ArgumentOutOfRangeException(StringTable.Get(2019));
                }
                // For example, header 5, maximum 16384 and trailer 36 allocate 16425 bytes, with
                // the data starting at offset 5.
                pbuffer = Marshal.AllocHGlobal((int)(streamSizes.cbHeader + streamSizes.cbMaximumMessage + streamSizes.cbTrailer));
                IntPtr appData = new IntPtr(pbuffer.ToInt64() + (int)streamSizes.cbHeader);

                Marshal.Copy(inbuf, startIndex, appData, cApsz);

                SecBufferList wrapBuffers = new SecBufferList();
                wrapBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_STREAM_HEADER, cbBuffer = streamSizes.cbHeader, pvBuffer = pbuffer });
                wrapBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_DATA, cbBuffer = (uint)cApsz, pvBuffer = appData });
                wrapBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_STREAM_TRAILER, cbBuffer = streamSizes.cbTrailer, pvBuffer = new IntPtr(appData.ToInt64() + cApsz) });
                wrapBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                buffDesc = wrapBuffers.ToUnmanaged(SecurityDll.SECBUFFER_VERSION);

                int result = SecurityDll.EncryptMessage(ref contextHandle, 0, buffDesc, 0);
                if (result < 0)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                SecurityDll.SecBuffer[] wrappedBuffers = SecBufferList.GetBuffers(buffDesc);

                // Uses the lengths EncryptMessage wrote back, which may differ from those passed
                // in. Because the trailer sits directly after the data, the three parts are
                // contiguous and one copy from pbuffer covers them.
                int totalLength = (int)(wrappedBuffers[0].cbBuffer + wrappedBuffers[1].cbBuffer + wrappedBuffers[2].cbBuffer);
                byte[] outbuf = new byte[totalLength];
                Marshal.Copy(pbuffer, outbuf, 0, totalLength);
                return outbuf;
            }
            finally
            {
                // Both the native block and the descriptor are released on success and on
                // exceptions.
                if (pbuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbuffer);
                }

                if (buffDesc != IntPtr.Zero)
                {
                    SecBufferList.Free(ref buffDesc);
                }
            }

        }

        /// <summary>
        /// Decrypts one record from txLens bytes of wrappedData at start, working on a native copy,
        /// and returns its plaintext or null. SEC_E_INCOMPLETE_MESSAGE returns null with complete
        /// false, meaning more bytes are needed. SEC_I_RENEGOTIATE runs Handshake on the leftover
        /// bytes and returns null with complete true. Bytes after the record are appended to
        /// extraData.
        /// </summary>
        public byte[] Decrypt(byte[] wrappedData, int start, int txLens, ref bool complete)
        {
            // Cleared on every call so that only the renegotiation path reports true.
            complete = false;
            IntPtr inputDesc = IntPtr.Zero;
            IntPtr appBuffer = IntPtr.Zero;
            try
            {
                appBuffer = Marshal.AllocHGlobal(txLens + 1);

                Marshal.Copy(wrappedData, start, appBuffer, txLens);

                SecBufferList inputBuffers = new SecBufferList();
                inputBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_DATA, cbBuffer = (uint)txLens, pvBuffer = appBuffer });
                // Three EMPTY buffers follow the DATA buffer so DecryptMessage has slots to
                // describe the header, plaintext, trailer and any extra bytes after the record.
                for (int i = 1; i <= 3; i++)
                {
                    inputBuffers.Add(new SecurityDll.SecBuffer() { BufferType = SecurityDll.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                }
                inputDesc = inputBuffers.ToUnmanaged(SecurityDll.SECBUFFER_VERSION);

                uint qualityOfProtection = 0;
                int result = SecurityDll.DecryptMessage(ref contextHandle, inputDesc, 0, ref qualityOfProtection);

                if (result == (int)SecurityDll.SEC_E_INCOMPLETE_MESSAGE)
                {
                    return null;
                }

                // SEC_I_CONTEXT_EXPIRED is accepted like success, so its buffers are scanned the
                // same way.
                if (result != (int)SecurityDll.SEC_E_OK && result != (int)SecurityDll.SEC_I_RENEGOTIATE && result != (int)SecurityDll.SEC_I_CONTEXT_EXPIRED)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                byte[] returnBuf = null;
                byte[] server = null;

                SecurityDll.SecBuffer[] decryptBuffers = SecBufferList.GetBuffers(inputDesc);

                // Takes the first non-empty DATA buffer as plaintext and the first non-empty EXTRA
                // buffer as leftover ciphertext. The DATA buffer points into appBuffer, so it is
                // copied before the finally block frees that memory.
                for (int i = 0; i < decryptBuffers.Length; i++)
                {
                    SecurityDll.SecBuffer decryptBuffer = decryptBuffers[i];

                    if (returnBuf == null)
                    {
                        if (decryptBuffer.BufferType == SecurityDll.SECBUFFER_DATA)
                        {
                            if (decryptBuffer.cbBuffer > 0 && decryptBuffer.pvBuffer != IntPtr.Zero)
                            {
                                returnBuf = new byte[decryptBuffer.cbBuffer];
                                Marshal.Copy(decryptBuffer.pvBuffer, returnBuf, 0, returnBuf.Length);
                                continue;
                            }
                        }
                    }

                    if (server == null)
                    {
                        if (decryptBuffer.BufferType == SecurityDll.SECBUFFER_EXTRA)
                        {
                            if (decryptBuffer.cbBuffer > 0 && decryptBuffer.pvBuffer != IntPtr.Zero)
                            {
                                server = new byte[decryptBuffer.cbBuffer];
                                Marshal.Copy(decryptBuffer.pvBuffer, server, 0, server.Length);
                            }
                        }
                    }
                }

                // On renegotiation the leftover bytes go straight into Handshake instead of
                // extraData, and any plaintext found in this record is not returned.
                if (result == (int)SecurityDll.SEC_I_RENEGOTIATE)
                {
                    Handshake(server);
                    complete = true;
                    return null;
                }

                if (server != null)
                {
                    // Appended rather than replaced, so bytes already waiting in extraData stay
                    // ahead of the new ones.
                    extraData = StreamBuffer.Append(extraData, server, 0, server.Length);
                }

                return returnBuf;
            }
            finally
            {
                if (appBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(appBuffer);
                }

                if (inputDesc != IntPtr.Zero)
                {
                    SecBufferList.Free(ref inputDesc);
                }
            }
        }

        /// <summary>
        /// Releases the expiry buffer, the security context and the credentials. Each step is
        /// guarded by its pointer or flag and clears it afterwards, so a second call frees nothing.
        /// </summary>
        public void Reset()
        {
            if (expiryBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(expiryBuffer);
                expiryBuffer = IntPtr.Zero;
            }
            if (contextCreated)
            {
                SecurityDll.DeleteSecurityContext(ref contextHandle);
                contextCreated = false;
            }
            if (credentialsAcquired)
            {
                SecurityDll.FreeCredentialsHandle(ref credentialsHandle);
                credentialsAcquired = false;
            }
        }
    }
}
