/*
 * Runs a TLS client session through the Windows SSPI Schannel provider over a SocketStream: it
 * acquires outbound credentials, performs the handshake, and then encrypts and decrypts records. A
 * caller first calls AcquireCredentials or AcquireLegacyCredentials, which also store the stream,
 * the log sink and the target name. ClientHandshake then sends the first token from
 * CreateInitialToken and runs HandshakeLoop until the context is established. GetMaxMessageSize
 * fills the streamSizes field that Encrypt depends on, so it must run before Encrypt. Ciphertext
 * left over after the handshake or after Decrypt is kept in extraBuffer for the caller, and
 * FreeResources releases the native state.
 */
using System;

using System.Runtime.InteropServices;
using System.ComponentModel;



namespace EASendMail 
{
	 /// <summary>
	 /// Each instance owns one credential handle and one security context; credentialsAcquired and
	 /// contextInitialized record which of them exist, so FreeResources releases only what was
	 /// actually created.
	 /// </summary>
	 internal sealed class SchannelClient
	{
		

		/// <summary>
		/// Stores the stream, client and target name used by later calls, then acquires an outbound
		/// Schannel credential handle into credentialHandle, throwing Win32Exception with the SSPI
		/// status on failure and leaving credentialsAcquired false.
		/// </summary>
		public void AcquireCredentials(IntPtr certContext, string targetName, SocketStream socketStream, SmtpClient client)
		{
			smtpClient = client;
			
			stream = socketStream;
			this.targetName = targetName;
			// Room for two SECURITY_INTEGER values; the same block is passed as the expiry output
			// to every acquire and InitializeSecurityContext call in this class and is freed only
			// by FreeResources.
			expiryPtr = Marshal.AllocHGlobal( Marshal.SizeOf(typeof(SspiNative.SECURITY_INTEGER)) * 2 );

			SspiNative.SCHANNEL_CRED schannelCred = new SspiNative.SCHANNEL_CRED();
			SspiNative.SCH_CREDENTIALS schCredentials = new SspiNative.SCH_CREDENTIALS();
			credentialsAcquired = false;
			contextInitialized = false;
			int status = 0;

			

			// With a client certificate, paCred must point to a native array of
			// certificate-context pointers, so a one-element array is built holding the given
			// pointer.
			if (certContext != IntPtr.Zero)
			{
				 schannelCred.cCreds = 1;
				 schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
				 Marshal.WriteIntPtr(schannelCred.paCred, certContext);
			}
			schannelCred.dwVersion = SspiNative.SCHANNEL_CRED_VERSION;

			schannelCred.palgSupportedAlgs = System.IntPtr.Zero;
			// Zero protocols and an empty algorithm list leave the protocol and cipher choice to
			// the provider's system defaults.
			schannelCred.grbitEnabledProtocols = 0;
			schannelCred.cSupportedAlgs = 0;

			// SCH_CRED_NO_DEFAULT_CREDS stops Schannel from choosing a client certificate by
			// itself, so only the certContext passed in can be offered.
			schannelCred.dwFlags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS;
			schCredentials.dwFlags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS;
			schCredentials.dwVersion = SspiNative.SCH_CREDENTIALS_VERSION;

			// The newer SCH_CREDENTIALS structure is tried first when no client certificate is given. A
			// client certificate or any failure status falls through
			// to the legacy SCHANNEL_CRED call below, which reuses the same credential handle and
			// expiry output.
			if (certContext == IntPtr.Zero)
				status = SspiNative.AcquireSchCredentialsHandle(null,
							SspiNative.UNISP_NAME,
							SspiNative.SECPKG_CRED_OUTBOUND,
							IntPtr.Zero,
							ref schCredentials,
							IntPtr.Zero,
							IntPtr.Zero,
							ref credentialHandle,
							expiryPtr);

			// fall back to the legacy credential structure
			if (certContext != IntPtr.Zero || status != (int)SspiNative.SEC_E_OK)
			{
				status = SspiNative.AcquireCredentialsHandle(null,
								SspiNative.UNISP_NAME,
								SspiNative.SECPKG_CRED_OUTBOUND,
								IntPtr.Zero,
								ref schannelCred,
								IntPtr.Zero,
								IntPtr.Zero,
								ref credentialHandle,
								expiryPtr);
			}

			// The temporary pointer array is released before the status check, so it is freed
			// whether the acquire call succeeded or not.
			if (certContext != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(schannelCred.paCred);
			}

			if (status != (int)SspiNative.SEC_E_OK)
			{
				// Throws a Win32 Exception with the errorcode
				throw new Win32Exception(status );
			}
			// Set only after success, so FreeResources never frees a handle that was never filled.
			credentialsAcquired = true;
		}

		/// <summary>
		/// Same setup as AcquireCredentials, but it goes straight to the SCHANNEL_CRED structure
		/// without first trying SCH_CREDENTIALS.
		/// </summary>
		public void AcquireLegacyCredentials(IntPtr certContext, string targetName, SocketStream socketStream, SmtpClient client)
		{
			smtpClient = client;
			
			stream = socketStream;
			this.targetName = targetName;

			credentialsAcquired = false;
			contextInitialized = false;
			int status = 0;

			SspiNative.SCHANNEL_CRED schannelCred = new SspiNative.SCHANNEL_CRED();
            expiryPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SECURITY_INTEGER)) * 2);

			if (certContext != IntPtr.Zero)
			{
				schannelCred.cCreds = 1;
				schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
				Marshal.WriteIntPtr(schannelCred.paCred, certContext);
			}
			schannelCred.dwVersion = SspiNative.SCHANNEL_CRED_VERSION;

			schannelCred.palgSupportedAlgs = System.IntPtr.Zero;
			schannelCred.grbitEnabledProtocols = 0;
			schannelCred.cSupportedAlgs = 0;

			schannelCred.dwFlags = SspiNative.SCH_CRED_NO_DEFAULT_CREDS;

			status = SspiNative.AcquireCredentialsHandle(null,
							SspiNative.UNISP_NAME,
							SspiNative.SECPKG_CRED_OUTBOUND,
							IntPtr.Zero,
							ref schannelCred,
							IntPtr.Zero,
							IntPtr.Zero,
							ref credentialHandle,
							expiryPtr);
			if (certContext != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(schannelCred.paCred);
			}

			if (status != (int)SspiNative.SEC_E_OK)
			{
				// Throws a Win32 Exception with the errorcode
				throw new Win32Exception(status);
			}
			credentialsAcquired = true;
		}

		// handshake as a client for implicit ssl connection
		public void ClientHandshake()
		{
			// Credentials must already be acquired. The first token is written without reading
			// anything, because the client speaks first in the handshake; the server's reply is
			// then handled by HandshakeLoop.
			byte[] pubkey = null;
			pubkey = CreateInitialToken(); // create the first handshake token
			stream.Write(pubkey, 0, pubkey.Length); // we send it without reading

			smtpClient.DebugLog.Write("Start to client handshake loop.");
			
			// Passing null leaves bytesReceived at zero, so the loop's first action is a read from
			// the stream.
			HandshakeLoop(null);
		}

		/// <summary>
		/// Feeds received bytes to InitializeSecurityContext round by round until it returns
		/// SEC_E_OK or an error. Decrypt also calls it with leftover bytes when the server ends the
		/// session.
		/// </summary>
		private void HandshakeLoop(byte[] extraData)
		{
			UInt32 pfContextAttr = 0;
			const int IO_BUFFER_SIZE = 0x20000;
			// The buffer holds 0x20000 = 131072 bytes plus one; reads only fill the first
			// IO_BUFFER_SIZE bytes.
			byte[] IoBuffer = new byte[ IO_BUFFER_SIZE + 1];
			int bytesReceived = 0;
			SspiNative.SecBuffer[] buffers;

			IntPtr secOutBufPtr = IntPtr.Zero;
			IntPtr secInBufPtr = IntPtr.Zero;
			IntPtr indataPtr = IntPtr.Zero;
			try
			{
				// Starting with SEC_I_CONTINUE_NEEDED makes the loop body run at least once.
				int status = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
				
				// copy the leftover data into the I/O buffer
				if ((extraData != null) && (extraData.Length > 0))
				{
					Buffer.BlockCopy(extraData, 0, IoBuffer, 0, extraData.Length);
					bytesReceived = (int)extraData.Length;
				}
				
				while ( status == (int)SspiNative.SEC_I_CONTINUE_NEEDED
					|| status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE
					|| status == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS )
				{
					// A read happens only when no input is held or the provider asked for more of
					// an incomplete record; otherwise unconsumed bytes moved to the front of
					// IoBuffer in the previous round are processed first. New bytes are appended
					// after the ones already held.
					if ( bytesReceived == 0 || status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE )
					{
						int receivedBytes = stream.Read( IoBuffer, bytesReceived, IO_BUFFER_SIZE - bytesReceived );
						// A zero-byte read means the peer closed the socket; throwing here keeps
						// the loop from spinning on the same incomplete input.
						if (receivedBytes == 0)
						{
							throw new System.IO.IOException("The connection was closed by the remote host.");
						}

						bytesReceived += receivedBytes;

						smtpClient.DebugLog.Write(string.Format("Total {0} bytes in IoBuffer.", bytesReceived));
					}

					// Copy the received data into a new buffer
					if (indataPtr != IntPtr.Zero)
					{
						smtpClient.DebugLog.Write("Free indataPtr");
						Marshal.FreeHGlobal(indataPtr );
						indataPtr = IntPtr.Zero;
					}
					smtpClient.DebugLog.Write("AllocHGlobal for indataPtr");
					// Every round copies all held bytes into a fresh unmanaged block, freeing the
					// previous one first so at most one is alive; the finally block frees the
					// last.
					indataPtr = Marshal.AllocHGlobal(bytesReceived);
					Marshal.Copy(IoBuffer, 0, indataPtr, bytesReceived );

					// Prepare SecBufferList to contain the input and output buffers.
					if (secInBufPtr != IntPtr.Zero )
					{
						smtpClient.DebugLog.Write("SecBufferList.FreeSecBufferDescPtr(ref inptr)");
						SecBufferList.FreeSecBufferDescPtr(ref secInBufPtr);
					}
					if (secOutBufPtr != IntPtr.Zero)
					{
						smtpClient.DebugLog.Write("SecBufferList.FreeSecBufferDescPtr(ref outptr)");
						SecBufferList.FreeSecBufferDescPtr(ref secOutBufPtr);
					}

					// The input descriptor holds a TOKEN buffer with the received bytes and an
					// EMPTY buffer, which the provider may turn into SECBUFFER_EXTRA to report how
					// many trailing bytes it did not consume.
					SecBufferList SecInBufferList = new SecBufferList();

					// Preparation for SEC_I_CONTINUE_NEEDED
					// Client should copy the remain data to a second buffer
					SspiNative.SecBuffer Typebuffer = new SspiNative.SecBuffer();
					Typebuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
					Typebuffer.cbBuffer = (UInt32)bytesReceived;
					Typebuffer.pvBuffer = indataPtr;
					SecInBufferList.Add(Typebuffer);
					
					Typebuffer = new SspiNative.SecBuffer();
					Typebuffer.BufferType = SspiNative.SECBUFFER_EMPTY;
					Typebuffer.cbBuffer = 0;
					Typebuffer.pvBuffer = IntPtr.Zero ;
					SecInBufferList.Add( Typebuffer );					

					smtpClient.DebugLog.Write("secBufferInList.ToPtr inptr");
					secInBufPtr= SecInBufferList.ToPtr(SspiNative.SECBUFFER_VERSION);

					UInt32 contextAttributes ;
					// ISC_REQ_ALLOCATE_MEMORY makes the provider allocate the output token, which
					// is why that token is released with FreeContextBuffer rather than
					// FreeHGlobal.
					contextAttributes= SspiNative.ISC_REQ_SEQUENCE_DETECT
						| SspiNative.ISC_REQ_REPLAY_DETECT
						| SspiNative.ISC_REQ_CONFIDENTIALITY
						| SspiNative.ISC_REQ_EXTENDED_ERROR
						| SspiNative.ISC_REQ_ALLOCATE_MEMORY
						| SspiNative.ISC_REQ_STREAM;

					// Initiate a SecOutBufferList object to hold output data
					SecBufferList SecOutBufferList = new SecBufferList();

					// Preparation for SEC_I_CONTINUE_NEEDED
					// Do not set data to out buffer
					Typebuffer = new SspiNative.SecBuffer();
					Typebuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
					Typebuffer.cbBuffer = 0;
					Typebuffer.pvBuffer = System.IntPtr.Zero;
					
					SecOutBufferList.Add(Typebuffer);
					smtpClient.DebugLog.Write("secBufferOutList.ToPtr outptr");
					secOutBufPtr = SecOutBufferList.ToPtr(SspiNative.SECBUFFER_VERSION);

					smtpClient.DebugLog.Write("Invoke InitializeSecurityContextW");
					pfContextAttr = 0;

					// contextHandle is passed as both the existing and the new context, so the
					// context created in CreateInitialToken is continued; the target name slot is
					// IntPtr.Zero here because the name was given on the first call.
					status = SspiNative.ContinueSecurityContext(
						ref credentialHandle,
						ref contextHandle,
						IntPtr.Zero,
						contextAttributes,
						0,
						SspiNative.SECURITY_NATIVE_DREP,
						secInBufPtr,
						0,
						ref contextHandle,
						secOutBufPtr,
						ref pfContextAttr,
						expiryPtr);

					smtpClient.DebugLog.Write( string.Format("InitializeSecurityContextW return {0}", status));

					// An output token is sent for OK and CONTINUE_NEEDED, and also for failures
					// when extended errors were granted, so an error token the provider produced
					// reaches the server before the exception further down is thrown.
					if (status == (int)SspiNative.SEC_E_OK
						|| status == (int)SspiNative.SEC_I_CONTINUE_NEEDED
						|| (status < 0 && (pfContextAttr & SspiNative.ISC_REQ_EXTENDED_ERROR) > 0))
					{
						// decode structure 
						smtpClient.DebugLog.Write("SecBufferList.Decode(outptr)");
						
						SspiNative.SecBuffer[] returnData = SecBufferList.Decode(secOutBufPtr);

						smtpClient.DebugLog.Write("outptr decoded");
						
						if (returnData.Length >0)
						{
							// check if we need to send some data.
							if (returnData[0].pvBuffer != System.IntPtr.Zero && returnData[0].cbBuffer>0 )
							{
								byte[] tmp = new byte[returnData[0].cbBuffer];
								
								Marshal.Copy(returnData[0].pvBuffer,
									tmp,
									0,
									(int)returnData[0].cbBuffer);
			
								smtpClient.DebugLog.Write( "FreeContextBuffer buffers[0].pvBuffer" );
								// The provider's token is freed as soon as it has been copied,
								// before the write, so a failing write cannot leak it.
								SspiNative.FreeContextBuffer(returnData[0].pvBuffer );

								smtpClient.DebugLog.Write("Send raw data");
								stream.Write(tmp, 0, tmp.Length);
							}
						}

						smtpClient.DebugLog.Write("ss completed");			
					}
		
					// bytesReceived is not reset here, so the next round's read appends to the
					// partial record already in IoBuffer.
					if (status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
					{
						smtpClient.DebugLog.Write("SEC_E_INCOMPLETE_MESSAGE, continue to receive data");
						// Read some data and try it again.
						continue;
					}

					
					if (status == (int)SspiNative.SEC_E_OK )
						{
							smtpClient.DebugLog.Write("SecBufferList.Decode(inptr)");
							 
							// When the handshake finishes, bytes after the final handshake record
							// form the tail of IoBuffer. For example, with bytesReceived 900 and
							// an EXTRA length of 120, IoBuffer[780..900) is copied into
							// extraBuffer so the caller can decrypt it through ExtraData.
							buffers = SecBufferList.Decode(secInBufPtr);
							smtpClient.DebugLog.Write( "inptr decoded" );
							
							// Copy the data left over in the buffer to extraBuffer
							if ( buffers.Length>1 && buffers[1].BufferType == SspiNative.SECBUFFER_EXTRA && buffers[1].cbBuffer> 0 )
							{
								SspiNative.SecBuffer buff = buffers[1];
								byte[] tmp = new byte[buff.cbBuffer];

								smtpClient.DebugLog.Write("Copy remain data from ioBuffer to extraBuffer");

								Buffer.BlockCopy(IoBuffer, (int)(bytesReceived - buff.cbBuffer), tmp, 0, tmp.Length);
								extraBuffer = (ExtraBuffer)tmp;
								
								smtpClient.DebugLog.Write("Reset extraBuffer");
							}
							else
							{
								smtpClient.DebugLog.Write("Clear extra buffer");
								
								extraBuffer.Clear();
							}
							
							// Completed handshake.
							break;
						}

					// Any other negative status ends the handshake; INCOMPLETE_MESSAGE has already
					// been handled by the continue above.
					if (status < 0)
					{
						//Throws a Win32 exception with the error code
						throw new Win32Exception(status);
					}
					else if (status == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS )
					{
							// Preparation for continue processing of the buffer.
                        status = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
                        // The status becomes CONTINUE_NEEDED so the loop goes on; bytesReceived is
                        // nonzero, so the same input is submitted again without a read.
                        smtpClient.DebugLog.Write("SEC_I_CONTINUE_NEEDED, continue to receive data");
					}
					else
					{
						// In the remaining case, usually CONTINUE_NEEDED, bytes the provider did
						// not consume are moved to the front of IoBuffer and become the next
						// round's input. For example, with 1500 held and EXTRA 300, bytes
						// 1200..1500 move to 0..300 and bytesReceived becomes 300. Without extra
						// bytes, bytesReceived is set to 0, which forces a read.
						smtpClient.DebugLog.Write("Clear extra buffer");

						extraBuffer.Clear();

						smtpClient.DebugLog.Write("SecBufferList.Decode(inptr).1");
						
						buffers = SecBufferList.Decode(secInBufPtr);
						smtpClient.DebugLog.Write( "inptr decoded" );
						
						if (buffers.Length>1 && buffers[1].BufferType == SspiNative.SECBUFFER_EXTRA && buffers[1].cbBuffer>0 )
						{	
							smtpClient.DebugLog.Write("Copy extra data to ioBuffer");

							byte[] tmp = new byte[buffers[1].cbBuffer];
							
							SspiNative.SecBuffer buff = buffers[1];
							
							Buffer.BlockCopy(IoBuffer, (int)(bytesReceived - buff.cbBuffer), tmp, 0, tmp.Length);

							bytesReceived = tmp.Length;

							Buffer.BlockCopy(tmp, 0, IoBuffer, 0, bytesReceived);
						
							smtpClient.DebugLog.Write("Copy extra data to ioBuffer completed");
						}
						else
						{
							bytesReceived = 0;
							
						}
					}
				}
			}
			finally
			{
				// Runs on both normal exit and exceptions, releasing the unmanaged blocks of the
				// last round.
				if (indataPtr != IntPtr.Zero)
				{
					smtpClient.DebugLog.Write("FreeHGlobal indataPtr");
					Marshal.FreeHGlobal(indataPtr );
					smtpClient.DebugLog.Write("Free completed");
				}
				if (secInBufPtr != IntPtr.Zero)
				{
					smtpClient.DebugLog.Write("FreeHGlobal inptr");
					SecBufferList.FreeSecBufferDescPtr(ref secInBufPtr);
					smtpClient.DebugLog.Write("Free completed");
				}
				if (secOutBufPtr != IntPtr.Zero)
				{
					smtpClient.DebugLog.Write("FreeSecBufferDescPtr ref outptr");
					SecBufferList.FreeSecBufferDescPtr(ref secOutBufPtr);
					smtpClient.DebugLog.Write("Free completed");
				}
			}			
		}

		/// <summary>
		/// True when the handshake or Decrypt left ciphertext belonging to a record not yet
		/// decrypted.
		/// </summary>
		public bool HasExtraData
		{
			get
			{
				return (extraBuffer.Length > 0 );
			}
		}

		public byte[] ExtraData
		{
			get
			{
				return (extraBuffer.Data );
			}
		}

		/// <summary>
		/// Decrypt appends to extraBuffer rather than replacing it, so bytes the caller has already
		/// consumed stay there until cleared here.
		/// </summary>
		public void ClearExtraData()
		{
			extraBuffer.Clear();
		}

		// Create a authentication token
		private byte[] CreateInitialToken()
		{
			// Makes the first InitializeSecurityContext call, with no existing context and no
			// input, using the same request flags as HandshakeLoop. Only SEC_I_CONTINUE_NEEDED is
			// accepted; any other status, even SEC_E_OK, throws.
			UInt32 requestedContextAttr = SspiNative.ISC_REQ_SEQUENCE_DETECT
				| SspiNative.ISC_REQ_REPLAY_DETECT
				| SspiNative.ISC_REQ_CONFIDENTIALITY
				| SspiNative.ISC_REQ_EXTENDED_ERROR
				| SspiNative.ISC_REQ_ALLOCATE_MEMORY
				| SspiNative.ISC_REQ_STREAM;
			UInt32 outputContextAttr = 0;
			SspiNative.SecBuffer[] bufferList;
			byte[] returnData = null;

			IntPtr outBufPtr = IntPtr.Zero;
			
			try
			{
				SecBufferList outputBufferList = new SecBufferList();

				SspiNative.SecBuffer newBuffer = new SspiNative.SecBuffer()
				{
					cbBuffer = 0,
					BufferType = SspiNative.SECBUFFER_TOKEN,
					pvBuffer = IntPtr.Zero
				};
				outputBufferList.Add(newBuffer);
				outBufPtr = outputBufferList.ToPtr(SspiNative.SECBUFFER_VERSION);

							
				smtpClient.DebugLog.Write( "InitializeSecurityContext" );

				int status = SspiNative.InitializeSecurityContext(
							ref credentialHandle,
							IntPtr.Zero,
							targetName,
							requestedContextAttr,
							0,
							SspiNative.SECURITY_NATIVE_DREP, 
							IntPtr.Zero, 
							0, 
							ref contextHandle, // phNewContext,
							outBufPtr,
							ref outputContextAttr,
							expiryPtr
						);

				if (status != (int)SspiNative.SEC_I_CONTINUE_NEEDED) 
				{
					//Throws a Win32 exception with the error code
					throw new Win32Exception(status);
				}
					
				// Set straight after the context exists, so FreeResources deletes it even if
				// decoding or the token check below throws.
				contextInitialized = true; // security context is created now.

				smtpClient.DebugLog.Write("InitializeSecurityContext completed successfully, SecBufferList.Decode");
				
				bufferList = SecBufferList.Decode(outBufPtr);

				// check the token
				if (bufferList.Length > 0 && bufferList[0].cbBuffer > 0
					&& bufferList[0].pvBuffer != System.IntPtr.Zero )
				{
					returnData = new byte[bufferList[0].cbBuffer];
					Marshal.Copy(bufferList[0].pvBuffer, returnData, 0, (int)bufferList[0].cbBuffer);
					SspiNative.FreeContextBuffer(bufferList[0].pvBuffer);
				}
				else
				{
					// An empty first token is reported as a Win32Exception carrying the
					// SEC_I_INCOMPLETE_CREDENTIALS code.
					smtpClient.DebugLog.Write("Incomplete credentials");
					throw new Win32Exception((int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS);
				}
			}
			finally
			{
				if (outBufPtr != System.IntPtr.Zero)
				{

					smtpClient.DebugLog.Write("SecBufferList.FreeSecBufferDescPtr");
					SecBufferList.FreeSecBufferDescPtr(ref outBufPtr );
					outBufPtr = IntPtr.Zero;
				}
			}

			return returnData;
		}

		/// <summary>
		/// Valid after the handshake. It fills streamSizes, which Encrypt reads for the header,
		/// trailer and maximum sizes, and returns the maximum minus one; for example, a
		/// cbMaximumMessage of 16384 gives 16383, the same limit Encrypt checks.
		/// </summary>
		public int GetMaxMessageSize()
		{
			int status = SspiNative.QueryContextAttributes(ref contextHandle, SspiNative.SECPKG_ATTR_STREAM_SIZES, ref streamSizes);

			if (status < 0)
			{
				//Throws a Win32 exception with the error code
				throw new Win32Exception(status);
			}
			return (int)streamSizes.cbMaximumMessage - 1;
		}

		// encrypt data
		public byte[] Encrypt(byte[] data, int offset, int count)
		{
			IntPtr pDataBuffer = IntPtr.Zero;
			IntPtr pBuffer = IntPtr.Zero;
			IntPtr pfSecBufferDesc = IntPtr.Zero;
			int status = 0;

			try
			{
				int cbBuffer = count;
				// Larger inputs throw, so callers must split data into chunks of at most
				// GetMaxMessageSize bytes.
				if (cbBuffer > (this.streamSizes.cbMaximumMessage - 1))
				{
					throw new ArgumentOutOfRangeException("input");
				}

				// Need to encrypt the output.
				pBuffer = Marshal.AllocHGlobal( (int)(this.streamSizes.cbHeader + this.streamSizes.cbMaximumMessage + this.streamSizes.cbTrailer) );
				pDataBuffer = new IntPtr( pBuffer.ToInt64() + (int)this.streamSizes.cbHeader);
				Marshal.Copy(data, offset, pDataBuffer, cbBuffer);
				
				// Encrypt the block of data in place
				SecBufferList sbufferList = new SecBufferList();
				

				sbufferList.Add( new SspiNative.SecBuffer 
					{
					cbBuffer = this.streamSizes.cbHeader,
					BufferType = SspiNative.SECBUFFER_STREAM_HEADER,
					pvBuffer = pBuffer
					}
					);

				sbufferList.Add(new SspiNative.SecBuffer
				{ 
					cbBuffer = (UInt32)cbBuffer ,
					BufferType = SspiNative.SECBUFFER_DATA,
					pvBuffer = pDataBuffer
					}
					);

				sbufferList.Add(new SspiNative.SecBuffer
				{
					cbBuffer = this.streamSizes.cbTrailer,
					BufferType = SspiNative.SECBUFFER_STREAM_TRAILER,
					pvBuffer = new IntPtr(pDataBuffer.ToInt64() + cbBuffer)
				}
				);

				sbufferList.Add(new SspiNative.SecBuffer 
				{
					cbBuffer = 0 ,
					BufferType = SspiNative.SECBUFFER_EMPTY,
					pvBuffer = System.IntPtr.Zero
				}
				);

				pfSecBufferDesc = sbufferList.ToPtr(SspiNative.SECBUFFER_VERSION);

				// EncryptMessage encrypts in place within the block and updates the buffer lengths
				// in the descriptor.
				status = SspiNative.EncryptMessage(ref contextHandle, 0, pfSecBufferDesc, 0);
				
				// we need to detect whether socket connection aborted.
				if (status < 0)
				{
					//Throws a Win32 exception with the error code
					throw new Win32Exception(status);
				}

				SspiNative.SecBuffer[] returnData = SecBufferList.Decode(pfSecBufferDesc);
				
				// Header, data and trailer are contiguous from pBuffer, so copying the sum of
				// their updated lengths yields the whole record; for example, 5 + 100 + 36 gives
				// 141 bytes.
				int bytesToSend = (int)(
										returnData[0].cbBuffer +
										returnData[1].cbBuffer +
										returnData[2].cbBuffer );
				
				byte[] returnBuffer = new byte[bytesToSend];
				Marshal.Copy(pBuffer, returnBuffer, 0, bytesToSend);
				return returnBuffer;
			}
			finally
			{
				if (pBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pBuffer);
				}
				if (pfSecBufferDesc != IntPtr.Zero )
				{
					SecBufferList.FreeSecBufferDescPtr(ref pfSecBufferDesc );
				}
			}
		}

		// decrypt data
		public byte[] Decrypt(byte[] data, int offset, int count, ref bool closed)
		{
			// Decrypts one record from data. It returns null with closed false when the record is
			// incomplete and the caller must supply more bytes, and null with closed true when the
			// server ended the session. Otherwise it returns the plaintext, which can be null if
			// no data buffer came back.
			byte[] returnbuffer = null;
			int status = 0;
			IntPtr buffer = IntPtr.Zero;
			IntPtr pfSecBufferDesc = IntPtr.Zero;

			closed = false;

			try
			{
				// DecryptMessage works in place, so the ciphertext is copied into an unmanaged
				// block. It is described by one DATA buffer plus three EMPTY buffers, which the
				// provider fills with header, data, trailer or extra entries.
				buffer = Marshal.AllocHGlobal(count + 1);
				SspiNative.SecBuffer[] buffers;

				SecBufferList sbufferList = new SecBufferList();
				
				// link the ssl handshake data buffer.
				Marshal.Copy(data, offset, buffer, count);
				
				sbufferList.Add(new SspiNative.SecBuffer
					{ 
						BufferType = SspiNative.SECBUFFER_DATA, 
						cbBuffer = (UInt32)count,
						pvBuffer = buffer
					}
					);

				// create empty output data buffers.
				for (int i = 1; i <= 3; i++)
				{
					sbufferList.Add(new SspiNative.SecBuffer
						{ 
							BufferType = SspiNative.SECBUFFER_EMPTY, 
							cbBuffer = 0, 
							pvBuffer = System.IntPtr.Zero
						}
						);
				}

				pfSecBufferDesc = sbufferList.ToPtr(SspiNative.SECBUFFER_VERSION);
				UInt32 qualityOfProtection = 0;
				status = SspiNative.DecryptMessage(ref contextHandle, pfSecBufferDesc, 0, ref qualityOfProtection);

				// need to receive data again.
				if (status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
				{ 
					return null;
				}

				// SEC_I_RENEGOTIATE is treated like success: its data is returned, and no new
				// handshake is started here.
				if (status != (int)SspiNative.SEC_E_OK && status != (int)SspiNative.SEC_I_CONTEXT_EXPIRED && status != (int)SspiNative.SEC_I_RENEGOTIATE)
				{
					//Throws a Win32 exception with the error code
					throw new Win32Exception(status);
				}
				byte[] rr1 = null;
				byte[] rr2 = null;
				buffers = SecBufferList.Decode(pfSecBufferDesc);
				SspiNative.SecBuffer buff;
				
				// Only the first non-empty DATA buffer and the first EXTRA buffer are used; both
				// point inside the unmanaged block, so they are copied out before the finally
				// block frees it.
				for (int i = 0; i < buffers.Length; i++)
				{
					buff = buffers[i];
					
					// find the output data
					if (rr1 == null && buff.BufferType == SspiNative.SECBUFFER_DATA && buff.cbBuffer >0)
					{
						if (buff.pvBuffer != System.IntPtr.Zero )
						{
							rr1 = new byte[buff.cbBuffer];
							Marshal.Copy(buff.pvBuffer, rr1, 0, rr1.Length);
						}
					}
					// check the left over data, it is kept for the next read.
					if (rr2 == null && buff.BufferType == SspiNative.SECBUFFER_EXTRA && buff.cbBuffer > 0) // Extra tells us we didn't read something
					{
						if (buff.pvBuffer != System.IntPtr.Zero )
						{
							rr2 = new byte[buff.cbBuffer];
							Marshal.Copy(buff.pvBuffer, rr2, 0, rr2.Length);
						}
					}
				}

				// On SEC_I_CONTEXT_EXPIRED, the shutdown exchange runs through HandshakeLoop with
				// any leftover bytes; the caller is then told the session is closed.
				if (status == (int)SspiNative.SEC_I_CONTEXT_EXPIRED ) // connection finish, means the server closed the connection
				{
					this.HandshakeLoop(rr2); // "extra" to complete shuting down connection"
					closed = true;
					return null;
				}

				if (rr2 != null )
				{
					// Append keeps earlier leftover bytes ahead of these, preserving stream order.
					extraBuffer = ExtraBuffer.Append(extraBuffer, rr2, 0, rr2.Length);
				}
				returnbuffer = rr1;
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(buffer);
				}
				if (pfSecBufferDesc != IntPtr.Zero )
				{
					SecBufferList.FreeSecBufferDescPtr(ref pfSecBufferDesc );
				}
			}
			return returnbuffer;
		}

		//
		// Dispose SSPI memory
		//
		public void FreeResources()
		{
			// Each resource is released only if its pointer or flag shows it exists, and is then
			// reset, so a repeated call releases nothing twice.
			if (expiryPtr != System.IntPtr.Zero)
			{
				Marshal.FreeHGlobal(expiryPtr);
				expiryPtr = System.IntPtr.Zero;
			}
			if (contextInitialized)
			{
				SspiNative.DeleteSecurityContext(ref contextHandle);
				contextInitialized = false;
			}
			if (credentialsAcquired)
			{
				SspiNative.FreeCredentialsHandle(ref credentialHandle);
				credentialsAcquired = false;
			}
		}

		#region private member

		/// <summary>
		/// Filled by either acquire method and used by every InitializeSecurityContext call.
		/// </summary>
		private SspiNative.SecHandle credentialHandle;
		/// <summary>
		/// Created by CreateInitialToken, continued by HandshakeLoop, and used by Encrypt, Decrypt
		/// and GetMaxMessageSize.
		/// </summary>
		private SspiNative.SecHandle contextHandle;
		private bool credentialsAcquired;
		private bool contextInitialized;
		private SocketStream stream;
		private SmtpClient smtpClient;
		/// <summary>
		/// Filled only by GetMaxMessageSize; Encrypt reads the sizes from here.
		/// </summary>
		private SspiNative.SecPkgContext_StreamSizes streamSizes;
		private IntPtr expiryPtr = System.IntPtr.Zero;
		private string targetName = "";
		/// <summary>
		/// Ciphertext received past the end of the last processed record, written by HandshakeLoop
		/// and Decrypt and read through ExtraData.
		/// </summary>
		private ExtraBuffer extraBuffer = new ExtraBuffer();

		#endregion
		
	}
}
