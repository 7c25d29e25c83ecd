/*
 * Runs a TLS client session through the Windows SSPI Schannel provider for an SMTP client,
 * exchanging handshake tokens over a transport object and encrypting and decrypting records in
 * place. A caller first runs AcquireCredentials or AcquireLegacyCredentials, which store the
 * transport, target name and client and obtain credentialHandle. StartHandshake then builds the
 * first token with CreateClientHello and drives Handshake until the context is complete.
 * GetMaxMessageSize must then fill streamSizes before Encrypt is used, while Decrypt may re-enter
 * Handshake on renegotiation. Bytes received past a handshake or record are kept in extraData for
 * the caller, and Free releases the native handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal sealed class SchannelContext {


		/// <summary>
		/// Unmanaged block sized for two SecurityInteger values, passed as the expiry out-parameter
		/// to every AcquireCredentialsHandle and InitializeSecurityContext call; only Free releases
		/// it.
		/// </summary>
		IntPtr expiry = IntPtr.Zero;
		/// <summary>
		/// Set once CreateClientHello has created contextHandle, so Free deletes the context only
		/// when one exists.
		/// </summary>
		private bool contextCreated;
		/// <summary>
		/// Set only after a credential call returns SEC_E_OK, so Free releases credentialHandle
		/// only when it is valid.
		/// </summary>
		private bool credentialsAcquired;
		private zkfkkern transport;
		private string targetName = "";
		private EASendMail.SmtpClient client;
		private NTLMApi.SecHandle credentialHandle;
		private NTLMApi.SecHandle contextHandle;
		/// <summary>
		/// Filled by GetMaxMessageSize; Encrypt sizes its buffer and checks its limit from these
		/// fields, so that call must come first.
		/// </summary>
		private NTLMApi.SecPkgContextStreamSizes streamSizes;
		/// <summary>
		/// Holds bytes received beyond the last handshake message or decrypted record; starts empty
		/// and is replaced or extended by Handshake and Decrypt.
		/// </summary>
		private zkfkkepv extraData = new();

		/// <summary>
		/// Stores the session objects and obtains an outbound Schannel credential handle. Without a
		/// certificate it tries the SchCredentials structure first and falls back to SchannelCred
		/// if that fails; with a certificate only SchannelCred is used, since only it carries the
		/// certificate. A failing final status throws Win32Exception.
		/// </summary>
		public void AcquireCredentials( IntPtr certificate, string target, zkfkkern stream, EASendMail.SmtpClient smtpClient)
		{
			NTLMApi.SchannelCred pcs = new NTLMApi.SchannelCred();
			NTLMApi.SchCredentials podt = new NTLMApi.SchCredentials();
			client = smtpClient;

			int hr;
			contextCreated = false;

			// Each call allocates a new expiry block, which stays allocated until Free.
			expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NTLMApi.SecurityInteger)) * 2);

			targetName = target;

			transport = stream;
			credentialsAcquired = false;
			pcs = new NTLMApi.SchannelCred();

			if (certificate != IntPtr.Zero)
			{
				pcs.cCreds = 1;
				// One-element native array holding the certificate pointer; it is freed after the
				// credential calls and before any exception is thrown.
				pcs.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
				Marshal.WriteIntPtr(pcs.paCred, certificate);
			}

            pcs.dwVersion = NTLMApi.SCHANNEL_CRED_VERSION;
			// Zero protocols and no algorithm list leave these choices to Schannel rather than
			// restricting them here.
			pcs.grbitEnabledProtocols = 0;
			pcs.cSupportedAlgs = 0;
			pcs.palgSupportedAlgs = System.IntPtr.Zero;
			// NO_DEFAULT_CREDS stops Schannel from choosing a client certificate on its own, and
			// MANUAL_CRED_VALIDATION means Schannel does not validate the server certificate
			// during the handshake.
			pcs.dwFlags = NTLMApi.SCH_CRED_NO_DEFAULT_CREDS | NTLMApi.SCH_CRED_MANUAL_CRED_VALIDATION;

			podt = new NTLMApi.SchCredentials();
			podt.dwVersion = NTLMApi.SCH_CREDENTIALS_VERSION;
			podt.dwFlags = NTLMApi.SCH_CRED_NO_DEFAULT_CREDS | NTLMApi.SCH_CRED_MANUAL_CRED_VALIDATION;

			// Starts as SEC_E_OK so that, when a certificate is given and the first call is
			// skipped, only the SchannelCred call decides the result.
			hr = (int)NTLMApi.SEC_E_OK;
			if (certificate == IntPtr.Zero)
			hr = NTLMApi.AcquireCredentialsHandle(null,
			                        NTLMApi.UNISP_NAME, NTLMApi.SECPKG_CRED_OUTBOUND, System.IntPtr.Zero,
			                        ref podt, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);

			// If a client certificate is given or the first credential call fails, a second attempt
			// is made with pcs, which is the structure that carries the client certificate. The first
			// call does not use the certificate, so it is skipped when one is given.
			if (certificate != IntPtr.Zero || hr != (int)NTLMApi.SEC_E_OK)
			{
				hr = NTLMApi.AcquireCredentialsHandle(null, NTLMApi.UNISP_NAME, NTLMApi.SECPKG_CRED_OUTBOUND,
				                       System.IntPtr.Zero, ref pcs, System.IntPtr.Zero,
				                       System.IntPtr.Zero, ref credentialHandle, expiry);
			}

			if (certificate != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pcs.paCred);
			}

			if (hr != (int)NTLMApi.SEC_E_OK)
			{
				throw new Win32Exception(hr);
			}

			credentialsAcquired = true;
		}

		/// <summary>
		/// Does the same setup as AcquireCredentials but makes a single AcquireCredentialsHandle
		/// call with the SchannelCred structure, with or without a certificate.
		/// </summary>
		public void AcquireLegacyCredentials( IntPtr certificate, string target, zkfkkern stream, EASendMail.SmtpClient smtpClient)
		{
			NTLMApi.SchannelCred pcs = new NTLMApi.SchannelCred();
			int hr;
			client = smtpClient;

			contextCreated = false;
			expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NTLMApi.SecurityInteger)) * 2);

			targetName = target;

			transport = stream;
			credentialsAcquired = false;

			pcs = new NTLMApi.SchannelCred();

			if (certificate != IntPtr.Zero)
			{
				pcs.cCreds = 1;
				pcs.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
				Marshal.WriteIntPtr(pcs.paCred, certificate);
			}

            pcs.dwVersion = NTLMApi.SCHANNEL_CRED_VERSION;
			pcs.grbitEnabledProtocols = 0;
			pcs.cSupportedAlgs = 0;
			pcs.palgSupportedAlgs = System.IntPtr.Zero;
			pcs.dwFlags = NTLMApi.SCH_CRED_NO_DEFAULT_CREDS | NTLMApi.SCH_CRED_MANUAL_CRED_VALIDATION;

			hr = NTLMApi.AcquireCredentialsHandle(null, NTLMApi.UNISP_NAME, NTLMApi.SECPKG_CRED_OUTBOUND,
			                        System.IntPtr.Zero, ref pcs, System.IntPtr.Zero,
			                        System.IntPtr.Zero, ref credentialHandle, expiry);

			if (certificate != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pcs.paCred);
			}

			if (hr != (int)NTLMApi.SEC_E_OK)
			{
				throw new Win32Exception(hr);
			}

			credentialsAcquired = true;
		}

		/// <summary>
		/// Sends the initial token through transport.zlgjiwxv and then calls Handshake with no
		/// data, so its first round begins by calling transport.zlgjiwxw.
		/// </summary>
		public void StartHandshake()
		{
			byte[] inArray = CreateClientHello();

			transport.zlgjiwxv(inArray, 0, inArray.Length);
			client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50634));
			Handshake(null);
		}

		/// <summary>
		/// Loops on InitializeSecurityContext while the status asks for more rounds. Each round
		/// submits digestBlocks[0..digestLength) as the input token and writes any output token to
		/// the transport. On SEC_E_OK it saves trailing unconsumed bytes into extraData and
		/// returns; negative statuses throw.
		/// </summary>
		private void Handshake(byte[] initialData)
		{
			uint dwSSPIFlags = 0;
			uint pfContextAttr = 0;
			NTLMApi.SecBuffer[] outSecurityToken;
			NTLMApi.SecBuffer owt;
			byte[] tmp;

			// Incoming handshake bytes accumulate in a managed buffer of 128 KiB; each transport
			// call is given at most the space left after digestLength.
			int digestBlockSize = 128 * 1024;
			byte[] digestBlocks = new byte[digestBlockSize + 1];
			int digestLength = 0;
			IntPtr pInBuffer = IntPtr.Zero;
			IntPtr pOutBuffer = IntPtr.Zero;
			IntPtr digest = IntPtr.Zero;

			try
			{
				int hr = (int)NTLMApi.SEC_I_CONTINUE_NEEDED;

				// On renegotiation Decrypt passes the bytes left after the record, and these seed
				// the buffer so the first round uses them without calling the transport.
				if (initialData != null && initialData.Length > 0)
				{
					Buffer.BlockCopy(initialData, 0, digestBlocks, 0, initialData.Length);
					digestLength = initialData.Length;
				}

				while (hr == (int)NTLMApi.SEC_I_CONTINUE_NEEDED || hr == (int)NTLMApi.SEC_E_INCOMPLETE_MESSAGE || hr == (int)NTLMApi.SEC_I_INCOMPLETE_CREDENTIALS)
				{
					// Only an empty buffer or an incomplete message triggers more input, and new
					// bytes are appended after those already held. For example, 300 held bytes
					// plus 700 returned gives digestLength 1000 for the next call.
					if (digestLength == 0 || hr == (int)NTLMApi.SEC_E_INCOMPLETE_MESSAGE)
					{
						digestLength += transport.zlgjiwxw(digestBlocks, digestLength,
						                          digestBlockSize - digestLength);

                        client.zencuelx.zyvpxshk(string.Format(kfkkeru.zkqothuf(50457), digestLength));
					}

					// Frees the previous round's unmanaged copy before a new one of the current
					// length is made.
					if (digest != IntPtr.Zero)
					{
						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50503));
						Marshal.FreeHGlobal(digest);
						digest = IntPtr.Zero;
					}

                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50527));

					// Prepare the data buffer.
					digest = Marshal.AllocHGlobal(digestLength);
					Marshal.Copy(digestBlocks, 0, digest, digestLength);

					if (pOutBuffer != IntPtr.Zero)
					{
                        client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50739));
						SspiHandler.FreeUnmangedData(ref pOutBuffer);
					}

					if (pInBuffer != IntPtr.Zero)
					{
                        client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49449));
						SspiHandler.FreeUnmangedData(ref pInBuffer);
					}

					// Input descriptor: the received bytes as a TOKEN buffer plus an EMPTY second
					// buffer, which Schannel turns into SECBUFFER_EXTRA when it leaves bytes
					// unconsumed.
					SspiHandler sd = new SspiHandler();

					sd.AddMultiSz(new NTLMApi.SecBuffer
					             {
					             	cbBuffer = (uint)digestLength, BufferType = NTLMApi.SECBUFFER_TOKEN,
					             	pvBuffer = digest
					             });

					sd.AddMultiSz(new NTLMApi.SecBuffer
					             {
					             	cbBuffer = 0, BufferType = NTLMApi.SECBUFFER_EMPTY,
					             	pvBuffer = IntPtr.Zero
					             });

                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49494));

					// Despite its name, pOutBuffer holds the input descriptor and pInBuffer the
					// output descriptor for InitializeSecurityContext.
					pOutBuffer = sd.NativeMultiSz(NTLMApi.SECBUFFER_VERSION);

					// ISC_REQ_ALLOCATE_MEMORY makes the provider allocate the output token, which
					// is why it is later released with FreeContextBuffer.
					dwSSPIFlags = NTLMApi.ISC_REQ_SEQUENCE_DETECT |
					              NTLMApi.ISC_REQ_REPLAY_DETECT |
					              NTLMApi.ISC_REQ_CONFIDENTIALITY |
					              NTLMApi.ISC_RET_EXTENDED_ERROR |
					              NTLMApi.ISC_REQ_ALLOCATE_MEMORY |
					              NTLMApi.ISC_REQ_STREAM;

					SspiHandler outDesc = new SspiHandler();

					outDesc.AddMultiSz(new NTLMApi.SecBuffer
					                  {
					                  	cbBuffer = 0, BufferType = NTLMApi.SECBUFFER_TOKEN,
					                  	pvBuffer = IntPtr.Zero
					                  });

					client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49869));
					pInBuffer = outDesc.NativeMultiSz(NTLMApi.SECBUFFER_VERSION);

					client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49835));
					pfContextAttr = 0;

					// On continuation rounds the existing contextHandle is both read and updated,
					// and no target name is passed because CreateClientHello already supplied it.
					hr = NTLMApi.InitializeSecurityContext(ref credentialHandle, ref contextHandle, System.IntPtr.Zero,
					                        dwSSPIFlags, 0, NTLMApi.SECURITY_NATIVE_DREP, pOutBuffer, 0,
					                        ref contextHandle, pInBuffer, ref pfContextAttr, expiry);

					client.zencuelx.zyvpxshk(string.Format(kfkkeru.zkqothuf(49899), hr));

					// An output token is sent on success, on continue, and also on a failure
					// status when the returned attributes carry the ISC_RET_EXTENDED_ERROR flag. That way the
					// server still receives the provider's reply in that case.
					if (hr == (int)NTLMApi.SEC_E_OK ||
					    hr == (int)NTLMApi.SEC_I_CONTINUE_NEEDED ||
					    (hr < 0 && (pfContextAttr & NTLMApi.ISC_RET_EXTENDED_ERROR) != 0))
					{
						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49535));

						outSecurityToken = SspiHandler.MarshalMultiSz(pInBuffer);

						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49818));

						// A continuation status can still produce no output token, so a null
						// pointer or zero length skips the write.
						if (outSecurityToken.Length > 0 &&
						    outSecurityToken[0].pvBuffer != IntPtr.Zero &&
						    outSecurityToken[0].cbBuffer > 0)
						{
							byte[] token = new byte[outSecurityToken[0].cbBuffer];
							Marshal.Copy(outSecurityToken[0].pvBuffer, token, 0, token.Length);

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49681));
							// The token memory belongs to the provider. It is copied to a managed
							// array first and released through FreeContextBuffer before the bytes are
							// written.
							NTLMApi.FreeContextBuffer(outSecurityToken[0].pvBuffer);

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49720));
							transport.zlgjiwxv(token, 0, token.Length);
						}

						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49734));
					}

					// Nothing was consumed, so the loop keeps digestLength and the check at the
					// loop top appends more transport bytes to the same buffer.
					if (hr == (int)NTLMApi.SEC_E_INCOMPLETE_MESSAGE)
					{
						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49749));
					}
					else if (hr == (int)NTLMApi.SEC_E_OK)
					{
						// The handshake is complete; any unconsumed bytes belong to later records
						// and must not be lost.
						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50054));

						NTLMApi.SecBuffer[] inSecurityToken = SspiHandler.MarshalMultiSz(pOutBuffer);

						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50082));

						// The EXTRA buffer reports only a length; those bytes are the last
						// cbBuffer bytes of the submitted data. For example, digestLength 1200
						// with 53 extra copies digestBlocks[1147..1199] into extraData.
						if (inSecurityToken.Length > 1 &&
						    inSecurityToken[1].BufferType == NTLMApi.SECBUFFER_EXTRA &&
						    inSecurityToken[1].cbBuffer > 0)
						{
							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50096));
							owt = inSecurityToken[1];
							tmp = new byte[owt.cbBuffer];

							Buffer.BlockCopy(digestBlocks, (int)(digestLength - owt.cbBuffer),
							                 tmp, 0, tmp.Length);

							extraData = (zkfkkepv)tmp;

                            client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52715));

							return;
						}

                        client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52526));

						// With no trailing bytes, extraData is reset with the same call
						// ClearExtraData makes, so stale data from earlier does not survive the
						// handshake.
						extraData.znviabke();
						return;
					}
					else
					{
						// Failure statuses throw here, after any extended-error token was already
						// written above.
						if (hr < 0)
						{
							throw new Win32Exception(hr);
						}

						// The SEC_I_INCOMPLETE_CREDENTIALS status is turned back into the continue status so the loop
						// runs another round.
						if (hr == (int)NTLMApi.SEC_I_INCOMPLETE_CREDENTIALS)
						{
							hr = (int)NTLMApi.SEC_I_CONTINUE_NEEDED;
							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52562));
						}
						else
						{
							// SEC_I_CONTINUE_NEEDED: the unconsumed bytes are moved to the front
							// of the buffer so the next round processes them without calling the
							// transport first. For example, 800 bytes with 120 extra moves bytes
							// 680..799 to 0..119 and sets digestLength to 120.
							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52526));

							extraData.znviabke();

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52873));

							NTLMApi.SecBuffer[] inSecurityToken1 = SspiHandler.MarshalMultiSz(pOutBuffer);

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50082));

							if (inSecurityToken1.Length > 1 &&
							    inSecurityToken1[1].BufferType == NTLMApi.SECBUFFER_EXTRA &&
							    inSecurityToken1[1].cbBuffer > 0)
							{
								client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52903));
								var stPad = inSecurityToken1[1];
								var tmp1 = new byte[stPad.cbBuffer];
								Buffer.BlockCopy(digestBlocks, (int)(digestLength - stPad.cbBuffer),
								                 tmp1, 0, tmp1.Length);
								digestLength = tmp1.Length;
								Buffer.BlockCopy(tmp1, 0, digestBlocks, 0, digestLength);
								client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52931));
							}
							else
							{
								// Everything was consumed, so a zero length makes the next round
								// call the transport again.
								digestLength = 0;
							}
						}
					}
				}
			}
			finally
			{
				// Runs on normal return and on exceptions, releasing the last round's copy and
				// both descriptors.
				if (digest != IntPtr.Zero)
				{
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52969));
					Marshal.FreeHGlobal(digest);
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52991));
				}

				if (pOutBuffer != IntPtr.Zero)
				{
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52748));
					SspiHandler.FreeUnmangedData(ref pOutBuffer);
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52991));
				}

				if (pInBuffer != IntPtr.Zero)
				{
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52773));
					SspiHandler.FreeUnmangedData(ref pInBuffer);
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52991));
				}
			}
		}

		/// <summary>
		/// These members expose extraData so a caller can process bytes left by Handshake or
		/// Decrypt before calling the transport again.
		/// </summary>
		public bool HasExtraData => this.extraData.zprvgsjz > 0;

		public byte[] ExtraData => this.extraData.zprvgska;

		public void ClearExtraData()
		{
			this.extraData.znviabke();
		}

		/// <summary>
		/// Makes the first InitializeSecurityContext call with no input and with targetName,
		/// creating contextHandle. Any status other than SEC_I_CONTINUE_NEEDED throws; otherwise
		/// the provider-allocated token is copied to a managed array and released. If no token is
		/// returned, it throws with the SEC_I_INCOMPLETE_CREDENTIALS code.
		/// </summary>
		private byte[] CreateClientHello()
		{
			uint InCdwFlags = 0;
			uint OutPutcdwFlags = 0;
			int hr;
			NTLMApi.SecBuffer[] outSecurityToken;
			byte[] chBuff;
			IntPtr pOutBuffer = IntPtr.Zero;

			try
			{
				SspiHandler j = new SspiHandler();
				var csbt = new NTLMApi.SecBuffer
				{
					cbBuffer = 0,
					BufferType = NTLMApi.SECBUFFER_TOKEN,
					pvBuffer = IntPtr.Zero
				};

				j.AddMultiSz(csbt);
				pOutBuffer = j.NativeMultiSz(NTLMApi.SECBUFFER_VERSION);

				InCdwFlags = NTLMApi.ISC_REQ_SEQUENCE_DETECT |
				            NTLMApi.ISC_REQ_REPLAY_DETECT |
				            NTLMApi.ISC_REQ_CONFIDENTIALITY |
				            NTLMApi.ISC_RET_EXTENDED_ERROR |
				            NTLMApi.ISC_REQ_ALLOCATE_MEMORY |
				            NTLMApi.ISC_REQ_STREAM;
				OutPutcdwFlags = 0;

				client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(53103));

				hr = NTLMApi.InitializeSecurityContext(ref credentialHandle, System.IntPtr.Zero, this.targetName,
				                        InCdwFlags,
				                        0,
				                        NTLMApi.SECURITY_NATIVE_DREP, System.IntPtr.Zero, 0,
				                        ref contextHandle, pOutBuffer, ref OutPutcdwFlags, expiry);

				if (hr != (int)NTLMApi.SEC_I_CONTINUE_NEEDED)
				{
					throw new Win32Exception(hr);
				}

				// Set before the token is checked, so Free deletes the context even if the
				// exception below is thrown.
				contextCreated = true;

				client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(51225));

				outSecurityToken = SspiHandler.MarshalMultiSz(pOutBuffer);

				if (outSecurityToken.Length > 0 &&
				    outSecurityToken[0].cbBuffer > 0 &&
				    outSecurityToken[0].pvBuffer != IntPtr.Zero)
				{
					chBuff = new byte[outSecurityToken[0].cbBuffer];
					Marshal.Copy(outSecurityToken[0].pvBuffer, chBuff, 0, (int)outSecurityToken[0].cbBuffer);
					NTLMApi.FreeContextBuffer(outSecurityToken[0].pvBuffer);
					return chBuff;
				}

				client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(51294));
				throw new Win32Exception((int)NTLMApi.SEC_I_INCOMPLETE_CREDENTIALS);
			}
			finally
			{
				if (pOutBuffer != IntPtr.Zero)
				{
					client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(51322));
					SspiHandler.FreeUnmangedData(ref pOutBuffer);
					pOutBuffer = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Queries the completed context's stream sizes into streamSizes and returns the maximum
		/// message size minus one; for example, 16384 gives 16383. Encrypt uses the same limit.
		/// </summary>
		public int GetMaxMessageSize()
		{
			int hr = NTLMApi.QueryContextAttributes(ref this.contextHandle, NTLMApi.SECPKG_ATTR_STREAM_SIZES, ref this.streamSizes);
			if (hr < 0)
			{
				throw new Win32Exception(hr);
			}
			return (int)this.streamSizes.cbMaximumMessage - 1;
		}

		/// <summary>
		/// Encrypts one record in place in a single unmanaged block laid out as header, data and
		/// trailer. The plaintext is copied at offset cbHeader, and EncryptMessage fills the header
		/// and trailer. The record length is then the sum of the three buffer sizes read back after
		/// the call, copied from the block's start. For example, header 5, data 100 and trailer 36
		/// give 141 bytes.
		/// </summary>
		public byte[] Encrypt(byte[] buffer, int offset, int count)
		{
			IntPtr outBuff = IntPtr.Zero;
			IntPtr pOutBuffer = IntPtr.Zero;

			try
			{
				int cbMessage = count;

				// Counts larger than the value returned by GetMaxMessageSize are rejected before
				// any memory is allocated.
				if (cbMessage > (this.streamSizes.cbMaximumMessage - 1))
				{
					throw new ArgumentOutOfRangeException( kfkkeru.zkqothuf(51646));
				}

				pOutBuffer = Marshal.AllocHGlobal((int)(this.streamSizes.cbHeader + this.streamSizes.cbMaximumMessage + this.streamSizes.cbTrailer));

				IntPtr pInput;
				pInput = new IntPtr(pOutBuffer.ToInt64() + (int)this.streamSizes.cbHeader);

				Marshal.Copy(buffer, offset, pInput, cbMessage);

				// Prepare the data buffer.
				var outSecurityToken = new SspiHandler();

				outSecurityToken.AddMultiSz(new NTLMApi.SecBuffer { BufferType = NTLMApi.SECBUFFER_STREAM_HEADER, pvBuffer = pOutBuffer, cbBuffer = this.streamSizes.cbHeader });
				outSecurityToken.AddMultiSz(new NTLMApi.SecBuffer { BufferType = NTLMApi.SECBUFFER_DATA, pvBuffer = pInput, cbBuffer = (uint)cbMessage });
				outSecurityToken.AddMultiSz(new NTLMApi.SecBuffer { BufferType = NTLMApi.SECBUFFER_STREAM_TRAILER, pvBuffer = IntPtr.Add(pInput, (int)cbMessage), cbBuffer = this.streamSizes.cbTrailer });

				// A fourth EMPTY buffer is passed along with the header, data and trailer buffers.
				outSecurityToken.AddMultiSz(new NTLMApi.SecBuffer { BufferType = NTLMApi.SECBUFFER_EMPTY, pvBuffer = IntPtr.Zero, cbBuffer = 0 });

				outBuff = outSecurityToken.NativeMultiSz(NTLMApi.SECBUFFER_VERSION);

				int hr = NTLMApi.EncryptMessage(ref this.contextHandle, 0, outBuff, 0);

				if (hr < 0)
				{
					throw new Win32Exception(hr);
				}

				// Extract Token
				byte[] mbuff;

				NTLMApi.SecBuffer[] thisToken = SspiHandler.MarshalMultiSz(outBuff);

				// Sizes are taken from the buffers after the call because EncryptMessage can
				// change them, notably the trailer.
				var tlen = (int)(thisToken[0].cbBuffer + thisToken[1].cbBuffer + thisToken[2].cbBuffer);

				mbuff = new byte[tlen];

				Marshal.Copy(pOutBuffer, mbuff, 0, tlen);

				return mbuff;
			}
			finally
			{
				// Free memory we allocated.
				if (pOutBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pOutBuffer);
				}

				if (outBuff != IntPtr.Zero)
				{
					SspiHandler.FreeUnmangedData(ref outBuff);
				}
			}
		}

		/// <summary>
		/// Decrypts the bytes in place using one DATA buffer and three EMPTY buffers for Schannel
		/// to fill. It returns the first non-empty DATA buffer as plaintext and keeps the first
		/// EXTRA buffer as bytes that follow the record. On SEC_I_RENEGOTIATE those bytes are
		/// passed to Handshake, renegotiated is set and null is returned.
		/// </summary>
		public byte[] Decrypt(byte[] buffer, int offset, int count, ref bool renegotiated)
		{
			renegotiated = false;
			IntPtr pBuffer = IntPtr.Zero;
			IntPtr pOutBuffer = IntPtr.Zero;

			try
			{
				pOutBuffer = Marshal.AllocHGlobal(count + 1);

				Marshal.Copy(buffer, offset, pOutBuffer, count);

				var pMsg = new SspiHandler();

				pMsg.AddMultiSz(new NTLMApi.SecBuffer
				               {
				               	BufferType = NTLMApi.SECBUFFER_DATA,
				               	cbBuffer = (uint)count,
				               	pvBuffer = pOutBuffer
				               });

				for (int i = 1; i <= 3; i++)
				{
					pMsg.AddMultiSz(new NTLMApi.SecBuffer { BufferType = NTLMApi.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
				}

				pBuffer = pMsg.NativeMultiSz(NTLMApi.SECBUFFER_VERSION);

				uint uQop = 0;
				int hr = NTLMApi.DecryptMessage(ref contextHandle, pBuffer, 0, ref uQop);

				if (hr == (int)NTLMApi.SEC_E_INCOMPLETE_MESSAGE)
				{
					// A partial record returns null without changing extraData, so the caller must
					// call again with these bytes plus more.
					return null;
				}

				// SEC_I_CONTEXT_EXPIRED is not treated as an error; the buffers are still read and
				// any data is returned.
				if (hr != (int)NTLMApi.SEC_E_OK &&
				    hr != (int)NTLMApi.SEC_I_RENEGOTIATE &&
				    hr != (int)NTLMApi.SEC_I_CONTEXT_EXPIRED)
				{
					throw new Win32Exception(hr);
				}

				byte[] pData = null;
				byte[] pLastChallenge = null;

				NTLMApi.SecBuffer[] Msg = SspiHandler.MarshalMultiSz(pBuffer);

				for (var i = 0; i < Msg.Length; i++)
				{
					var stData = Msg[i];

					// The result buffers point into pOutBuffer, so their bytes are copied to
					// managed arrays before the finally block frees it.
					if (pData == null && stData.BufferType == NTLMApi.SECBUFFER_DATA && stData.cbBuffer > 0 &&
					    stData.pvBuffer != IntPtr.Zero)
					{
						pData = new byte[stData.cbBuffer];
						Marshal.Copy(stData.pvBuffer, pData, 0, pData.Length);
					}
					else if (pLastChallenge == null && stData.BufferType == NTLMApi.SECBUFFER_EXTRA &&
					         stData.cbBuffer > 0 && stData.pvBuffer != IntPtr.Zero)
					{
						pLastChallenge = new byte[stData.cbBuffer];
						Marshal.Copy(stData.pvBuffer, pLastChallenge, 0, pLastChallenge.Length);
					}
				}

				if (hr == (int)NTLMApi.SEC_I_RENEGOTIATE)
				{
					Handshake(pLastChallenge);

					renegotiated = true;
					return null;
				}

				// Trailing bytes from the next record are added to extraData through
				// zkfkkepv.znviablg, so the caller can read them through ExtraData.
				if(pLastChallenge != null)
					this.extraData = zkfkkepv.znviablg(this.extraData, pLastChallenge, 0, pLastChallenge.Length);

				return pData;
			}
			finally
			{
				if (pOutBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pOutBuffer);
				}

				if (pBuffer != IntPtr.Zero)
				{
					SspiHandler.FreeUnmangedData(ref pBuffer);
				}
			}
		}

		/// <summary>
		/// Releases the expiry block, the security context and the credential handle, each only if
		/// present. Each is cleared or flagged off, so calling Free again does nothing.
		/// </summary>
		public void Free()
		{
			if (expiry != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(expiry);
				expiry = IntPtr.Zero;
			}

			if (contextCreated)
			{
				NTLMApi.DeleteSecurityContext(ref this.contextHandle);
				contextCreated = false;
			}

			if (credentialsAcquired)
			{
				NTLMApi.FreeCredentialsHandle(ref this.credentialHandle);
				credentialsAcquired = false;
			}
		}
}
