/*
 * Builds CMS/PKCS #7 enveloped (encrypted) and signed messages by calling Windows CryptoAPI
 * through the P/Invoke declarations in CryptApi. Encrypt accepts certificates as X509Certificate2
 * objects or as native CERT_CONTEXT handles. For an OAEP algorithm with a non-SHA1 hash, it builds
 * the enveloped encode info by hand in unmanaged memory and drives CryptMsgOpenToEncode,
 * CryptMsgUpdate and CryptMsgGetParam. Otherwise it calls CryptEncryptMessage. Sign fills a
 * CRYPT_SIGN_MESSAGE_PARA with the signing certificate, extra certificates, an optional
 * signing-time attribute and optional RSASSA-PSS settings, then calls CryptSignMessage. Native
 * buffers come from AllocHGlobal and are released in finally blocks; the only shared state is the
 * three static OAEP parameter tables.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

internal class CryptMessage
{
	/// <summary>
	/// Copies the static parameter table matching the hash into a new HGlobal buffer and returns a
	/// blob pointing at it; the caller owns pbData and must free it. Any other hash, such as SHA1,
	/// leaves the blob default, with cbData 0 and pbData IntPtr.Zero, so EncryptWithOaep's finally
	/// skips freeing it.
	/// </summary>
	private static CryptApi.CRYPT_DATA_BLOB CreateOaepParameters(EASendMail.OaepHashAlgorithmType hashAlgorithm)
	{
		CryptApi.CRYPT_DATA_BLOB result = default(CryptApi.CRYPT_DATA_BLOB);
		switch (hashAlgorithm)
		{
		case EASendMail.OaepHashAlgorithmType.SHA256:
			result.cbData = (uint)CryptMessage.OaepSha256Parameters.Length;
			result.pbData = Marshal.AllocHGlobal(CryptMessage.OaepSha256Parameters.Length + 1);
			Marshal.Copy(CryptMessage.OaepSha256Parameters, 0, result.pbData, CryptMessage.OaepSha256Parameters.Length);
			break;
		case EASendMail.OaepHashAlgorithmType.SHA384:
			result.cbData = (uint)CryptMessage.OaepSha384Parameters.Length;
			result.pbData = Marshal.AllocHGlobal(CryptMessage.OaepSha384Parameters.Length + 1);
			Marshal.Copy(CryptMessage.OaepSha384Parameters, 0, result.pbData, CryptMessage.OaepSha384Parameters.Length);
			break;
		case EASendMail.OaepHashAlgorithmType.SHA512:
			result.cbData = (uint)CryptMessage.OaepSha512Parameters.Length;
			result.pbData = Marshal.AllocHGlobal(CryptMessage.OaepSha512Parameters.Length + 1);
			Marshal.Copy(CryptMessage.OaepSha512Parameters, 0, result.pbData, CryptMessage.OaepSha512Parameters.Length);
			break;
		}
		return result;
	}

	/// <summary>
	/// Opens a provider with no key container, trying four flag sets in order and returning the
	/// first handle that succeeds. It throws a Win32Exception only after all four attempts fail,
	/// and the caller must release the handle with CryptReleaseContext.
	/// </summary>
	private static IntPtr AcquireContext(uint providerType, string providerName)
	{
		// Order of attempts: plain verify context, then silent, then machine keyset, then machine
		// keyset plus silent.
		uint[] flags = new uint[]
		{
			CryptApi.CRYPT_VERIFYCONTEXT,
			CryptApi.CRYPT_VERIFYCONTEXT | CryptApi.CRYPT_SILENT,
			CryptApi.CRYPT_VERIFYCONTEXT | CryptApi.CRYPT_MACHINE_KEYSET,
			CryptApi.CRYPT_VERIFYCONTEXT | CryptApi.CRYPT_MACHINE_KEYSET | CryptApi.CRYPT_SILENT
		};
		IntPtr provider = new IntPtr(0);
		for (int i = 0; i < flags.Length; i++)
		{
			if (CryptApi.CryptAcquireContext(ref provider, null, providerName, providerType, flags[i]))
			{
				return provider;
			}
		}
		throw new Win32Exception();
	}

	/// <summary>
	/// Builds one key-transport recipient per certificate, identified by issuer and serial number
	/// and using RSAES-OAEP with the shared parameter blob. Every struct is marshalled into its own
	/// HGlobal block recorded in allocations, so that array needs 2 × certInfos.Length slots. The
	/// returned contiguous array is owned by the caller.
	/// </summary>
	private static IntPtr BuildRecipientInfos(CryptApi.CERT_INFO[] certInfos, CryptApi.CRYPT_DATA_BLOB oaepParameters, IntPtr[] allocations)
	{
		int recipientSize = Marshal.SizeOf(typeof(CryptApi.CMSG_RECIPIENT_ENCODE_INFO));
		// Contiguous array with recipientSize bytes per entry, the layout expected for
		// rgCmsRecipients.
		IntPtr recipients = Marshal.AllocHGlobal(recipientSize * certInfos.Length + 1);
		int allocationIndex = 0;
		for (int i = 0; i < certInfos.Length; i++)
		{
			CryptApi.CERT_INFO certInfo = certInfos[i];
			CryptApi.CMSG_RECIPIENT_ENCODE_INFO recipient = default(CryptApi.CMSG_RECIPIENT_ENCODE_INFO);
			recipient.dwRecipientChoice = CryptApi.CMSG_KEY_TRANS_RECIPIENT;
			CryptApi.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO keyTrans = default(CryptApi.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO);
			keyTrans.cbSize = (uint)Marshal.SizeOf(typeof(CryptApi.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO));
			keyTrans.hCryptProv = UIntPtr.Zero;
			keyTrans.pvKeyEncryptionAuxInfo = IntPtr.Zero;
			keyTrans.RecipientId.dwIdChoice = CryptApi.CERT_ID_ISSUER_SERIAL_NUMBER;
			// Issuer, serial number and public key blobs copy only pointers into the certificate's
			// own CERT_INFO memory, so the certificates must stay alive until encoding ends.
			keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.cbData = certInfo.Issuer.cbData;
			keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.pbData = certInfo.Issuer.pbData;
			keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData = certInfo.SerialNumber.cbData;
			keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData = certInfo.SerialNumber.pbData;
			keyTrans.RecipientPublicKey.cbData = certInfo.SubjectPublicKeyInfo.PublicKey.cbData;
			keyTrans.RecipientPublicKey.pbData = certInfo.SubjectPublicKeyInfo.PublicKey.pbData;
			keyTrans.RecipientPublicKey.cUnusedBits = certInfo.SubjectPublicKeyInfo.PublicKey.cUnusedBits;
			// Every recipient shares the same OAEP parameter buffer, which is freed once by
			// EncryptWithOaep rather than per recipient.
			keyTrans.KeyEncryptionAlgorithm.pszObjId = CryptApi.szOID_RSAES_OAEP;
			keyTrans.KeyEncryptionAlgorithm.Parameters.cbData = oaepParameters.cbData;
			keyTrans.KeyEncryptionAlgorithm.Parameters.pbData = oaepParameters.pbData;
			IntPtr keyTransPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptApi.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO)) + 1);
			// The index advances by two per certificate: key-transport info goes in slot 2i and
			// the recipient in slot 2i+1, so three certificates fill slots 0 to 5.
			allocations[allocationIndex] = keyTransPtr;
			allocationIndex++;
			Marshal.StructureToPtr(keyTrans, keyTransPtr, false);
			recipient.Recipient.pKeyTrans = keyTransPtr;
			// The recipient is marshalled to a scratch block and its bytes are copied into entry i
			// of the array. Entry i starts at recipientSize * i; if recipientSize were 16, entry 2
			// would start at byte 32.
			IntPtr recipientPtr = Marshal.AllocHGlobal(recipientSize + 1);
			allocations[allocationIndex] = recipientPtr;
			allocationIndex++;
			Marshal.StructureToPtr(recipient, recipientPtr, false);
			byte[] buffer = new byte[recipientSize];
			Marshal.Copy(recipientPtr, buffer, 0, buffer.Length);
			IntPtr destination = new IntPtr(recipients.ToInt64() + (long)(recipientSize * i));
			Marshal.Copy(buffer, 0, destination, recipientSize);
		}
		return recipients;
	}

	/// <summary>
	/// Reads each CERT_CONTEXT and its CERT_INFO from the handles, builds the recipient array and
	/// marshals the enveloped encode info. It then opens an encoder, feeds all data in one final
	/// update and copies CMSG_CONTENT_PARAM into a managed array. The finally frees the recipient
	/// blocks, the recipient array, the OAEP buffer, the encode info, the content buffer, the
	/// provider and the message handle.
	/// </summary>
	private static byte[] EncryptWithOaep(IntPtr[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
	{
		uint providerType = CryptApi.PROV_RSA_AES;
		string providerName = CryptApi.MS_ENH_RSA_AES_PROV;
		IntPtr provider = IntPtr.Zero;
		IntPtr message = IntPtr.Zero;
		IntPtr encodeInfoPtr = IntPtr.Zero;
		IntPtr content = IntPtr.Zero;
		CryptApi.CMSG_ENVELOPED_ENCODE_INFO encodeInfo = default(CryptApi.CMSG_ENVELOPED_ENCODE_INFO);
		CryptApi.CRYPT_DATA_BLOB oaepParameters = CryptMessage.CreateOaepParameters(hashAlgorithm);
		// Two slots per certificate, matching BuildRecipientInfos; slots start as IntPtr.Zero, so
		// any that were never filled are skipped when freeing.
		IntPtr[] allocations = new IntPtr[certificates.Length * 2];
		byte[] result;
		try
		{
			provider = CryptMessage.AcquireContext(providerType, providerName);
			encodeInfo.cbSize = (uint)Marshal.SizeOf(typeof(CryptApi.CMSG_ENVELOPED_ENCODE_INFO));
			encodeInfo.hCryptProv = provider;
			encodeInfo.ContentEncryptionAlgorithm.pszObjId = CryptOids.GetEncryptionAlgorithmOid(algorithm);
			encodeInfo.cRecipients = (uint)certificates.Length;
			CryptApi.CERT_CONTEXT[] contexts = new CryptApi.CERT_CONTEXT[certificates.Length];
			CryptApi.CERT_INFO[] certInfos = new CryptApi.CERT_INFO[certificates.Length];
			for (int i = 0; i < contexts.Length; i++)
			{
				contexts[i] = (CryptApi.CERT_CONTEXT)Marshal.PtrToStructure(certificates[i], typeof(CryptApi.CERT_CONTEXT));
				certInfos[i] = (CryptApi.CERT_INFO)Marshal.PtrToStructure(contexts[i].pCertInfo, typeof(CryptApi.CERT_INFO));
			}
			encodeInfo.rgCmsRecipients = CryptMessage.BuildRecipientInfos(certInfos, oaepParameters, allocations);
			encodeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptApi.CMSG_ENVELOPED_ENCODE_INFO)) + 1);
			// fDeleteOld is false because the destination is freshly allocated memory with nothing
			// to release.
			Marshal.StructureToPtr(encodeInfo, encodeInfoPtr, false);
			message = CryptApi.CryptMsgOpenToEncode(CryptApi.MSG_ENCODING_TYPE, 0U, CryptApi.CMSG_ENVELOPED, encodeInfoPtr, IntPtr.Zero, IntPtr.Zero);
			if (message == IntPtr.Zero)
			{
				throw new Win32Exception();
			}
			// The computed length only sizes the output buffer. CryptMsgGetParam later overwrites
			// length with the size actually written, and the managed array uses that updated
			// value.
			uint length = CryptApi.CryptMsgCalculateEncodedLength(CryptApi.MSG_ENCODING_TYPE, 0U, CryptApi.CMSG_ENVELOPED, encodeInfoPtr, IntPtr.Zero, (uint)data.Length);
			if (length == 0U)
			{
				throw new Win32Exception();
			}
			// final is true, so the whole content is supplied in this single call before the
			// encoded output is read.
			if (!CryptApi.CryptMsgUpdate(message, data, (uint)data.Length, true))
			{
				throw new Win32Exception();
			}
			content = Marshal.AllocHGlobal((int)(length + 1U));
			if (!CryptApi.CryptMsgGetParam(message, CryptApi.CMSG_CONTENT_PARAM, 0U, content, ref length))
			{
				throw new Win32Exception();
			}
			byte[] encoded = new byte[(int)length];
			Marshal.Copy(content, encoded, 0, encoded.Length);
			result = encoded;
		}
		finally
		{
			for (int i = 0; i < allocations.Length; i++)
			{
				IntPtr allocation = allocations[i];
				if (allocation != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(allocation);
				}
			}
			if (encodeInfo.rgCmsRecipients != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(encodeInfo.rgCmsRecipients);
				encodeInfo.rgCmsRecipients = IntPtr.Zero;
			}
			if (oaepParameters.pbData != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(oaepParameters.pbData);
				oaepParameters.pbData = IntPtr.Zero;
			}
			if (encodeInfoPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(encodeInfoPtr);
				encodeInfoPtr = IntPtr.Zero;
			}
			if (content != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(content);
				content = IntPtr.Zero;
			}
			if (provider != IntPtr.Zero)
			{
				CryptApi.CryptReleaseContext(provider, 0U);
			}
			if (message != IntPtr.Zero)
			{
				CryptApi.CryptMsgClose(message);
				message = IntPtr.Zero;
			}
		}
		return result;
	}

	/// <summary>
	/// Passes each certificate's Handle, its native CERT_CONTEXT pointer, to the handle-based
	/// overload; the X509Certificate2 objects keep owning those handles.
	/// </summary>
	public static byte[] Encrypt(X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
	{
		IntPtr[] handles = new IntPtr[certificates.Length];
		for (int i = 0; i < certificates.Length; i++)
		{
			handles[i] = certificates[i].Handle;
		}
		return CryptMessage.Encrypt(handles, data, algorithm, hashAlgorithm);
	}

	/// <summary>
	/// OAEP algorithm values (at or above RSA_ES_OAEP in the enum) with any hash other than SHA1
	/// take the EncryptWithOaep path. Everything else, including OAEP with SHA1, goes through
	/// CryptEncryptMessage with the OID from CryptOids.
	/// </summary>
	public static byte[] Encrypt(IntPtr[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType hashAlgorithm)
	{
		if (algorithm >= EASendMail.EncryptionAlgorithmType.RSA_ES_OAEP && hashAlgorithm != EASendMail.OaepHashAlgorithmType.SHA1)
		{
			return CryptMessage.EncryptWithOaep(certificates, data, algorithm, hashAlgorithm);
		}
		uint providerType = CryptApi.PROV_RSA_FULL;
		string providerName = null;
		string algorithmOid = CryptOids.GetEncryptionAlgorithmOid(algorithm);
		// Values at or above AES128 need the enhanced RSA/AES provider type; lower values keep
		// PROV_RSA_FULL with the default provider, since a null name selects it.
		if (algorithm >= EASendMail.EncryptionAlgorithmType.AES128)
		{
			providerType = CryptApi.PROV_RSA_AES;
			providerName = CryptApi.MS_ENH_RSA_AES_PROV;
		}
		IntPtr provider = IntPtr.Zero;
		byte[] result;
		try
		{
			provider = CryptMessage.AcquireContext(providerType, providerName);
			CryptApi.CRYPT_ENCRYPT_MESSAGE_PARA parameters = default(CryptApi.CRYPT_ENCRYPT_MESSAGE_PARA);
			parameters.cbSize = (uint)Marshal.SizeOf(typeof(CryptApi.CRYPT_ENCRYPT_MESSAGE_PARA));
			parameters.dwMsgEncodingType = CryptApi.PKCS_7_ASN_ENCODING | CryptApi.X509_ASN_ENCODING;
			parameters.hCryptProv = provider;
			parameters.ContentEncryptionAlgorithm.pszObjId = algorithmOid;
			parameters.ContentEncryptionAlgorithm.Parameters.cbData = 0U;
			parameters.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
			parameters.dwFlags = 0U;
			parameters.dwInnerContentType = 0U;
			parameters.pvEncryptionAuxInfo = IntPtr.Zero;
			byte[] encrypted = null;
			uint length = 0U;
			// First call of a two-call pattern: a null buffer asks only for the required size in
			// length. The second call fills a buffer of that size and may report a smaller actual
			// length, which Array.Resize trims to.
			if (!CryptApi.CryptEncryptMessage(ref parameters, (uint)certificates.Length, certificates, data, (uint)data.Length, encrypted, ref length))
			{
				throw new Win32Exception();
			}
			encrypted = new byte[(int)length];
			if (!CryptApi.CryptEncryptMessage(ref parameters, (uint)certificates.Length, certificates, data, (uint)data.Length, encrypted, ref length))
			{
				throw new Win32Exception();
			}
			Array.Resize(ref encrypted, (int)length);
			result = encrypted;
		}
		finally
		{
			if (provider != IntPtr.Zero)
			{
				CryptApi.CryptReleaseContext(provider, 0U);
			}
		}
		return result;
	}

	/// <summary>
	/// Encodes the current UTC time as a signing-time attribute value, first asking
	/// CryptEncodeObject for the size and then encoding. The returned pbData is a new HGlobal
	/// buffer owned by the caller, which Sign frees through signingTime.pbData; the temporary
	/// FILETIME buffer is freed here.
	/// </summary>
	private static CryptApi.CRYPTOAPI_BLOB EncodeSigningTime(IntPtr signingTimeOid)
	{
		CryptApi.CRYPTOAPI_BLOB result = default(CryptApi.CRYPTOAPI_BLOB);
		IntPtr fileTime = Marshal.AllocHGlobal(8);
		// ToFileTime yields the 64-bit count of 100-nanosecond ticks since 1601 UTC, the FILETIME
		// layout the encoder reads from this 8-byte buffer.
		Marshal.WriteInt64(fileTime, DateTime.UtcNow.ToFileTime());
		try
		{
			uint length = 0U;
			if (!CryptApi.CryptEncodeObject(CryptApi.MSG_ENCODING_TYPE, signingTimeOid, fileTime, IntPtr.Zero, ref length))
			{
				throw new Win32Exception();
			}
			IntPtr encoded = Marshal.AllocHGlobal((int)(length + 1U));
			if (!CryptApi.CryptEncodeObject(CryptApi.MSG_ENCODING_TYPE, signingTimeOid, fileTime, encoded, ref length))
			{
				throw new Win32Exception();
			}
			CryptApi.CRYPTOAPI_BLOB blob = default(CryptApi.CRYPTOAPI_BLOB);
			blob.cbData = (int)length;
			blob.pbData = encoded;
			result = blob;
		}
		finally
		{
			Marshal.FreeHGlobal(fileTime);
		}
		return result;
	}

	/// <summary>
	/// Builds the signing parameters, adds a signing-time authenticated attribute unless
	/// OmitSigningTime is set and selects RSASSA-PSS when requested. It then copies data to
	/// unmanaged memory and calls CryptSignMessage twice, first for the size and then for the
	/// signature. detached is passed straight through, and every buffer is kept until both calls
	/// finish.
	/// </summary>
	public static byte[] Sign(SignParameters signer, byte[] data, bool detached)
	{
		CryptApi.CRYPT_SIGN_MESSAGE_PARA parameters = default(CryptApi.CRYPT_SIGN_MESSAGE_PARA);
		parameters.cbSize = (uint)Marshal.SizeOf(typeof(CryptApi.CRYPT_SIGN_MESSAGE_PARA));
		parameters.dwMsgEncodingType = CryptApi.MSG_ENCODING_TYPE;
		parameters.pSigningCert = signer.SigningCertificate;
		parameters.HashAlgorithm.pszObjId = CryptOids.GetHashAlgorithmOid(signer.HashAlgorithm);
		parameters.HashAlgorithm.Parameters.cbData = 0U;
		parameters.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
		parameters.cMsgCert = (uint)(1 + signer.Certificates.Length);
		// The signing certificate goes first, followed by signer.Certificates, one pointer each;
		// with two extra certificates cMsgCert is 3 and the block holds 3 * IntPtr.Size bytes.
		IntPtr certificates = Marshal.AllocHGlobal((1 + signer.Certificates.Length) * Marshal.SizeOf(typeof(IntPtr)));
		Marshal.WriteIntPtr(certificates, signer.SigningCertificate);
		for (int i = 0; i < signer.Certificates.Length; i++)
		{
			// Extra certificate i goes at offset IntPtr.Size * (i + 1); on a 64-bit process, i = 1
			// lands at byte 16.
			Marshal.WriteIntPtr(certificates, IntPtr.Size * (i + 1), signer.Certificates[i]);
		}
		parameters.rgpMsgCert = certificates;
		parameters.cAuthAttr = 0U;
		parameters.rgAuthAttr = IntPtr.Zero;
		parameters.cUnauthAttr = 0U;
		parameters.rgUnauthAttr = IntPtr.Zero;
		IntPtr content = IntPtr.Zero;
		IntPtr pssParameters = IntPtr.Zero;
		// Byte count of the PSS parameter table below; it must match that table's length.
		uint pssParametersLength = 2U;
		IntPtr attribute = IntPtr.Zero;
		IntPtr attributeValue = IntPtr.Zero;
		// The OID is converted to an ANSI string in unmanaged memory because both the encoder and
		// the attribute take a character pointer; it is freed in finally.
		IntPtr signingTimeOid = Marshal.StringToHGlobalAnsi(CryptApi.szOID_RSA_signingTime);
		CryptApi.CRYPTOAPI_BLOB signingTime = default(CryptApi.CRYPTOAPI_BLOB);
		byte[] result;
		try
		{
			// The attribute chain is CRYPT_ATTRIBUTE, then rgValue, then a CRYPTOAPI_BLOB, then
			// the encoded time. All three buffers must outlive both CryptSignMessage calls.
			if (!signer.OmitSigningTime)
			{
				parameters.cAuthAttr = 1U;
				signingTime = CryptMessage.EncodeSigningTime(signingTimeOid);
				attributeValue = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptApi.CRYPTOAPI_BLOB)));
				Marshal.StructureToPtr(signingTime, attributeValue, false);
				CryptApi.CRYPT_ATTRIBUTE signingTimeAttribute = default(CryptApi.CRYPT_ATTRIBUTE);
				signingTimeAttribute.pszObjId = signingTimeOid;
				signingTimeAttribute.cValue = 1U;
				signingTimeAttribute.rgValue = attributeValue;
				attribute = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptApi.CRYPT_ATTRIBUTE)));
				Marshal.StructureToPtr(signingTimeAttribute, attribute, false);
				parameters.rgAuthAttr = attribute;
			}
			parameters.dwInnerContentType = 0U;
			parameters.cMsgCrl = 0U;
			parameters.dwFlags = 0U;
			parameters.pvHashAuxInfo = IntPtr.Zero;
			// Any nonzero SignatureHashEncryption selects RSASSA-PSS, but only
			// RSA_SSA_PSS_WITH_PARAMETER also supplies an explicit parameters blob; other values
			// leave Parameters empty.
			if (signer.SignatureHashEncryption != 0)
			{
				parameters.HashEncryptionAlgorithm.pszObjId = CryptApi.szOID_RSASSA_PSS;
				if (signer.SignatureHashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
				{
					byte[] emptySequence = new byte[]
					{
						48,
						0
					};
					pssParameters = Marshal.AllocHGlobal((int)(pssParametersLength + 1U));
					Marshal.Copy(emptySequence, 0, pssParameters, (int)pssParametersLength);
					parameters.HashEncryptionAlgorithm.Parameters.cbData = pssParametersLength;
					parameters.HashEncryptionAlgorithm.Parameters.pbData = pssParameters;
				}
			}
			// CryptSignMessage takes an array of content pointers with a parallel array of
			// lengths, so the data is copied into unmanaged memory and passed as a single content
			// entry.
			content = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, content, data.Length);
			IntPtr[] contents = new IntPtr[]
			{
				content
			};
			uint[] contentLengths = new uint[]
			{
				(uint)data.Length
			};
			uint length = 0U;
			byte[] signature = null;
			if (!CryptApi.CryptSignMessage(ref parameters, detached, 1U, contents, contentLengths, signature, ref length))
			{
				throw new Win32Exception();
			}
			signature = new byte[(int)length];
			if (!CryptApi.CryptSignMessage(ref parameters, detached, 1U, contents, contentLengths, signature, ref length))
			{
				throw new Win32Exception();
			}
			Array.Resize(ref signature, (int)length);
			result = signature;
		}
		finally
		{
			if (content != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(content);
				content = IntPtr.Zero;
			}
			if (certificates != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(certificates);
				certificates = IntPtr.Zero;
			}
			if (pssParameters != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pssParameters);
				pssParameters = IntPtr.Zero;
			}
			if (attribute != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(attribute);
				attribute = IntPtr.Zero;
			}
			if (attributeValue != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(attributeValue);
				attributeValue = IntPtr.Zero;
			}
			if (signingTimeOid != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(signingTimeOid);
				signingTimeOid = IntPtr.Zero;
			}
			if (signingTime.pbData != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(signingTime.pbData);
				signingTime.pbData = IntPtr.Zero;
			}
		}
		return result;
	}

	/// <summary>
	/// Fixed encoded parameter block that CreateOaepParameters copies unchanged into
	/// KeyEncryptionAlgorithm parameters when SHA256 is chosen.
	/// </summary>
	private static byte[] OaepSha256Parameters = new byte[]
	{
		48,
		47,
		160,
		15,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		1,
		5,
		0,
		161,
		28,
		48,
		26,
		6,
		9,
		42,
		134,
		72,
		134,
		247,
		13,
		1,
		1,
		8,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		1,
		5,
		0
	};

	/// <summary>
	/// Fixed encoded parameter block, copied the same way, for SHA384.
	/// </summary>
	private static byte[] OaepSha384Parameters = new byte[]
	{
		48,
		47,
		160,
		15,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		2,
		5,
		0,
		161,
		28,
		48,
		26,
		6,
		9,
		42,
		134,
		72,
		134,
		247,
		13,
		1,
		1,
		8,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		2,
		5,
		0
	};

	/// <summary>
	/// Fixed encoded parameter block, copied the same way, for SHA512.
	/// </summary>
	private static byte[] OaepSha512Parameters = new byte[]
	{
		48,
		47,
		160,
		15,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		3,
		5,
		0,
		161,
		28,
		48,
		26,
		6,
		9,
		42,
		134,
		72,
		134,
		247,
		13,
		1,
		1,
		8,
		48,
		13,
		6,
		9,
		96,
		134,
		72,
		1,
		101,
		3,
		4,
		2,
		3,
		5,
		0
	};
}
