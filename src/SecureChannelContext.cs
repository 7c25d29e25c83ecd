/*
 * Runs a client-side TLS session over Windows Schannel (SSPI), letting an SMTP connection write
 * and read through an encrypted channel. Callers first acquire a credentials handle, then call
 * Handshake, which sends the first token and loops over server replies until the context is
 * established. Next they call GetMaximumMessageSize to fill the stream sizes, and then Encrypt and
 * Decrypt records, finishing with Release. Bytes that arrive past the end of a handshake or record
 * are kept in pendingData; Decrypt re-enters the handshake loop when the server asks to
 * renegotiate.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using EASendMail;

internal sealed class SecureChannelContext
{
    /// <summary>
    /// Unmanaged block the SSPI calls write the expiry timestamp into, sized for two
    /// SecurityInteger values; it is allocated by both acquire methods and freed only by Release.
    /// </summary>
    private IntPtr expiry = IntPtr.Zero;

    private string targetName = "";

    /// <summary>
    /// Filled by AcquireCredentialsHandle; hasCredentials records whether Release must free it.
    /// </summary>
    private SspiNative.SecHandle credentialHandle;

    /// <summary>
    /// Created by CreateInitialToken and then updated in place by each continuation call;
    /// hasContext guards its deletion in Release.
    /// </summary>
    private SspiNative.SecHandle contextHandle;

    private bool hasCredentials;

    private bool hasContext;

    private TlsTransport transport;

    private SmtpClient client;

    /// <summary>
    /// Filled only by GetMaximumMessageSize, and Encrypt sizes its buffers from it, so that method
    /// must run after the handshake and before any Encrypt call.
    /// </summary>
    private SspiNative.SecPkgContextStreamSizes streamSizes;

    /// <summary>
    /// Holds ciphertext received beyond a finished handshake or a decrypted record; it is exposed
    /// through HasPendingData and PendingData.
    /// </summary>
    private ByteBuffer pendingData = new ByteBuffer();

    public void AcquireCredentials(IntPtr certificateContext, string targetName, TlsTransport transport, SmtpClient client)
    {
      this.client = client;
      this.targetName = targetName;
      this.transport = transport;
      this.expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityInteger)) * 2);
      this.hasCredentials = false;
      this.hasContext = false;
      // The certificate context pointer is passed as a one-element unmanaged array; a zero pointer
      // leaves the count at zero, so no client certificate is offered.
      SspiNative.SchannelCred schannelCred = default(SspiNative.SchannelCred);
      if (certificateContext != IntPtr.Zero)
      {
        schannelCred.CredentialCount = 1U;
        schannelCred.Credentials = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(schannelCred.Credentials, certificateContext);
      }
      schannelCred.Version = SspiNative.SCHANNEL_CRED_VERSION;
      // SCH_CRED_NO_DEFAULT_CREDS keeps Schannel from choosing a client certificate on its own,
      // and the zero algorithm and protocol fields leave those choices to Schannel.
      schannelCred.Flags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS;
      schannelCred.SupportedAlgorithmCount = 0U;
      schannelCred.SupportedAlgorithms = IntPtr.Zero;
      schannelCred.EnabledProtocols = 0U;
      // The newer SCH_CREDENTIALS layout is tried first and shares the same certificate array as
      // schannelCred.
      SspiNative.SchCredentials schCredentials = default(SspiNative.SchCredentials);
      schCredentials.Version = SspiNative.SCH_CREDENTIALS_VERSION;
      schCredentials.Flags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS;
      schCredentials.CredentialCount = schannelCred.CredentialCount;
      schCredentials.Credentials = schannelCred.Credentials;
      int status = SspiNative.AcquireCredentialsHandleSch(null, SspiNative.UNISP_NAME, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schCredentials, IntPtr.Zero, IntPtr.Zero, ref this.credentialHandle, this.expiry);
      // If the newer layout is rejected, the same request is retried with the older SCHANNEL_CRED
      // structure, and status then reflects only that second attempt.
      if (status != (int)SspiNative.SEC_E_OK)
      {
        status = SspiNative.AcquireCredentialsHandle(null, SspiNative.UNISP_NAME, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref this.credentialHandle, this.expiry);
      }
      // The pointer array is no longer needed once the call returns, so it is freed whether or not
      // acquisition succeeded and before any exception is thrown.
      if (certificateContext != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(schannelCred.Credentials);
      }
      if (status != (int)SspiNative.SEC_E_OK)
      {
        throw new Win32Exception(status);
      }
      this.hasCredentials = true;
    }

    /// <summary>
    /// Same as AcquireCredentials, except that it uses only the older SCHANNEL_CRED structure and
    /// makes no attempt with SCH_CREDENTIALS.
    /// </summary>
    public void AcquireLegacyCredentials(IntPtr certificateContext, string targetName, TlsTransport transport, SmtpClient client)
    {
      this.client = client;
      this.targetName = targetName;
      this.transport = transport;
      this.expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityInteger)) * 2);
      this.hasCredentials = false;
      this.hasContext = false;
      SspiNative.SchannelCred schannelCred = default(SspiNative.SchannelCred);
      if (certificateContext != IntPtr.Zero)
      {
        schannelCred.CredentialCount = 1U;
        schannelCred.Credentials = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(schannelCred.Credentials, certificateContext);
      }
      schannelCred.Version = SspiNative.SCHANNEL_CRED_VERSION;
      schannelCred.Flags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS;
      schannelCred.SupportedAlgorithmCount = 0U;
      schannelCred.SupportedAlgorithms = IntPtr.Zero;
      schannelCred.EnabledProtocols = 0U;
      int status = SspiNative.AcquireCredentialsHandle(null, SspiNative.UNISP_NAME, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref this.credentialHandle, this.expiry);
      if (certificateContext != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(schannelCred.Credentials);
      }
      if (status != (int)SspiNative.SEC_E_OK)
      {
        throw new Win32Exception(status);
      }
      this.hasCredentials = true;
    }

    public void Handshake()
    {
      // The first token (the client hello) is sent before any read, because the loop in
      // ProcessHandshake begins by waiting for the server's reply.
      byte[] token = this.CreateInitialToken();
      this.transport.Write(token, 0, token.Length);
      this.client.Log.Write(StringTable.Get(10920));
      this.ProcessHandshake(null);
    }

    /// <summary>
    /// Drives the handshake until InitializeSecurityContext returns SEC_E_OK or an error.
    /// initialData, when given, is handshake bytes already received (as in renegotiation) and is
    /// used before anything is read from the transport. Each pass copies the received bytes into
    /// fresh unmanaged memory, calls the continuation, sends any output token, and then keeps,
    /// rereads or discards input depending on the status.
    /// </summary>
    private void ProcessHandshake(byte[] initialData)
    {
      // The receive buffer holds at most 131072 bytes of one handshake exchange; each read is
      // limited to the space that remains.
      int bufferSize = 131072;
      byte[] buffer = new byte[bufferSize + 1];
      IntPtr outBufferDesc = IntPtr.Zero;
      IntPtr inBufferDesc = IntPtr.Zero;
      IntPtr inputBuffer = IntPtr.Zero;
      try
      {
        int received = 0;
        int status = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
        if (initialData != null && initialData.Length != 0)
        {
          Buffer.BlockCopy(initialData, 0, buffer, 0, initialData.Length);
          received = initialData.Length;
        }
        while (status == (int)SspiNative.SEC_I_CONTINUE_NEEDED || status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE || status == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS)
        {
          // New bytes are read only when nothing is buffered or when Schannel reported an
          // incomplete message; in the second case they are appended after the bytes already held,
          // so the whole message can be parsed again.
          if (received == 0 || status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
          {
            int bytesRead = this.transport.Read(buffer, received, bufferSize - received);
            if (bytesRead <= 0)
            {
                throw new System.IO.IOException("The connection was closed during the handshake.");
            }
            received += bytesRead;
            this.client.Log.Write(string.Format(StringTable.Get(10888), received));
          }
          // The input copy and both descriptors from the previous pass are freed before new ones
          // are built, so that at most one set is alive at a time and the finally block can
          // release it.
          if (inputBuffer != IntPtr.Zero)
          {
            this.client.Log.Write(StringTable.Get(10869));
            Marshal.FreeHGlobal(inputBuffer);
            inputBuffer = IntPtr.Zero;
          }
          this.client.Log.Write(StringTable.Get(10841));
          inputBuffer = Marshal.AllocHGlobal(received);
          Marshal.Copy(buffer, 0, inputBuffer, received);
          if (inBufferDesc != IntPtr.Zero)
          {
            this.client.Log.Write(StringTable.Get(10628));
            SecBufferDescriptor.Free(ref inBufferDesc);
          }
          if (outBufferDesc != IntPtr.Zero)
          {
            this.client.Log.Write(StringTable.Get(10578));
            SecBufferDescriptor.Free(ref outBufferDesc);
          }
          SecBufferDescriptor inputDescriptor = new SecBufferDescriptor();
          SspiNative.SecBuffer secBuffer = default(SspiNative.SecBuffer);
          secBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
          secBuffer.Size = (uint)received;
          secBuffer.Pointer = inputBuffer;
          inputDescriptor.Add(secBuffer);
          // The trailing empty buffer is where Schannel reports SECBUFFER_EXTRA, meaning
          // unconsumed bytes that belong to the next message.
          secBuffer = default(SspiNative.SecBuffer);
          secBuffer.BufferType = SspiNative.SECBUFFER_EMPTY;
          secBuffer.Size = 0U;
          secBuffer.Pointer = IntPtr.Zero;
          inputDescriptor.Add(secBuffer);
          this.client.Log.Write(StringTable.Get(10529));
          inBufferDesc = inputDescriptor.Build(SspiNative.SECBUFFER_VERSION);
          // With ISC_REQ_ALLOCATE_MEMORY set, Schannel allocates the output token itself, so each
          // token must be released with FreeContextBuffer after it has been copied.
          uint requestFlags = SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM;
          SecBufferDescriptor outputDescriptor = new SecBufferDescriptor();
          secBuffer = default(SspiNative.SecBuffer);
          secBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
          secBuffer.Size = 0U;
          secBuffer.Pointer = IntPtr.Zero;
          outputDescriptor.Add(secBuffer);
          this.client.Log.Write(StringTable.Get(11921));
          outBufferDesc = outputDescriptor.Build(SspiNative.SECBUFFER_VERSION);
          this.client.Log.Write(StringTable.Get(11967));
          uint contextAttributes = 0U;
          // The same context handle serves as both input and output, and no target name is passed,
          // because the name was already bound by the first call.
          status = SspiNative.InitializeSecurityContextContinue(ref this.credentialHandle, ref this.contextHandle, IntPtr.Zero, requestFlags, 0U, SspiNative.SECURITY_NATIVE_DREP, inBufferDesc, 0U, ref this.contextHandle, outBufferDesc, ref contextAttributes, this.expiry);
          this.client.Log.Write(string.Format(StringTable.Get(10509), status));
          // A token is sent for success and continue statuses, and also on failure when extended
          // error is reported, so that the server still receives Schannel's error reply before the
          // exception is thrown below.
          if (status == (int)SspiNative.SEC_E_OK || status == (int)SspiNative.SEC_I_CONTINUE_NEEDED || (status < 0 && (contextAttributes & SspiNative.ISC_REQ_EXTENDED_ERROR) != 0U))
          {
            this.client.Log.Write(StringTable.Get(12003));
            SspiNative.SecBuffer[] outBuffers = SecBufferDescriptor.GetBuffers(outBufferDesc);
            this.client.Log.Write(StringTable.Get(11968));
            if (outBuffers.Length != 0 && outBuffers[0].Pointer != IntPtr.Zero && outBuffers[0].Size > 0U)
            {
              byte[] token = new byte[outBuffers[0].Size];
              Marshal.Copy(outBuffers[0].Pointer, token, 0, token.Length);
              this.client.Log.Write(StringTable.Get(11903));
              SspiNative.FreeContextBuffer(outBuffers[0].Pointer);
              this.client.Log.Write(StringTable.Get(11861));
              this.transport.Write(token, 0, token.Length);
            }
            this.client.Log.Write(StringTable.Get(11843));
          }
          if (status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
          {
            this.client.Log.Write(StringTable.Get(11824));
          }
          else if (status == (int)SspiNative.SEC_E_OK)
          {
            this.client.Log.Write(StringTable.Get(11779));
            SspiNative.SecBuffer[] inBuffers = SecBufferDescriptor.GetBuffers(inBufferDesc);
            this.client.Log.Write(StringTable.Get(12254));
            // On success, any extra bytes are application data the server sent right after its
            // final handshake message. They sit at the end of the input, so the copy starts at
            // received minus their size; for example, 1500 received with 300 extra copies from
            // offset 1200.
            if (inBuffers.Length > 1 && inBuffers[1].BufferType == SspiNative.SECBUFFER_EXTRA && inBuffers[1].Size > 0U)
            {
              this.client.Log.Write(StringTable.Get(12208));
              SspiNative.SecBuffer extraBuffer = inBuffers[1];
              byte[] extra = new byte[extraBuffer.Size];
              Buffer.BlockCopy(buffer, (int)(received - (long)extraBuffer.Size), extra, 0, extra.Length);
              this.pendingData = (ByteBuffer)extra;
              this.client.Log.Write(StringTable.Get(12156));
              return;
            }
            this.client.Log.Write(StringTable.Get(12131));
            // With no extra bytes, clearing pendingData makes sure no stale ciphertext from an
            // earlier exchange is reported as pending.
            this.pendingData.Clear();
            return;
          }
          else
          {
            if (status < 0)
            {
              throw new Win32Exception(status);
            }
            // Incomplete credentials is turned into continue so the loop keeps going; received is
            // left unchanged, so the same input is passed again without a read.
            if (status == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS)
            {
              status = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
              this.client.Log.Write(StringTable.Get(12082));
            }
            else
            {
              this.client.Log.Write(StringTable.Get(12131));
              this.pendingData.Clear();
              this.client.Log.Write(StringTable.Get(12034));
              SspiNative.SecBuffer[] inBuffers = SecBufferDescriptor.GetBuffers(inBufferDesc);
              this.client.Log.Write(StringTable.Get(12254));
              if (inBuffers.Length > 1 && inBuffers[1].BufferType == SspiNative.SECBUFFER_EXTRA && inBuffers[1].Size > 0U)
              {
                this.client.Log.Write(StringTable.Get(11488));
                SspiNative.SecBuffer extraBuffer = inBuffers[1];
                // The extra bytes are the start of the server's next handshake message. Moving
                // them to the front of the buffer and setting received to their length makes the
                // next pass process them without waiting on the transport.
                byte[] extra = new byte[extraBuffer.Size];
                Buffer.BlockCopy(buffer, (int)(received - (long)extraBuffer.Size), extra, 0, extra.Length);
                received = extra.Length;
                Buffer.BlockCopy(extra, 0, buffer, 0, received);
                this.client.Log.Write(StringTable.Get(11468));
              }
              else
              {
                // Setting received to zero means everything was consumed, which forces a read at
                // the top of the next pass.
                received = 0;
              }
            }
          }
        }
      }
      finally
      {
        if (inputBuffer != IntPtr.Zero)
        {
          this.client.Log.Write(StringTable.Get(11428));
          Marshal.FreeHGlobal(inputBuffer);
          this.client.Log.Write(StringTable.Get(11402));
        }
        if (inBufferDesc != IntPtr.Zero)
        {
          this.client.Log.Write(StringTable.Get(11391));
          SecBufferDescriptor.Free(ref inBufferDesc);
          this.client.Log.Write(StringTable.Get(11402));
        }
        if (outBufferDesc != IntPtr.Zero)
        {
          this.client.Log.Write(StringTable.Get(11361));
          SecBufferDescriptor.Free(ref outBufferDesc);
          this.client.Log.Write(StringTable.Get(11402));
        }
      }
    }

    public bool HasPendingData
    {
      get
      {
        return this.pendingData.Length > 0;
      }
    }

    public byte[] PendingData
    {
      get
      {
        return this.pendingData.Data;
      }
    }

    public void ClearPendingData()
    {
      this.pendingData.Clear();
    }

    /// <summary>
    /// Makes the first InitializeSecurityContext call, which carries the target name and no input;
    /// it must return SEC_I_CONTINUE_NEEDED. The output token is copied into managed memory and
    /// Schannel's copy is freed.
    /// </summary>
    private byte[] CreateInitialToken()
    {
      IntPtr outBufferDesc = IntPtr.Zero;
      byte[] result;
      try
      {
        SecBufferDescriptor descriptor = new SecBufferDescriptor();
        SspiNative.SecBuffer secBuffer = new SspiNative.SecBuffer
        {
          Size = 0U,
          BufferType = SspiNative.SECBUFFER_TOKEN,
          Pointer = IntPtr.Zero
        };
        descriptor.Add(secBuffer);
        outBufferDesc = descriptor.Build(SspiNative.SECBUFFER_VERSION);
        uint requestFlags = SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM;
        this.client.Log.Write(StringTable.Get(8935));
        uint contextAttributes = 0U;
        int status = SspiNative.InitializeSecurityContext(ref this.credentialHandle, IntPtr.Zero, this.targetName, requestFlags, 0U, SspiNative.SECURITY_NATIVE_DREP, IntPtr.Zero, 0U, ref this.contextHandle, outBufferDesc, ref contextAttributes, this.expiry);
        if (status != (int)SspiNative.SEC_I_CONTINUE_NEEDED)
        {
          throw new Win32Exception(status);
        }
        // hasContext is set once the context handle exists, even though the token check below can
        // still throw, so that Release will delete the handle.
        this.hasContext = true;
        this.client.Log.Write(StringTable.Get(8902));
        SspiNative.SecBuffer[] buffers = SecBufferDescriptor.GetBuffers(outBufferDesc);
        if (buffers.Length != 0 && buffers[0].Size > 0U && buffers[0].Pointer != IntPtr.Zero)
        {
          byte[] token = new byte[buffers[0].Size];
          Marshal.Copy(buffers[0].Pointer, token, 0, (int)buffers[0].Size);
          SspiNative.FreeContextBuffer(buffers[0].Pointer);
          result = token;
        }
        else
        {
          this.client.Log.Write(StringTable.Get(8829));
          // A continue status without an output token is reported as an exception using the
          // incomplete credentials code.
          throw new Win32Exception((int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS);
        }
      }
      finally
      {
        if (outBufferDesc != IntPtr.Zero)
        {
          this.client.Log.Write(StringTable.Get(8804));
          SecBufferDescriptor.Free(ref outBufferDesc);
          outBufferDesc = IntPtr.Zero;
        }
      }
      return result;
    }

    /// <summary>
    /// Queries the header, trailer and maximum message sizes for the established context and stores
    /// them for Encrypt. The value returned is one less than the maximum message size, which
    /// matches the largest count Encrypt accepts.
    /// </summary>
    public int GetMaximumMessageSize()
    {
      int status = SspiNative.QueryContextAttributes(ref this.contextHandle, SspiNative.SECPKG_ATTR_STREAM_SIZES, ref this.streamSizes);
      if (status < 0)
      {
        throw new Win32Exception(status);
      }
      return (int)this.streamSizes.MaximumMessage - 1;
    }

    /// <summary>
    /// Encrypts one record in place inside a single unmanaged block laid out as header, data and
    /// then trailer. For example, with a header of 5 and a count of 100, the data starts at offset
    /// 5 and the trailer at offset 105.
    /// </summary>
    public byte[] Encrypt(byte[] buffer, int offset, int count)
    {
      IntPtr dataPointer = IntPtr.Zero;
      IntPtr bufferDesc = IntPtr.Zero;
      IntPtr messageBuffer = IntPtr.Zero;
      byte[] result;
      try
      {
        // count is limited to the maximum message size minus one, the same value
        // GetMaximumMessageSize returns.
        if (count > (long)(this.streamSizes.MaximumMessage - 1U))
        {
          throw new ArgumentOutOfRangeException(StringTable.Get(8775));
        }
        messageBuffer = Marshal.AllocHGlobal((int)(this.streamSizes.Header + this.streamSizes.MaximumMessage + this.streamSizes.Trailer));
        dataPointer = new IntPtr(messageBuffer.ToInt64() + (int)this.streamSizes.Header);
        Marshal.Copy(buffer, offset, dataPointer, count);
        SecBufferDescriptor descriptor = new SecBufferDescriptor();
        descriptor.Add(new SspiNative.SecBuffer
        {
          BufferType = SspiNative.SECBUFFER_STREAM_HEADER,
          Size = this.streamSizes.Header,
          Pointer = messageBuffer
        });
        descriptor.Add(new SspiNative.SecBuffer
        {
          BufferType = SspiNative.SECBUFFER_DATA,
          Size = (uint)count,
          Pointer = dataPointer
        });
        descriptor.Add(new SspiNative.SecBuffer
        {
          BufferType = SspiNative.SECBUFFER_STREAM_TRAILER,
          Size = this.streamSizes.Trailer,
          Pointer = new IntPtr(dataPointer.ToInt64() + count)
        });
        descriptor.Add(new SspiNative.SecBuffer
        {
          BufferType = SspiNative.SECBUFFER_EMPTY,
          Size = 0U,
          Pointer = IntPtr.Zero
        });
        bufferDesc = descriptor.Build(SspiNative.SECBUFFER_VERSION);
        int status = SspiNative.EncryptMessage(ref this.contextHandle, 0U, bufferDesc, 0U);
        if (status < 0)
        {
          throw new Win32Exception(status);
        }
        SspiNative.SecBuffer[] buffers = SecBufferDescriptor.GetBuffers(bufferDesc);
        // The output length is read back from the buffer sizes after EncryptMessage, because the
        // trailer actually written can be shorter than the reserved size. The three buffers are
        // contiguous, so one copy from the start of the block takes the whole record.
        int length = (int)(buffers[0].Size + buffers[1].Size + buffers[2].Size);
        byte[] encrypted = new byte[length];
        Marshal.Copy(messageBuffer, encrypted, 0, length);
        result = encrypted;
      }
      finally
      {
        if (messageBuffer != IntPtr.Zero)
        {
          Marshal.FreeHGlobal(messageBuffer);
        }
        if (bufferDesc != IntPtr.Zero)
        {
          SecBufferDescriptor.Free(ref bufferDesc);
        }
      }
      return result;
    }

    /// <summary>
    /// Decrypts the record at the start of the given bytes. It returns null when more bytes are
    /// needed, or when a renegotiation was handled, in which case renegotiated is set; otherwise it
    /// returns the plaintext, which can be null when the record carries no data.
    /// </summary>
    public byte[] Decrypt(byte[] buffer, int offset, int count, ref bool renegotiated)
    {
      renegotiated = false;
      IntPtr bufferDesc = IntPtr.Zero;
      IntPtr messageBuffer = IntPtr.Zero;
      byte[] result;
      try
      {
        messageBuffer = Marshal.AllocHGlobal(count + 1);
        Marshal.Copy(buffer, offset, messageBuffer, count);
        SecBufferDescriptor descriptor = new SecBufferDescriptor();
        descriptor.Add(new SspiNative.SecBuffer
        {
          BufferType = SspiNative.SECBUFFER_DATA,
          Size = (uint)count,
          Pointer = messageBuffer
        });
        // Three empty buffers are supplied so that DecryptMessage has somewhere to describe the
        // header, trailer and extra portions it finds.
        for (int i = 0; i < 3; i++)
        {
          descriptor.Add(new SspiNative.SecBuffer
          {
            BufferType = SspiNative.SECBUFFER_EMPTY,
            Size = 0U,
            Pointer = IntPtr.Zero
          });
        }
        bufferDesc = descriptor.Build(SspiNative.SECBUFFER_VERSION);
        uint qualityOfProtection = 0U;
        int status = SspiNative.DecryptMessage(ref this.contextHandle, bufferDesc, 0U, ref qualityOfProtection);
        // Incomplete message returns null so that the caller can collect more bytes and call again
        // with the longer input.
        if (status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
        {
          return null;
        }
        // Context expired is accepted alongside OK and renegotiate, so its buffers are still
        // scanned below rather than thrown as an error.
        if (status != (int)SspiNative.SEC_E_OK && status != (int)SspiNative.SEC_I_RENEGOTIATE && status != (int)SspiNative.SEC_I_CONTEXT_EXPIRED)
        {
          throw new Win32Exception(status);
        }
        byte[] data = null;
        byte[] extra = null;
        SspiNative.SecBuffer[] buffers = SecBufferDescriptor.GetBuffers(bufferDesc);
        // DecryptMessage decrypts in place, so the data pointer lies inside messageBuffer; it must
        // be copied out here, before the finally block frees that block.
        for (int i = 0; i < buffers.Length; i++)
        {
          SspiNative.SecBuffer secBuffer = buffers[i];
          if (data == null && secBuffer.BufferType == SspiNative.SECBUFFER_DATA && secBuffer.Size > 0U && secBuffer.Pointer != IntPtr.Zero)
          {
            data = new byte[secBuffer.Size];
            Marshal.Copy(secBuffer.Pointer, data, 0, data.Length);
            continue;
          }
          if (extra == null && secBuffer.BufferType == SspiNative.SECBUFFER_EXTRA && secBuffer.Size > 0U && secBuffer.Pointer != IntPtr.Zero)
          {
            extra = new byte[secBuffer.Size];
            Marshal.Copy(secBuffer.Pointer, extra, 0, extra.Length);
          }
        }
        // On renegotiation, the extra bytes hold the start of the new handshake and are given to
        // ProcessHandshake; any plaintext found in this record is not returned.
        if (status == (int)SspiNative.SEC_I_RENEGOTIATE)
        {
          this.ProcessHandshake(extra);
          renegotiated = true;
          return null;
        }
        // Extra bytes are the beginning of the next record and are appended to any ciphertext
        // already pending.
        if (extra != null)
        {
          this.pendingData = ByteBuffer.Append(this.pendingData, extra, 0, extra.Length);
        }
        result = data;
      }
      finally
      {
        if (messageBuffer != IntPtr.Zero)
        {
          Marshal.FreeHGlobal(messageBuffer);
        }
        if (bufferDesc != IntPtr.Zero)
        {
          SecBufferDescriptor.Free(ref bufferDesc);
        }
      }
      return result;
    }

    /// <summary>
    /// Frees the expiry block, deletes the context and frees the credentials, then clears each
    /// field or flag, so a second call does nothing.
    /// </summary>
    public void Release()
    {
      if (this.expiry != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(this.expiry);
        this.expiry = IntPtr.Zero;
      }
      if (this.hasContext)
      {
        SspiNative.DeleteSecurityContext(ref this.contextHandle);
        this.hasContext = false;
      }
      if (this.hasCredentials)
      {
        SspiNative.FreeCredentialsHandle(ref this.credentialHandle);
        this.hasCredentials = false;
      }
    }
}
