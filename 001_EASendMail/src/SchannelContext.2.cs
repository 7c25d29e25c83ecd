using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal sealed class SchannelContext {


		IntPtr expiry = IntPtr.Zero;
		private bool contextCreated;
		private bool credentialsAcquired;
		private zkfkkern transport;
		private string targetName = "";
		private EASendMail.SmtpClient client;
		private zkfkkers.zkolbbhq credentialHandle;
		private zkfkkers.zkolbbhq contextHandle;
		private zkfkkers.zkolbbhk streamSizes;
		private zkfkkepv extraData = new();

		public void AcquireCredentials( IntPtr certificate, string target, zkfkkern stream, EASendMail.SmtpClient smtpClient)
		{
			zkfkkers.zkolbbhl pcs = new zkfkkers.zkolbbhl();
			zkfkkers.zkolbbhm podt = new zkfkkers.zkolbbhm();
			client = smtpClient;

			int hr;
			contextCreated = false;

			expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkfkkers.zkolbbhr)) * 2);

			targetName = target;

			transport = stream;
			credentialsAcquired = false;
			pcs = new zkfkkers.zkolbbhl();

			if (certificate != IntPtr.Zero)
			{
				pcs.ztwpadrd = 1;
				pcs.ztwpadre = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
				Marshal.WriteIntPtr(pcs.ztwpadre, certificate);
			}

            pcs.ztwpadrc = zkfkkers.zbbrdcsx;
			pcs.ztwpadrk = 0;
			pcs.ztwpadri = 0;
			pcs.ztwpadrj = System.IntPtr.Zero;
			pcs.ztwpadro = zkfkkers.zbbrdcss | zkfkkers.zbbrdcst;

			podt = new zkfkkers.zkolbbhm();
			podt.zmpejohc = zkfkkers.zbbrdcsy;
			podt.zmpejohk = zkfkkers.zbbrdcss | zkfkkers.zbbrdcst;

			hr = (int)zkfkkers.zbbrdctf;
			if (certificate == IntPtr.Zero)
			hr = zkfkkers.znbrgxhq(null,
			                        zkfkkers.zbbrdcsl, zkfkkers.zbbrdcso, System.IntPtr.Zero,
			                        ref podt, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);

			// If a client certificate is given or the first credential call fails, a second attempt
			// is made with pcs, which is the structure that carries the client certificate. The first
			// call does not use the certificate, so it is skipped when one is given.
			if (certificate != IntPtr.Zero || hr != (int)zkfkkers.zbbrdctf)
			{
				hr = zkfkkers.znbrgxhp(null, zkfkkers.zbbrdcsl, zkfkkers.zbbrdcso,
				                       System.IntPtr.Zero, ref pcs, System.IntPtr.Zero,
				                       System.IntPtr.Zero, ref credentialHandle, expiry);
			}

			// The certificate pointer array is only needed during the credential call, so it is
			// freed whether or not the call succeeded.
			if (certificate != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pcs.ztwpadre);
			}

			if (hr != (int)zkfkkers.zbbrdctf)
			{
				throw new Win32Exception(hr);
			}

			credentialsAcquired = true;
		}

		/// <summary>
		/// Uses only the pcs-based credential call, without trying the podt structure first.
		/// </summary>
		public void AcquireLegacyCredentials( IntPtr certificate, string target, zkfkkern stream, EASendMail.SmtpClient smtpClient)
		{
			zkfkkers.zkolbbhl pcs = new zkfkkers.zkolbbhl();
			int hr;
			client = smtpClient;

			contextCreated = false;
			expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkfkkers.zkolbbhr)) * 2);

			targetName = target;

			transport = stream;
			credentialsAcquired = false;

			pcs = new zkfkkers.zkolbbhl();

			if (certificate != IntPtr.Zero)
			{
				pcs.ztwpadrd = 1;
				pcs.ztwpadre = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
				Marshal.WriteIntPtr(pcs.ztwpadre, certificate);
			}

            pcs.ztwpadrc = zkfkkers.zbbrdcsx;
			pcs.ztwpadrk = 0;
			pcs.ztwpadri = 0;
			pcs.ztwpadrj = System.IntPtr.Zero;
			pcs.ztwpadro = zkfkkers.zbbrdcss | zkfkkers.zbbrdcst;

			hr = zkfkkers.znbrgxhp(null, zkfkkers.zbbrdcsl, zkfkkers.zbbrdcso,
			                        System.IntPtr.Zero, ref pcs, System.IntPtr.Zero,
			                        System.IntPtr.Zero, ref credentialHandle, expiry);

			if (certificate != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pcs.ztwpadre);
			}

			if (hr != (int)zkfkkers.zbbrdctf)
			{
				throw new Win32Exception(hr);
			}

			credentialsAcquired = true;
		}

		public void StartHandshake()
		{
			byte[] inArray = CreateClientHello();

			transport.zlgjiwxv(inArray, 0, inArray.Length);
			client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50634));
			// Passing null leaves digestLength at zero, so the first loop pass reads the server's
			// reply to the hello just sent.
			Handshake(null);
		}

		private void Handshake(byte[] initialData)
		{
			uint dwSSPIFlags = 0;
			uint pfContextAttr = 0;
			zkfkkers.zkolbbho[] outSecurityToken;
			zkfkkers.zkolbbho owt;
			byte[] tmp;

			int digestBlockSize = 128 * 1024;
			// The buffer is one byte larger than the read limit, and reads never fill that last
			// byte.
			byte[] digestBlocks = new byte[digestBlockSize + 1];
			int digestLength = 0;
			IntPtr pInBuffer = IntPtr.Zero;
			IntPtr pOutBuffer = IntPtr.Zero;
			IntPtr digest = IntPtr.Zero;

			try
			{
				int hr = (int)zkfkkers.zbbrdcth;

				if (initialData != null && initialData.Length > 0)
				{
					Buffer.BlockCopy(initialData, 0, digestBlocks, 0, initialData.Length);
					digestLength = initialData.Length;
				}

				while (hr == (int)zkfkkers.zbbrdcth || hr == (int)zkfkkers.zbbrdctk || hr == (int)zkfkkers.zbbrdctl)
				{
					// Reads only when nothing is buffered or the last call asked for more input.
					// Otherwise leftover bytes from the previous round are processed first. Each
					// read is capped so the total never exceeds digestBlockSize.
					if (digestLength == 0 || hr == (int)zkfkkers.zbbrdctk)
					{
						digestLength += transport.zlgjiwxw(digestBlocks, digestLength,
						                          digestBlockSize - digestLength);

                        client.zencuelx.zyvpxshk(string.Format(kfkkeru.zkqothuf(50457), digestLength));
					}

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
						zkfkkerr.zjirwvaq(ref pOutBuffer);
					}

					if (pInBuffer != IntPtr.Zero)
					{
                        client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49449));
						zkfkkerr.zjirwvaq(ref pInBuffer);
					}

					zkfkkerr sd = new zkfkkerr();

					sd.zjirwval(new zkfkkers.zkolbbho
					             {
					             	zfivudup = (uint)digestLength, zfivuduq = zkfkkers.zbbrdcua,
					             	zfivudur = digest
					             });

					sd.zjirwval(new zkfkkers.zkolbbho
					             {
					             	zfivudup = 0, zfivuduq = zkfkkers.zbbrdcty,
					             	zfivudur = IntPtr.Zero
					             });

                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49494));

					pOutBuffer = sd.zjirwvan(zkfkkers.zbbrdctx);

					dwSSPIFlags = zkfkkers.zbbrdctq |
					              zkfkkers.zbbrdctr |
					              zkfkkers.zbbrdcts |
					              zkfkkers.zbbrdctu |
					              zkfkkers.zbbrdctt |
					              zkfkkers.zbbrdctv;

					zkfkkerr outDesc = new zkfkkerr();

					outDesc.zjirwval(new zkfkkers.zkolbbho
					                  {
					                  	zfivudup = 0, zfivuduq = zkfkkers.zbbrdcua,
					                  	zfivudur = IntPtr.Zero
					                  });

					client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49869));
					pInBuffer = outDesc.zjirwvan(zkfkkers.zbbrdctx);

					client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49835));
					pfContextAttr = 0;

					hr = zkfkkers.znbrgxht(ref credentialHandle, ref contextHandle, System.IntPtr.Zero,
					                        dwSSPIFlags, 0, zkfkkers.zbbrdctw, pOutBuffer, 0,
					                        ref contextHandle, pInBuffer, ref pfContextAttr, expiry);

					client.zencuelx.zyvpxshk(string.Format(kfkkeru.zkqothuf(49899), hr));

					// An output token is sent on success, on continue, and also on a failure
					// status when the returned attributes carry the zbbrdctu flag. That way the
					// server still receives the provider's reply in that case.
					if (hr == (int)zkfkkers.zbbrdctf ||
					    hr == (int)zkfkkers.zbbrdcth ||
					    (hr < 0 && (pfContextAttr & zkfkkers.zbbrdctu) != 0))
					{
						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49535));

						outSecurityToken = zkfkkerr.zjirwvar(pInBuffer);

						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49818));

						if (outSecurityToken.Length > 0 &&
						    outSecurityToken[0].zfivudur != IntPtr.Zero &&
						    outSecurityToken[0].zfivudup > 0)
						{
							byte[] token = new byte[outSecurityToken[0].zfivudup];
							Marshal.Copy(outSecurityToken[0].zfivudur, token, 0, token.Length);

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49681));
							// The token memory belongs to the provider. It is copied to a managed
							// array first and released through znbrgxhn before the bytes are
							// written.
							zkfkkers.znbrgxhn(outSecurityToken[0].zfivudur);

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49720));
							transport.zlgjiwxv(token, 0, token.Length);
						}

						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49734));
					}

					if (hr == (int)zkfkkers.zbbrdctk)
					{
						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(49749));
					}
					else if (hr == (int)zkfkkers.zbbrdctf)
					{
						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50054));

						zkfkkers.zkolbbho[] inSecurityToken = zkfkkerr.zjirwvar(pOutBuffer);

						client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50082));

						if (inSecurityToken.Length > 1 &&
						    inSecurityToken[1].zfivuduq == zkfkkers.zbbrdcub &&
						    inSecurityToken[1].zfivudup > 0)
						{
							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50096));
							owt = inSecurityToken[1];
							tmp = new byte[owt.zfivudup];

							// The extra bytes are the unconsumed tail of digestBlocks, so they are
							// copied from digestLength minus their size. For example, with 1000
							// bytes read and 200 reported extra, bytes 800 to 999 are kept.
							Buffer.BlockCopy(digestBlocks, (int)(digestLength - owt.zfivudup),
							                 tmp, 0, tmp.Length);

							// The leftover bytes are application data that arrived with the last
							// handshake message. They are kept in extraData for the caller to
							// decrypt before reading the transport again.
							extraData = (zkfkkepv)tmp;

                            client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52715));

							return;
						}

                        client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52526));

						extraData.znviabke();
						return;
					}
					else
					{
						// Any other negative status ends the handshake with an exception, and the
						// finally block releases native buffers.
						if (hr < 0)
						{
							throw new Win32Exception(hr);
						}

						// The zbbrdctl status is turned back into the continue status so the loop
						// runs another round.
						if (hr == (int)zkfkkers.zbbrdctl)
						{
							hr = (int)zkfkkers.zbbrdcth;
							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52562));
						}
						else
						{
							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52526));

							extraData.znviabke();

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52873));

							zkfkkers.zkolbbho[] inSecurityToken1 = zkfkkerr.zjirwvar(pOutBuffer);

							client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(50082));

							if (inSecurityToken1.Length > 1 &&
							    inSecurityToken1[1].zfivuduq == zkfkkers.zbbrdcub &&
							    inSecurityToken1[1].zfivudup > 0)
							{
								client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52903));
								var stPad = inSecurityToken1[1];
								var tmp1 = new byte[stPad.zfivudup];
								// Moves the unconsumed tail to the front of digestBlocks so the
								// next round feeds only those bytes. For example, 1000 read and
								// 300 extra leaves digestLength at 300, holding the old bytes 700
								// to 999.
								Buffer.BlockCopy(digestBlocks, (int)(digestLength - stPad.zfivudup),
								                 tmp1, 0, tmp1.Length);
								digestLength = tmp1.Length;
								Buffer.BlockCopy(tmp1, 0, digestBlocks, 0, digestLength);
								client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52931));
							}
							else
							{
								// Every received byte was consumed, so the next pass reads fresh
								// input from the transport.
								digestLength = 0;
							}
						}
					}
				}
			}
			finally
			{
				if (digest != IntPtr.Zero)
				{
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52969));
					Marshal.FreeHGlobal(digest);
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52991));
				}

				if (pOutBuffer != IntPtr.Zero)
				{
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52748));
					zkfkkerr.zjirwvaq(ref pOutBuffer);
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52991));
				}

				if (pInBuffer != IntPtr.Zero)
				{
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52773));
					zkfkkerr.zjirwvaq(ref pInBuffer);
                    client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(52991));
				}
			}
		}

		public bool HasExtraData => this.extraData.zprvgsjz > 0;

		public byte[] ExtraData => this.extraData.zprvgska;

		public void ClearExtraData()
		{
			this.extraData.znviabke();
		}

		private byte[] CreateClientHello()
		{
			uint InCdwFlags = 0;
			uint OutPutcdwFlags = 0;
			int hr;
			zkfkkers.zkolbbho[] outSecurityToken;
			byte[] chBuff;
			IntPtr pOutBuffer = IntPtr.Zero;

			try
			{
				zkfkkerr j = new zkfkkerr();
				var csbt = new zkfkkers.zkolbbho
				{
					zfivudup = 0,
					zfivuduq = zkfkkers.zbbrdcua,
					zfivudur = IntPtr.Zero
				};

				j.zjirwval(csbt);
				pOutBuffer = j.zjirwvan(zkfkkers.zbbrdctx);

				InCdwFlags = zkfkkers.zbbrdctq |
				            zkfkkers.zbbrdctr |
				            zkfkkers.zbbrdcts |
				            zkfkkers.zbbrdctu |
				            zkfkkers.zbbrdctt |
				            zkfkkers.zbbrdctv;
				OutPutcdwFlags = 0;

				client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(53103));

				hr = zkfkkers.znbrgxhr(ref credentialHandle, System.IntPtr.Zero, this.targetName,
				                        InCdwFlags,
				                        0,
				                        zkfkkers.zbbrdctw, System.IntPtr.Zero, 0,
				                        ref contextHandle, pOutBuffer, ref OutPutcdwFlags, expiry);

				// The first context call must return the continue status. Anything else, including
				// immediate success, throws.
				if (hr != (int)zkfkkers.zbbrdcth)
				{
					throw new Win32Exception(hr);
				}

				// From here on the context handle exists, so Free must delete it.
				contextCreated = true;

				client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(51225));

				outSecurityToken = zkfkkerr.zjirwvar(pOutBuffer);

				if (outSecurityToken.Length > 0 &&
				    outSecurityToken[0].zfivudup > 0 &&
				    outSecurityToken[0].zfivudur != IntPtr.Zero)
				{
					chBuff = new byte[outSecurityToken[0].zfivudup];
					Marshal.Copy(outSecurityToken[0].zfivudur, chBuff, 0, (int)outSecurityToken[0].zfivudup);
					zkfkkers.znbrgxhn(outSecurityToken[0].zfivudur);
					return chBuff;
				}

				// A continue status with no output token leaves nothing to send, so this is
				// reported as an error.
				client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(51294));
				throw new Win32Exception((int)zkfkkers.zbbrdctl);
			}
			finally
			{
				if (pOutBuffer != IntPtr.Zero)
				{
					client.zencuelx.zyvpxshk(kfkkeru.zkqothuf(51322));
					zkfkkerr.zjirwvaq(ref pOutBuffer);
					pOutBuffer = IntPtr.Zero;
				}
			}
		}

		public int GetMaxMessageSize()
		{
			int hr = zkfkkers.znbrgxhx(ref this.contextHandle, zkfkkers.zbbrdcto, ref this.streamSizes);
			if (hr < 0)
			{
				throw new Win32Exception(hr);
			}
			// One byte below the provider's maximum message size, and Encrypt enforces the same
			// limit. If the provider reports 16384, callers may send at most 16383 bytes per call.
			return (int)this.streamSizes.zhyanqce - 1;
		}

		public byte[] Encrypt(byte[] buffer, int offset, int count)
		{
			IntPtr outBuff = IntPtr.Zero;
			IntPtr pOutBuffer = IntPtr.Zero;

			try
			{
				int cbMessage = count;

				// A larger count must be split by the caller into chunks no bigger than
				// GetMaxMessageSize. Encrypt relies on streamSizes being filled by
				// GetMaxMessageSize first.
				if (cbMessage > (this.streamSizes.zhyanqce - 1))
				{
					throw new ArgumentOutOfRangeException( kfkkeru.zkqothuf(51646));
				}

				// Header, message and trailer share one contiguous block, laid out as header, then
				// data, then trailer. The sealed record can then be copied out from the start of
				// the block in one piece.
				pOutBuffer = Marshal.AllocHGlobal((int)(this.streamSizes.zhyanqcc + this.streamSizes.zhyanqce + this.streamSizes.zhyanqcd));

				IntPtr pInput;
				pInput = new IntPtr(pOutBuffer.ToInt64() + (int)this.streamSizes.zhyanqcc);

				Marshal.Copy(buffer, offset, pInput, cbMessage);

				// Prepare the data buffer.
				var outSecurityToken = new zkfkkerr();

				outSecurityToken.zjirwval(new zkfkkers.zkolbbho { zfivuduq = zkfkkers.zbbrdcud, zfivudur = pOutBuffer, zfivudup = this.streamSizes.zhyanqcc });
				outSecurityToken.zjirwval(new zkfkkers.zkolbbho { zfivuduq = zkfkkers.zbbrdctz, zfivudur = pInput, zfivudup = (uint)cbMessage });
				outSecurityToken.zjirwval(new zkfkkers.zkolbbho { zfivuduq = zkfkkers.zbbrdcuc, zfivudur = IntPtr.Add(pInput, (int)cbMessage), zfivudup = this.streamSizes.zhyanqcd });

				outSecurityToken.zjirwval(new zkfkkers.zkolbbho { zfivuduq = zkfkkers.zbbrdcty, zfivudur = IntPtr.Zero, zfivudup = 0 });

				outBuff = outSecurityToken.zjirwvan(zkfkkers.zbbrdctx);

				int hr = zkfkkers.znbrgxhy(ref this.contextHandle, 0, outBuff, 0);

				if (hr < 0)
				{
					throw new Win32Exception(hr);
				}

				// Extract Token
				byte[] mbuff;

				zkfkkers.zkolbbho[] thisToken = zkfkkerr.zjirwvar(outBuff);

				// The result length is the sizes the provider wrote back for the three buffers.
				// This can be shorter than the allocated block when the trailer is not fully used.
				var tlen = (int)(thisToken[0].zfivudup + thisToken[1].zfivudup + thisToken[2].zfivudup);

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
					zkfkkerr.zjirwvaq(ref outBuff);
				}
			}
		}

		public byte[] Decrypt(byte[] buffer, int offset, int count, ref bool renegotiated)
		{
			renegotiated = false;
			IntPtr pBuffer = IntPtr.Zero;
			IntPtr pOutBuffer = IntPtr.Zero;

			try
			{
				// Allocates one extra byte so the allocation is never zero-sized, even when count
				// is 0.
				pOutBuffer = Marshal.AllocHGlobal(count + 1);

				Marshal.Copy(buffer, offset, pOutBuffer, count);

				var pMsg = new zkfkkerr();

				pMsg.zjirwval(new zkfkkers.zkolbbho
				               {
				               	zfivuduq = zkfkkers.zbbrdctz,
				               	zfivudup = (uint)count,
				               	zfivudur = pOutBuffer
				               });

				// Three empty buffers are supplied for the provider to fill with the decrypted
				// data and any leftover or header and trailer parts.
				for (int i = 1; i <= 3; i++)
				{
					pMsg.zjirwval(new zkfkkers.zkolbbho { zfivuduq = zkfkkers.zbbrdcty, zfivudup = 0, zfivudur = IntPtr.Zero });
				}

				pBuffer = pMsg.zjirwvan(zkfkkers.zbbrdctx);

				uint uQop = 0;
				int hr = zkfkkers.znbrgxhz(ref contextHandle, pBuffer, 0, ref uQop);

				// A null return with renegotiated false means the record is incomplete. The caller
				// must supply more bytes together with these and call again.
				if (hr == (int)zkfkkers.zbbrdctk)
				{
					return null;
				}

				if (hr != (int)zkfkkers.zbbrdctf &&
				    hr != (int)zkfkkers.zbbrdctm &&
				    hr != (int)zkfkkers.zbbrdctn)
				{
					throw new Win32Exception(hr);
				}

				byte[] pData = null;
				byte[] pLastChallenge = null;

				zkfkkers.zkolbbho[] Msg = zkfkkerr.zjirwvar(pBuffer);

				for (var i = 0; i < Msg.Length; i++)
				{
					var stData = Msg[i];

					// Only the first non-empty data buffer and the first non-empty leftover buffer
					// are taken. Any later ones are ignored.
					if (pData == null && stData.zfivuduq == zkfkkers.zbbrdctz && stData.zfivudup > 0 &&
					    stData.zfivudur != IntPtr.Zero)
					{
						pData = new byte[stData.zfivudup];
						Marshal.Copy(stData.zfivudur, pData, 0, pData.Length);
					}
					else if (pLastChallenge == null && stData.zfivuduq == zkfkkers.zbbrdcub &&
					         stData.zfivudup > 0 && stData.zfivudur != IntPtr.Zero)
					{
						pLastChallenge = new byte[stData.zfivudup];
						Marshal.Copy(stData.zfivudur, pLastChallenge, 0, pLastChallenge.Length);
					}
				}

				// On this status the bytes left over after the record start a new handshake. The
				// method returns null with renegotiated set, so the caller retries reading
				// afterward.
				if (hr == (int)zkfkkers.zbbrdctm)
				{
					Handshake(pLastChallenge);

					renegotiated = true;
					return null;
				}

				// Leftover bytes are appended to any already held, not replacing them, so their
				// order with earlier leftovers is preserved.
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
					zkfkkerr.zjirwvaq(ref pBuffer);
				}
			}
		}

		/// <summary>
		/// Each handle is released only if it was created, and its flag is reset afterward. Calling
		/// Free twice therefore does nothing the second time.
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
				zkfkkers.znbrgxhv(ref this.contextHandle);
				contextCreated = false;
			}

			if (credentialsAcquired)
			{
				zkfkkers.znbrgxhw(ref this.credentialHandle);
				credentialsAcquired = false;
			}
		}
}
