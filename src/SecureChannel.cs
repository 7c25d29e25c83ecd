/// <summary>
/// Holds a credential handle and a security context for an EASendMail.SmtpClient connection, and
/// uses them to run a handshake over the zhdrvvqd transport and then to encrypt and decrypt data. A
/// caller first runs AcquireCredentials or AcquireLegacyCredentials, which store the transport,
/// client and target name and allocate expiryBuffer. Handshake then sends the token from
/// CreateInitialToken and lets ReadHandshake exchange tokens until the call reports completion.
/// GetMaxMessageSize must run before Encrypt, because it fills streamSizes, which Encrypt uses to
/// size its header, data and trailer. Bytes received past the end of a handshake or a decrypted
/// record are kept in extraData for the caller, and Release frees the buffer, context and
/// credentials as their flags allow.
/// </summary>
internal sealed class SecureChannel
{
	/// <summary>
	/// Unmanaged block sized for two zwghoroy values. It is passed as the last argument to the
	/// credential and context calls, allocated by either Acquire method and freed only in Release.
	/// </summary>
	System.IntPtr expiryBuffer = System.IntPtr.Zero;
	string targetName = "";
	/// <summary>
	/// credentialHandle is filled by the Acquire methods. contextHandle is first filled by
	/// CreateInitialToken and then passed by ref to zljadwft, zljadwfx, zljadwfy, zljadwfz and
	/// zljadwfv.
	/// </summary>
	zhdrvvqi.zwghorox credentialHandle;
	zhdrvvqi.zwghorox contextHandle;
	/// <summary>
	/// These flags record which handles exist, so Release frees only those; each is set only after
	/// the call that creates its handle has returned success.
	/// </summary>
	bool credentialsAcquired = false;
	bool contextCreated = false;
	zhdrvvqd transport;
	EASendMail.SmtpClient client;
	/// <summary>
	/// Holds bytes received beyond the end of a handshake or a decrypted record; HasExtraData and
	/// ExtraData expose them.
	/// </summary>
	ByteString extraData = new ByteString();
	/// <summary>
	/// Filled by GetMaxMessageSize. Encrypt reads zuykiynd, zuykiynf and zuykiyne from it as the
	/// header size, the maximum data size and the trailer size.
	/// </summary>
	zhdrvvqi.zwghoror streamSizes = new zhdrvvqi.zwghoror();

	/// <summary>
	/// Returns only once a credential handle exists. A failing status is thrown as a Win32Exception
	/// with that code and leaves credentialsAcquired false.
	/// </summary>
	public void AcquireCredentials(System.IntPtr certificateContext, string target, zhdrvvqd stream, EASendMail.SmtpClient smtpClient)
	{
		zhdrvvqi.zwghoros schannelCredential;
		zhdrvvqi.zwghorot tlsCredential;
		int result;

		client = smtpClient;
		transport = stream;
		targetName = target;
		// Allocated before any native call, so Release can still free it when acquisition throws.
		expiryBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(zhdrvvqi.zwghoroy)) * 2);
		credentialsAcquired = false;
		contextCreated = false;

		schannelCredential = new zhdrvvqi.zwghoros();
		// With a certificate, zumjrdmq points to an unmanaged one-entry array holding the
		// certificate context, and zumjrdmp gives its count of 1.
		if (certificateContext != System.IntPtr.Zero)
		{
			schannelCredential.zumjrdmp = 1;
			schannelCredential.zumjrdmq = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.IntPtr)));
			System.Runtime.InteropServices.Marshal.WriteIntPtr(schannelCredential.zumjrdmq, certificateContext);
		}
		schannelCredential.zumjrdmo = zhdrvvqi.zqrlyktx;
		schannelCredential.zumjrdmw = 0;
		schannelCredential.zumjrdmu = 0;
		schannelCredential.zumjrdmv = System.IntPtr.Zero;
		schannelCredential.zumjrdna = zhdrvvqi.zqrlykts | zhdrvvqi.zqrlyktt;

		tlsCredential = new zhdrvvqi.zwghorot();
		tlsCredential.zsbkrqsl = zhdrvvqi.zqrlykty;
		tlsCredential.zsbkrqst = zhdrvvqi.zqrlykts | zhdrvvqi.zqrlyktt;

		// The first credential structure is tried first when no certificate is given. Only if one
		// is given or that call fails is the older structure, which carries the certificate,
		// tried, so the result checked below belongs to whichever call ran last.
		result = (int)zhdrvvqi.zqrlykuf;
		if (certificateContext == System.IntPtr.Zero)
			result = zhdrvvqi.zljadwfq(null, zhdrvvqi.zqrlyktl, zhdrvvqi.zqrlykto, System.IntPtr.Zero, ref tlsCredential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiryBuffer);
		if (certificateContext != System.IntPtr.Zero || result != (int)zhdrvvqi.zqrlykuf)
		{
			result = zhdrvvqi.zljadwfp(null, zhdrvvqi.zqrlyktl, zhdrvvqi.zqrlykto, System.IntPtr.Zero, ref schannelCredential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiryBuffer);
		}

		// The one-entry array is freed before the status is checked, so it is released on failure
		// too.
		if (certificateContext != System.IntPtr.Zero)
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(schannelCredential.zumjrdmq);
		}
		if (result != (int)zhdrvvqi.zqrlykuf)
		{
			throw new System.ComponentModel.Win32Exception(result);
		}
		credentialsAcquired = true;
	}

	/// <summary>
	/// Same setup as AcquireCredentials, but it calls only zljadwfp with the zwghoros structure and
	/// never tries zwghorot first.
	/// </summary>
	public void AcquireLegacyCredentials(System.IntPtr certificateContext, string target, zhdrvvqd stream, EASendMail.SmtpClient smtpClient)
	{
		zhdrvvqi.zwghoros schannelCredential;
		int result;

		client = smtpClient;
		transport = stream;
		targetName = target;
		expiryBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(zhdrvvqi.zwghoroy)) * 2);
		credentialsAcquired = false;
		contextCreated = false;

		schannelCredential = new zhdrvvqi.zwghoros();
		if (certificateContext != System.IntPtr.Zero)
		{
			schannelCredential.zumjrdmp = 1;
			schannelCredential.zumjrdmq = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.IntPtr)));
			System.Runtime.InteropServices.Marshal.WriteIntPtr(schannelCredential.zumjrdmq, certificateContext);
		}
		schannelCredential.zumjrdmo = zhdrvvqi.zqrlyktx;
		schannelCredential.zumjrdmw = 0;
		schannelCredential.zumjrdmu = 0;
		schannelCredential.zumjrdmv = System.IntPtr.Zero;
		schannelCredential.zumjrdna = zhdrvvqi.zqrlykts | zhdrvvqi.zqrlyktt;

		result = zhdrvvqi.zljadwfp(null, zhdrvvqi.zqrlyktl, zhdrvvqi.zqrlykto, System.IntPtr.Zero, ref schannelCredential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiryBuffer);

		if (certificateContext != System.IntPtr.Zero)
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(schannelCredential.zumjrdmq);
		}
		if (result != (int)zhdrvvqi.zqrlykuf)
		{
			throw new System.ComponentModel.Win32Exception(result);
		}
		credentialsAcquired = true;
	}

	/// <summary>
	/// Requires a prior Acquire call. It writes the first token to the transport and then continues
	/// the exchange with no bytes already held.
	/// </summary>
	public void Handshake()
	{
		byte[] token = CreateInitialToken();

		transport.zhfwmnxz(token, 0, token.Length);
		client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14590));
		ReadHandshake(null);
	}

	/// <summary>
	/// Runs the token-exchange loop. initialData, passed by Decrypt, is treated as the first bytes
	/// of input; when it is null or empty, the loop starts by reading.
	/// </summary>
	private void ReadHandshake(byte[] initialData)
	{
		// The buffer gets one byte beyond bufferSize, and each read is limited to bufferSize minus
		// the bytes already held.
		int bufferSize = 128 * 1024;
		byte[] buffer = new byte[bufferSize + 1];
		uint contextFlags, contextAttributes;
		int received;
		System.IntPtr outputBuffers = System.IntPtr.Zero;
		System.IntPtr inputBuffers = System.IntPtr.Zero;
		System.IntPtr inputData = System.IntPtr.Zero;
		zhdrvvqi.zwghorov[] buffers;
		int result;

		try
		{
			received = 0;
			result = (int)zhdrvvqi.zqrlykuh;
			if (initialData != null && initialData.Length > 0)
			{
				System.Buffer.BlockCopy(initialData, 0, buffer, 0, initialData.Length);
				received = initialData.Length;
			}

			// The loop continues on zqrlykuh, zqrlykuk or zqrlykul. It returns on zqrlykuf and
			// throws on any other negative status.
			while (result == (int)zhdrvvqi.zqrlykuh || result == (int)zhdrvvqi.zqrlykuk || result == (int)zhdrvvqi.zqrlykul)
			{
				// New bytes are appended after those already held. On zqrlykuk the held bytes are
				// kept and more are read, instead of starting over.
				if (received == 0 || result == (int)zhdrvvqi.zqrlykuk)
				{
					int bytesRead = transport.zhfwmnya(buffer, received, bufferSize - received);
					if (bytesRead <= 0)
					{
						throw new System.IO.IOException("The connection was closed during the handshake.");
					}
					received += bytesRead;
					client._sessionState.WriteVerbose(string.Format(hdrvvqk.zowyhdpz(14558), received));
				}

				// Copies and descriptors from the previous round are freed before they are
				// rebuilt, so one set is alive at a time and the finally block frees the last one.
				if (inputData != System.IntPtr.Zero)
				{
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14641));
					System.Runtime.InteropServices.Marshal.FreeHGlobal(inputData);
					inputData = System.IntPtr.Zero;
				}

				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14626));
				inputData = System.Runtime.InteropServices.Marshal.AllocHGlobal(received);
				System.Runtime.InteropServices.Marshal.Copy(buffer, 0, inputData, received);

				if (inputBuffers != System.IntPtr.Zero)
				{
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14599));
					zhdrvvqh.zphdtlvc(ref inputBuffers);
				}
				if (outputBuffers != System.IntPtr.Zero)
				{
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14697));
					zhdrvvqh.zphdtlvc(ref outputBuffers);
				}

				// Input is one zqrlykva buffer with every held byte plus an empty zqrlykuy entry,
				// which is read back afterwards to find trailing bytes that were not consumed.
				zhdrvvqh inputDescriptor = new zhdrvvqh();
				zhdrvvqi.zwghorov secBuffer;

				secBuffer = new zhdrvvqi.zwghorov();
				secBuffer.zrtquyed = zhdrvvqi.zqrlykva;
				secBuffer.zrtquyec = (uint)received;
				secBuffer.zrtquyee = inputData;
				inputDescriptor.zphdtlux(secBuffer);

				secBuffer = new zhdrvvqi.zwghorov();
				secBuffer.zrtquyed = zhdrvvqi.zqrlykuy;
				secBuffer.zrtquyec = 0;
				secBuffer.zrtquyee = System.IntPtr.Zero;
				inputDescriptor.zphdtlux(secBuffer);

				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14778));
				inputBuffers = inputDescriptor.zphdtluz(zhdrvvqi.zqrlykux);

				// Same request flags as CreateInitialToken uses.
				contextFlags = zhdrvvqi.zqrlykuq | zhdrvvqi.zqrlykur | zhdrvvqi.zqrlykus | zhdrvvqi.zqrlykuu | zhdrvvqi.zqrlykut | zhdrvvqi.zqrlykuv;

				zhdrvvqh outputDescriptor = new zhdrvvqh();
				secBuffer = new zhdrvvqi.zwghorov();
				secBuffer.zrtquyed = zhdrvvqi.zqrlykva;
				secBuffer.zrtquyec = 0;
				secBuffer.zrtquyee = System.IntPtr.Zero;
				outputDescriptor.zphdtlux(secBuffer);

				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14844));
				outputBuffers = outputDescriptor.zphdtluz(zhdrvvqi.zqrlykux);

				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14750));
				contextAttributes = 0;
				// contextHandle is passed as both the existing and the output context, so each
				// round continues the context that CreateInitialToken started.
				result = zhdrvvqi.zljadwft(ref credentialHandle, ref contextHandle, System.IntPtr.Zero, contextFlags, 0, zhdrvvqi.zqrlykuw, inputBuffers, 0, ref contextHandle, outputBuffers, ref contextAttributes, expiryBuffer);
				client._sessionState.WriteVerbose(string.Format(hdrvvqk.zowyhdpz(15906), result));

				// A token is sent on zqrlykuf, on zqrlykuh, or on a negative status with the
				// zqrlykuu attribute set, so the peer receives it before the error below is
				// thrown.
				if (result == (int)zhdrvvqi.zqrlykuf || result == (int)zhdrvvqi.zqrlykuh || (result < 0 && (contextAttributes & zhdrvvqi.zqrlykuu) != 0))
				{
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(14814));
					buffers = zhdrvvqh.zphdtlvd(outputBuffers);
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15921));
					if (buffers.Length > 0)
					{
						if (buffers[0].zrtquyee != System.IntPtr.Zero && buffers[0].zrtquyec > 0)
						{
							byte[] token = new byte[(int)buffers[0].zrtquyec];
							System.Runtime.InteropServices.Marshal.Copy(buffers[0].zrtquyee, token, 0, token.Length);
							client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15884));
							// The token is copied to managed memory before zljadwfn releases the
							// native buffer, and only then written to the transport.
							zhdrvvqi.zljadwfn(buffers[0].zrtquyee);
							client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15958));
							transport.zhfwmnxz(token, 0, token.Length);
						}
					}
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15960));
				}

				if (result == (int)zhdrvvqi.zqrlykuk)
				{
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15947));
				}
				else if (result == (int)zhdrvvqi.zqrlykuf)
				{
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16024));
					buffers = zhdrvvqh.zphdtlvd(inputBuffers);
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16124));
					// Leftover bytes sit at the end of buffer. With received at 300 and a 40-byte
					// zqrlykvb entry, bytes 260 to 299 become extraData.
					if (buffers.Length > 1 && buffers[1].zrtquyed == zhdrvvqi.zqrlykvb && buffers[1].zrtquyec > 0)
					{
						client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16110));
						zhdrvvqi.zwghorov extraBuffer = buffers[1];
						byte[] extra = new byte[(int)extraBuffer.zrtquyec];
						System.Buffer.BlockCopy(buffer, (int)(received - extraBuffer.zrtquyec), extra, 0, extra.Length);
						extraData = (ByteString)extra;
						client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16176));
						return;
					}
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16174));
					// With no leftover bytes, extraData is emptied with zgxsulpb, so bytes from an
					// earlier state are not reported.
					extraData.zgxsulpb();
					return;
				}
				else if (result < 0)
				{
					throw new System.ComponentModel.Win32Exception(result);
				}
				else if (result == (int)zhdrvvqi.zqrlykul)
				{
					// zqrlykul is turned into zqrlykuh to stay in the loop. received is unchanged
					// and nonzero, so the same held bytes are passed again without a new read.
					result = (int)zhdrvvqi.zqrlykuh;
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16155));
				}
				else
				{
					// Any other non-negative status continues the exchange, and unconsumed
					// trailing bytes become the next round's input.
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16174));
					extraData.zgxsulpb();
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16235));
					buffers = zhdrvvqh.zphdtlvd(inputBuffers);
					client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16124));
					if (buffers.Length > 1 && buffers[1].zrtquyed == zhdrvvqi.zqrlykvb && buffers[1].zrtquyec > 0)
					{
						client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16205));
						zhdrvvqi.zwghorov extraBuffer = buffers[1];
						byte[] extra = new byte[(int)extraBuffer.zrtquyec];
						System.Buffer.BlockCopy(buffer, (int)(received - extraBuffer.zrtquyec), extra, 0, extra.Length);
						// The leftover bytes move to the front of the buffer. For example, 40
						// leftover bytes out of 300 go to positions 0 to 39 and received becomes
						// 40, so the next round uses them without reading.
						received = extra.Length;
						System.Buffer.BlockCopy(extra, 0, buffer, 0, received);
						client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16289));
					}
					else
					{
						// With nothing left over, received becomes 0, which forces a fresh read at
						// the top of the loop.
						received = 0;
					}
				}
			}
		}
		finally
		{
			// Frees whatever the last round allocated, on completion, on early return and on
			// exception.
			if (inputData != System.IntPtr.Zero)
			{
				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16267));
				System.Runtime.InteropServices.Marshal.FreeHGlobal(inputData);
				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16357));
			}

			if (inputBuffers != System.IntPtr.Zero)
			{
				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16342));
				zhdrvvqh.zphdtlvc(ref inputBuffers);
				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16357));
			}

			if (outputBuffers != System.IntPtr.Zero)
			{
				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16324));
				zhdrvvqh.zphdtlvc(ref outputBuffers);
				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(16357));
			}
		}
	}

	/// <summary>
	/// Checks zywqikof on extraData. ReadHandshake sets or empties extraData, and Decrypt adds to
	/// it.
	/// </summary>
	public bool HasExtraData
	{
		get
		{
			return extraData.zywqikof > 0;
		}
	}

	/// <summary>
	/// Returns zywqikog of extraData. ClearExtraData empties it with zgxsulpb, the same call used
	/// when a handshake ends with no leftover bytes.
	/// </summary>
	public byte[] ExtraData
	{
		get
		{
			return extraData.zywqikog;
		}
	}

	public void ClearExtraData()
	{
		extraData.zgxsulpb();
	}

	/// <summary>
	/// Starts the context with zljadwfr, using targetName and no input, and returns the first token
	/// to send.
	/// </summary>
	private byte[] CreateInitialToken()
	{
		System.IntPtr outputBuffers = System.IntPtr.Zero;
		int result;
		uint contextFlags, contextAttributes;
		zhdrvvqi.zwghorov[] buffers;
		byte[] token;

		try
		{
			zhdrvvqh outputDescriptor = new zhdrvvqh();

			zhdrvvqi.zwghorov secBuffer;
			secBuffer = new zhdrvvqi.zwghorov();
			secBuffer.zrtquyec = 0;
			secBuffer.zrtquyed = zhdrvvqi.zqrlykva;
			secBuffer.zrtquyee = System.IntPtr.Zero;
			outputDescriptor.zphdtlux(secBuffer);

			outputBuffers = outputDescriptor.zphdtluz(zhdrvvqi.zqrlykux);

			contextFlags = zhdrvvqi.zqrlykuq | zhdrvvqi.zqrlykur | zhdrvvqi.zqrlykus | zhdrvvqi.zqrlykuu | zhdrvvqi.zqrlykut | zhdrvvqi.zqrlykuv;
			client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15569));
			contextAttributes = 0;
			result = zhdrvvqi.zljadwfr(ref credentialHandle, System.IntPtr.Zero, targetName, contextFlags, 0, zhdrvvqi.zqrlykuw, System.IntPtr.Zero, 0, ref contextHandle, outputBuffers, ref contextAttributes, expiryBuffer);

			// Only zqrlykuh is accepted here, the status on which ReadHandshake keeps exchanging
			// tokens; zqrlykuf or any other code throws.
			if (result != (int)zhdrvvqi.zqrlykuh)
			{
				throw new System.ComponentModel.Win32Exception(result);
			}

			// Set before the token is checked, so Release deletes the context even when the
			// no-token error below is thrown.
			contextCreated = true;
			client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15644));
			buffers = zhdrvvqh.zphdtlvd(outputBuffers);

			if (buffers.Length > 0 && buffers[0].zrtquyec > 0 && buffers[0].zrtquyee != System.IntPtr.Zero)
			{
				token = new byte[(int)buffers[0].zrtquyec];
				System.Runtime.InteropServices.Marshal.Copy(buffers[0].zrtquyee, token, 0, (int)buffers[0].zrtquyec);
				zhdrvvqi.zljadwfn(buffers[0].zrtquyee);
				return token;
			}

			client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15800));
			// A context that yields no token is reported as a Win32Exception carrying the zqrlykul
			// code.
			throw new System.ComponentModel.Win32Exception((int)zhdrvvqi.zqrlykul);
		}
		finally
		{
			if (outputBuffers != System.IntPtr.Zero)
			{
				client._sessionState.WriteVerbose(hdrvvqk.zowyhdpz(15745));
				zhdrvvqh.zphdtlvc(ref outputBuffers);
				outputBuffers = System.IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// Queries the zqrlykuo attributes of the context into streamSizes and returns zuykiynf minus
	/// one, the same limit Encrypt enforces.
	/// </summary>
	public int GetMaxMessageSize()
	{
		int result = zhdrvvqi.zljadwfx(ref contextHandle, zhdrvvqi.zqrlykuo, ref streamSizes);
		if (result < 0)
		{
			throw new System.ComponentModel.Win32Exception(result);
		}

		return (int)streamSizes.zuykiynf - 1;
	}

	/// <summary>
	/// Copies the data into one unmanaged block laid out as header, data and trailer. It encrypts
	/// the block in place through four descriptor entries and returns the three resulting parts as
	/// one array.
	/// </summary>
	public byte[] Encrypt(byte[] data, int offset, int count)
	{
		int length = count;
		System.IntPtr buffers = System.IntPtr.Zero;
		System.IntPtr memory = System.IntPtr.Zero;
		System.IntPtr dataPointer;
		int result;
		zhdrvvqi.zwghorov[] secBuffers;
		int total;
		byte[] encrypted;

		try
		{
			// A count above zuykiynf minus 1 is rejected, which matches what GetMaxMessageSize
			// reports.
			if (length > (long)(streamSizes.zuykiynf - 1u))
			{
				throw new System.ArgumentOutOfRangeException(hdrvvqk.zowyhdpz(12830));
			}

			// Example: a header of 5, a maximum of 16384 and a trailer of 36 give a 16425-byte
			// block. 100 data bytes start at offset 5, and the trailer pointer is at offset 105.
			memory = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)(streamSizes.zuykiynd + streamSizes.zuykiynf + streamSizes.zuykiyne));
			dataPointer = new System.IntPtr(memory.ToInt64() + (int)streamSizes.zuykiynd);
			System.Runtime.InteropServices.Marshal.Copy(data, offset, dataPointer, length);

			zhdrvvqh descriptor = new zhdrvvqh();
			descriptor.zphdtlux(new zhdrvvqi.zwghorov(){zrtquyed = zhdrvvqi.zqrlykvd, zrtquyec = streamSizes.zuykiynd, zrtquyee = memory});
			descriptor.zphdtlux(new zhdrvvqi.zwghorov(){zrtquyed = zhdrvvqi.zqrlykuz, zrtquyec = (uint)length, zrtquyee = dataPointer});
			descriptor.zphdtlux(new zhdrvvqi.zwghorov(){zrtquyed = zhdrvvqi.zqrlykvc, zrtquyec = streamSizes.zuykiyne, zrtquyee = new System.IntPtr(dataPointer.ToInt64() + length)});
			descriptor.zphdtlux(new zhdrvvqi.zwghorov(){zrtquyed = zhdrvvqi.zqrlykuy, zrtquyec = 0, zrtquyee = System.IntPtr.Zero});
			buffers = descriptor.zphdtluz(zhdrvvqi.zqrlykux);

			result = zhdrvvqi.zljadwfy(ref contextHandle, 0, buffers, 0);
			if (result < 0)
			{
				throw new System.ComponentModel.Win32Exception(result);
			}

			secBuffers = zhdrvvqh.zphdtlvd(buffers);
			// The header, data and trailer lengths after the call are summed and copied from the
			// start of the block. The parts are contiguous because the trailer pointer was placed
			// right after the data.
			total = (int)(secBuffers[0].zrtquyec + secBuffers[1].zrtquyec + secBuffers[2].zrtquyec);
			encrypted = new byte[total];
			System.Runtime.InteropServices.Marshal.Copy(memory, encrypted, 0, total);
		}
		finally
		{
			// Both frees run even when the native call fails.
			if (memory != System.IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
			if (buffers != System.IntPtr.Zero) zhdrvvqh.zphdtlvc(ref buffers);
		}
		return encrypted;
	}

	/// <summary>
	/// Decrypts count bytes through zljadwfz. It returns null on zqrlykuk, the status on which
	/// ReadHandshake reads more bytes, and also when a new handshake ran, which is signalled
	/// through renegotiate.
	/// </summary>
	public byte[] Decrypt(byte[] data, int offset, int count, ref bool renegotiate)
	{
		renegotiate = false;

		System.IntPtr buffers = System.IntPtr.Zero;
		System.IntPtr input = System.IntPtr.Zero;
		try
		{
			input = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
			System.Runtime.InteropServices.Marshal.Copy(data, offset, input, count);

			zhdrvvqh descriptor = new zhdrvvqh();
			// The input goes into one zqrlykuz entry followed by three empty zqrlykuy entries.
			// After the call, all four are scanned for plain data and leftover bytes.
			descriptor.zphdtlux(new zhdrvvqi.zwghorov(){zrtquyed = zhdrvvqi.zqrlykuz, zrtquyec = (uint)count, zrtquyee = input});
			for (int index = 1; index <= 3; index++)
			{
				descriptor.zphdtlux(new zhdrvvqi.zwghorov(){zrtquyed = zhdrvvqi.zqrlykuy, zrtquyec = 0, zrtquyee = System.IntPtr.Zero});
			}
			buffers = descriptor.zphdtluz(zhdrvvqi.zqrlykux);

			uint qualityOfProtection = 0;
			int result = zhdrvvqi.zljadwfz(ref contextHandle, buffers, 0, ref qualityOfProtection);

			// Returns null without decrypting or storing any of the input.
			if (result == (int)zhdrvvqi.zqrlykuk)
			{
				return null;
			}

			// Only zqrlykuf, zqrlykum and zqrlykun are accepted; any other status throws a
			// Win32Exception.
			if (result != (int)zhdrvvqi.zqrlykuf && result != (int)zhdrvvqi.zqrlykum && result != (int)zhdrvvqi.zqrlykun)
			{
				throw new System.ComponentModel.Win32Exception(result);
			}

			byte[] plain = null;
			byte[] extra = null;
			zhdrvvqi.zwghorov[] secBuffers = zhdrvvqh.zphdtlvd(buffers);

			// Only the first non-empty zqrlykuz entry becomes the plain result, and only the first
			// non-empty zqrlykvb entry becomes the leftover bytes; later matches are ignored.
			for (int index = 0; index < secBuffers.Length; index++)
			{
				zhdrvvqi.zwghorov secBuffer = secBuffers[index];

				if (plain == null && secBuffer.zrtquyed == zhdrvvqi.zqrlykuz && secBuffer.zrtquyec > 0 && secBuffer.zrtquyee != System.IntPtr.Zero)
				{
					plain = new byte[(int)secBuffer.zrtquyec];
					System.Runtime.InteropServices.Marshal.Copy(secBuffer.zrtquyee, plain, 0, plain.Length);
				}
				else if (extra == null && secBuffer.zrtquyed == zhdrvvqi.zqrlykvb && secBuffer.zrtquyec > 0 && secBuffer.zrtquyee != System.IntPtr.Zero)
				{
					extra = new byte[(int)secBuffer.zrtquyec];
					System.Runtime.InteropServices.Marshal.Copy(secBuffer.zrtquyee, extra, 0, extra.Length);
				}
			}

			// On zqrlykum, the leftover bytes start a new ReadHandshake instead of being stored,
			// and no plain data is returned even if some was found.
			if (result == (int)zhdrvvqi.zqrlykum)
			{
				ReadHandshake(extra);
				renegotiate = true;
				return null;
			}

			// Otherwise the leftover bytes are passed to ByteString.zgxsulqd together with the
			// current extraData, and the result replaces extraData.
			if (extra != null)
			{
				extraData = ByteString.zgxsulqd(extraData, extra, 0, extra.Length);
			}

			// Can be null when no non-empty data entry came back.
			return plain;
		}
		finally
		{
			if (input != System.IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(input);
			if (buffers != System.IntPtr.Zero) zhdrvvqh.zphdtlvc(ref buffers);
		}
	}

	/// <summary>
	/// Frees expiryBuffer, then the context with zljadwfv and the credentials with zljadwfw, each
	/// only if present. Clearing the pointer and the flags makes a second call do nothing.
	/// </summary>
	public void Release()
	{
		if (expiryBuffer != System.IntPtr.Zero)
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(expiryBuffer);
			expiryBuffer = System.IntPtr.Zero;
		}

		if (contextCreated)
		{
			zhdrvvqi.zljadwfv(ref contextHandle);
			contextCreated = false;
		}

		if (credentialsAcquired)
		{
			zhdrvvqi.zljadwfw(ref credentialHandle);
			credentialsAcquired = false;
		}
	}
}
