/// <summary>
/// Builds canonical forms of message headers and bodies, hashes a body, and signs a hash through
/// native calls made on a certificate context handle. CanonicalizeHeaders walks the headers in
/// order and keeps only the requested names. It relies on UnfoldHeader, CompressWhitespace and
/// AddSignedHeader, then passes the joined result through NormalizeLineBreaks. ComputeBodyHash
/// stands alone and hashes with the managed SHA-1 or SHA-256 classes. The instance methods share
/// the provider, hash and key-spec handles and must be called in order: BeginHash, then HashData
/// any number of times, then SignHash, with Release freeing the handles.
/// </summary>
internal sealed class DkimSigner
{
	/// <summary>
	/// Both canonicalizing methods default to Relaxed and pick Simple only on a case-insensitive
	/// match with their own string, so any other value, including null, means Relaxed.
	/// </summary>
	private enum CanonicalizationMode
	{
		Simple,
		Relaxed
	}

	/// <summary>
	/// Stored by the constructor and only read by BeginHash; no method here ever frees it.
	/// </summary>
	private nint certContext = System.IntPtr.Zero;

	private nint cryptProvider = System.IntPtr.Zero;

	private nint hashHandle = System.IntPtr.Zero;

	/// <summary>
	/// Passed by ref to the acquire call in BeginHash, which can overwrite this starting value;
	/// SignHash then uses whatever value it holds.
	/// </summary>
	private uint keySpec = 2u;

	/// <summary>
	/// ComputeBodyHash treats AlgorithmSha1 and 0 the same and sends every other id to SHA-256,
	/// while BeginHash compares MsgType only against AlgorithmSha256.
	/// </summary>
	public static readonly uint AlgorithmSha1 = 32772u;

	public static readonly uint AlgorithmSha256 = 32780u;

	internal DkimSigner(nint secCtx)
	{
		this.certContext = secCtx;
	}

	/// <summary>
	/// Splits the header at each match of the zowyhdpz(29668) string and joins the pieces. Each run
	/// of line-break bytes followed by folding whitespace becomes a single insertion of the
	/// zowyhdpz(29552) string.
	/// </summary>
	public static zhdrvvow UnfoldHeader(byte[] headerBytes)
	{
		zhdrvvow result = new zhdrvvow(headerBytes.Length + 1);
		zhdrvvov lineEnd = null;
		zhdrvvov lineStart = (zhdrvvov)headerBytes;
		for (; (lineEnd = lineStart.zcbeqbbc(hdrvvqk.zowyhdpz(29668))) != null; lineStart = lineEnd.zcbeqbaw())
		{
			zhdrvvow line = new zhdrvvow();
			line.zqkllelk(lineStart, lineEnd - lineStart);
			line.zqkllelc(hdrvvqk.zowyhdpz(29452));
			result.zqklleln(line);
			// Skips every CR and LF byte after the match, so a run of blank lines is consumed
			// here.
			while (lineEnd.zyyykqeo == 13 || lineEnd.zyyykqeo == 10)
			{
				lineEnd++;
			}
			if (lineEnd.zyyykqel)
			{
				lineStart = null;
				break;
			}
			// A space or tab here marks a folded continuation, and only the first one triggers the
			// insertion. The loop below then drops the rest of the run, so a break followed by
			// several tabs still yields one insertion.
			if (lineEnd.zyyykqeo == 32 || lineEnd.zyyykqeo == 9)
			{
				lineEnd++;
				result.zqklleld(hdrvvqk.zowyhdpz(29552));
			}
			if (lineEnd.zyyykqel)
			{
				lineStart = null;
				break;
			}
			while (lineEnd.zyyykqeo == 32 || lineEnd.zyyykqeo == 9)
			{
				lineEnd++;
			}
			if (lineEnd.zyyykqel)
			{
				lineStart = null;
				break;
			}
		}
		// A null lineStart means the input ended inside a break or whitespace run, so there is no
		// tail to append.
		if (lineStart != null)
		{
			result.zqkllelj(lineStart);
		}
		result.zqkllelc(hdrvvqk.zowyhdpz(29668));
		result.zqklleld(hdrvvqk.zowyhdpz(29668));
		return result;
	}

	/// <summary>
	/// Collapses each whitespace run found by the zowyhdpz(28776) search into one zowyhdpz(28783)
	/// insertion. A run before CR, LF or the end of input is dropped, so trailing spaces on a line
	/// vanish. Empty input returns the new, unfilled result.
	/// </summary>
	private static zhdrvvow CompressWhitespace(byte[] valueBytes)
	{
		zhdrvvow result = new zhdrvvow();
		zhdrvvov source = (zhdrvvov)valueBytes;
		if (source.zyyykqeq == 0)
		{
			return result;
		}
		zhdrvvov separator = null;
		zhdrvvov segmentStart = source.zcbeqbaw();
		for (; (separator = segmentStart.zcbeqbbc(hdrvvqk.zowyhdpz(28776))) != null; segmentStart = separator)
		{
			result.zqkllelk(segmentStart, separator - segmentStart);
			segmentStart = null;
			while (separator.zyyykqeo == 32 || separator.zyyykqeo == 9)
			{
				separator++;
			}
			if (separator.zyyykqel)
			{
				break;
			}
			// The `continue` still runs the loop's iterator, so the next segment starts at the CR
			// or LF itself and the line break is kept.
			if (separator.zyyykqeo == 13)
			{
				continue;
			}
			if (separator.zyyykqeo == 10)
			{
				continue;
			}
			result.zqklleld(hdrvvqk.zowyhdpz(28783));
		}
		if (segmentStart != null)
		{
			result.zqkllelj(segmentStart);
		}
		return result;
	}

	/// <summary>
	/// Treats a lone CR, a lone LF and a CR followed by LF each as one line break. Each break is
	/// replaced by the zowyhdpz(28859) string, so "a\rb\nc" becomes a, string, b, string, c.
	/// </summary>
	private static zhdrvvow NormalizeLineBreaks(byte[] data)
	{
		zhdrvvow result = new zhdrvvow(data.Length + 1024);
		zhdrvvov source = (zhdrvvov)data;
		zhdrvvov lineStart = source.zcbeqbaw();
		zhdrvvov cursor = lineStart.zcbeqbaw();
		zhdrvvov end = source + data.Length;
		while (cursor < end)
		{
			if (cursor.zyyykqeo != 13 && cursor.zyyykqeo != 10)
			{
				cursor++;
			}
			else
			{
				result.zqkllelk(lineStart, cursor - lineStart);
				result.zqklleld(hdrvvqk.zowyhdpz(28859));
				lineStart = null;
				// A CR followed by LF is consumed as one break; a CR not followed by LF counts as
				// a break on its own.
				if (cursor.zyyykqeo == 13)
				{
					cursor++;
					if (cursor.zyyykqeo == 10)
					{
						cursor++;
					}
				}
				else
				{
					cursor++;
				}
				// Input that ends right after a break leaves lineStart null, so nothing more is
				// appended.
				if (cursor >= end)
				{
					break;
				}
				lineStart = cursor.zcbeqbaw();
			}
		}
		if (lineStart != null)
		{
			result.zqkllelj(lineStart);
		}
		return result;
	}

	/// <summary>
	/// Places NewItem in the first slot whose entry starts with Header plus the zowyhdpz(28841)
	/// string. Each later matching slot takes the value from the entry displaced before it, and the
	/// last displaced value is appended. Because CanonicalizeHeaders adds headers in message order,
	/// a later occurrence of a name ends up ahead of earlier ones. With no match, NewItem is simply
	/// appended.
	/// </summary>
	private static void AddSignedHeader(ref System.Collections.ArrayList hdrList, string Header, byte[] NewItem)
	{
		int count = hdrList.Count;
		string prefix = Header;
		prefix += hdrvvqk.zowyhdpz(28841);
		byte[] itemToAdd = NewItem;
		for (int i = 0; i < count; i++)
		{
			zhdrvvov existing = (zhdrvvov)(hdrList[i] as byte[]);
			if (zhdrvvov.zcbeqbbo(existing, prefix, prefix.Length) == 0)
			{
				hdrList[i] = itemToAdd;
				itemToAdd = existing.zpnbctpo;
			}
		}
		hdrList.Add(itemToAdd);
	}

	/// <summary>
	/// Runs two passes over the body. The first, in Relaxed mode only, collapses whitespace; the
	/// second regroups line breaks. hashedLength is set to the number of canonical bytes actually
	/// hashed, and the result is returned Base64-encoded.
	/// </summary>
	public static string ComputeBodyHash(byte[] bodyBytes, int lengthLimit, string canonicalization, uint algorithmId, ref int hashedLength)
	{
		bool sawSpace = false;
		zhdrvvov cursor = null;
		int length = 0;
		zhdrvvov end = null;
		CanonicalizationMode mode = CanonicalizationMode.Relaxed;
		if (string.Compare(canonicalization, hdrvvqk.zowyhdpz(28894), ignoreCase: true) == 0)
		{
			mode = CanonicalizationMode.Simple;
		}
		string hash = "";
		zhdrvvov body = (zhdrvvov)bodyBytes;
		body = body.zcbeqbbg();
		// A null body or a zero limit skips hashing and returns a fixed string chosen by
		// algorithm, with hashedLength set to 0.
		if (body == null || lengthLimit == 0)
		{
			hash = ((algorithmId == AlgorithmSha1 || algorithmId == 0) ? hdrvvqk.zowyhdpz(28965) : hdrvvqk.zowyhdpz(29007));
			hashedLength = 0;
			return hash;
		}
		zhdrvvow canonical = new zhdrvvow(body.zyyykqeq + 20);
		sawSpace = false;
		cursor = body.zcbeqbaw();
		length = body.zyyykqeq;
		end = body.zcbeqbaw() + length;
		// Each run of tabs and spaces becomes one space, unless the next byte is CR or LF or the
		// body ends there, in which case the run is dropped. For example, "a \t b  \r\n" becomes
		// "a b\r\n".
		if (mode == CanonicalizationMode.Relaxed)
		{
			while (cursor < end)
			{
				if (cursor.zyyykqeo != 9 && cursor.zyyykqeo != 32)
				{
					if (sawSpace)
					{
						sawSpace = false;
						if (cursor.zyyykqeo != 13 && cursor.zyyykqeo != 10)
						{
							canonical.zqkllell(32);
						}
					}
					canonical.zqkllell(cursor.zyyykqeo);
				}
				else
				{
					sawSpace = true;
				}
				cursor++;
			}
			// The array has one spare byte beyond the copied count, and length excludes it from
			// the range scanned next.
			bodyBytes = new byte[canonical.zfqbgfok + 1];
			System.Buffer.BlockCopy(canonical.zsliycbm, 0, bodyBytes, 0, canonical.zfqbgfok);
			length = canonical.zfqbgfok;
		}
		else
		{
			bodyBytes = body.zcbeqbas();
		}
		cursor = (zhdrvvov)bodyBytes;
		zhdrvvov limit = cursor.zcbeqbaw() + length;
		zhdrvvov lineStart = cursor.zcbeqbaw();
		canonical.zqkllele();
		zhdrvvow pendingBreaks = new zhdrvvow();
		// Line-break strings are held in pendingBreaks and written out only when another non-break
		// byte follows. Blank lines inside the body are kept, while any run at the end collapses
		// to the single string added after the loop. For example, x, CRLF, CRLF, y, CRLF, CRLF
		// gives x, two break strings, y, one break string.
		while (cursor < limit)
		{
			if (cursor.zyyykqeo == 13 || cursor.zyyykqeo == 10)
			{
				if (lineStart != null && cursor - lineStart > 0)
				{
					canonical.zqkllelk(lineStart, cursor - lineStart);
				}
				pendingBreaks.zqklleld(hdrvvqk.zowyhdpz(29063));
				lineStart = null;
				if (cursor.zyyykqeo == 13)
				{
					cursor++;
					if (cursor >= limit)
					{
						break;
					}
					if (cursor.zyyykqeo == 10)
					{
						cursor++;
					}
					if (cursor >= limit)
					{
						break;
					}
				}
				else
				{
					cursor++;
					if (cursor >= limit)
					{
						break;
					}
				}
				if (cursor.zyyykqeo != 13 && cursor.zyyykqeo != 10)
				{
					canonical.zqklleln(pendingBreaks);
					pendingBreaks.zqkllele();
					lineStart = cursor.zcbeqbaw();
				}
			}
			else
			{
				cursor++;
			}
		}
		if (lineStart != null)
		{
			canonical.zqkllelk(lineStart, cursor - lineStart);
		}
		// A body made only of whitespace and line breaks gives the same fixed result as an empty
		// body.
		if (canonical.zfqbgfok == 0)
		{
			hash = ((algorithmId == AlgorithmSha1 || algorithmId == 0) ? hdrvvqk.zowyhdpz(28965) : hdrvvqk.zowyhdpz(29007));
			hashedLength = 0;
			return hash;
		}
		if (pendingBreaks.zfqbgfok > 0)
		{
			canonical.zqklleld(hdrvvqk.zowyhdpz(29063));
		}
		byte[] array = canonical.zqkllelf();
		// The cut point moves forward by one when it would separate a CR from its LF. For example,
		// with a limit of 3 on "ab\r\n", hashedLength is 4. A limit of -1 hashes everything.
		if (lengthLimit != -1)
		{
			hashedLength = ((lengthLimit > array.Length) ? array.Length : lengthLimit);
			if (array[hashedLength - 1] == 13 && hashedLength < array.Length && array[hashedLength] == 10)
			{
				hashedLength++;
			}
		}
		else
		{
			hashedLength = array.Length;
		}
		if (algorithmId == AlgorithmSha1 || algorithmId == 0)
		{
			System.Security.Cryptography.SHA1Managed sHA1Managed = new System.Security.Cryptography.SHA1Managed();
			hash = System.Convert.ToBase64String(sHA1Managed.ComputeHash(array, 0, hashedLength));
			sHA1Managed.Clear();
		}
		else
		{
			System.Security.Cryptography.SHA256Managed sHA256Managed = new System.Security.Cryptography.SHA256Managed();
			hash = System.Convert.ToBase64String(sHA256Managed.ComputeHash(array, 0, hashedLength));
			sHA256Managed.Clear();
		}
		return hash;
	}

	/// <summary>
	/// Parses headers one at a time from message, advancing by each header's length. For every
	/// requested name that matches case-insensitively, it appends that name plus a separator to
	/// signedHeaders, once per occurrence. The caller's starting value of signedHeaders is kept.
	/// </summary>
	public static zhdrvvow CanonicalizeHeaders(zhdrvvov message, string canonicalization, string[] headerNames, ref string signedHeaders)
	{
		zhdrvvow result = new zhdrvvow(2048);
		CanonicalizationMode mode = CanonicalizationMode.Relaxed;
		if (string.Compare(canonicalization, hdrvvqk.zowyhdpz(27339), ignoreCase: true) == 0)
		{
			mode = CanonicalizationMode.Simple;
		}
		System.Collections.ArrayList signedList = new System.Collections.ArrayList();
		string headerName = "";
		string headerValue = "";
		int headerLength = 0;
		while (zhdrvvqf.zjulhdpd(message.zcbeqbaw(), ref headerName, ref headerValue, 0, ref headerLength))
		{
			int count = headerNames.Length;
			for (int i = 0; i < count; i++)
			{
				string lowerName = headerNames[i].ToLower();
				if (string.Compare(headerNames[i], headerName, ignoreCase: true) != 0)
				{
					continue;
				}
				// The requested name is recorded as the caller spelled it; the canonical entry
				// uses the lowercase form.
				signedHeaders = signedHeaders + headerNames[i];
				signedHeaders = signedHeaders + hdrvvqk.zowyhdpz(27499);
				byte[] rawHeader = new byte[headerLength];
				// Copies headerLength raw bytes starting at the current offset of message's
				// underlying array.
				System.Buffer.BlockCopy(message.zyyykqek, message.zyyykqen, rawHeader, 0, headerLength);
				if (mode == CanonicalizationMode.Simple)
				{
					AddSignedHeader(ref signedList, lowerName, rawHeader);
				}
				else
				{
					zhdrvvow unfolded = UnfoldHeader(rawHeader);
					zhdrvvow relaxedHeader = new zhdrvvow();
					relaxedHeader.zqklleld(lowerName);
					relaxedHeader.zqklleld(hdrvvqk.zowyhdpz(27499));
					zhdrvvov valueCursor = (zhdrvvov)unfolded.zqkllelf();
					// This skip assumes the header bytes begin with the name, which the
					// case-insensitive match guarantees has the same length. The loop then drops
					// the colon and any spaces or tabs that follow it.
					valueCursor += lowerName.Length;
					while (valueCursor.zyyykqeo == 58 || valueCursor.zyyykqeo == 32 || valueCursor.zyyykqeo == 9)
					{
						valueCursor++;
					}
					unfolded = CompressWhitespace(valueCursor.zcbeqbas());
					relaxedHeader.zqklleln(unfolded);
					AddSignedHeader(ref signedList, lowerName, relaxedHeader.zqkllelf());
				}
			}
			// The loop ends when the next two bytes equal the zowyhdpz(27497) string or when no
			// further header parses.
			message += headerLength;
			if (zhdrvvov.zcbeqbbo(message, hdrvvqk.zowyhdpz(27497), 2) == 0)
			{
				break;
			}
		}
		int listCount = signedList.Count;
		result.zqkllele();
		for (int i = 0; i < listCount; i++)
		{
			byte[] value = signedList[i] as byte[];
			result.zqklleli(value);
		}
		signedList.Clear();
		// The entries are joined in the order AddSignedHeader left them, and every break style is
		// then normalized.
		result = NormalizeLineBreaks(result.zqkllelf());
		result.zqkllelc(hdrvvqk.zowyhdpz(27478));
		result.zqklleld(hdrvvqk.zowyhdpz(27497));
		return result;
	}

	/// <summary>
	/// Each handle is zeroed after it is freed, so a second call does nothing. certContext is left
	/// untouched.
	/// </summary>
	public void Release()
	{
		if (this.hashHandle != System.IntPtr.Zero)
		{
			zhdrvvpc.zenhgvnc(this.hashHandle);
			this.hashHandle = System.IntPtr.Zero;
		}
		if (this.cryptProvider != System.IntPtr.Zero)
		{
			zhdrvvpc.zenhgvmx(this.cryptProvider, 0u);
			this.cryptProvider = System.IntPtr.Zero;
		}
	}

	/// <summary>
	/// Any earlier provider and hash are freed before new ones replace them, so BeginHash can be
	/// called again to start a fresh hash. Every failure throws a Win32Exception.
	/// </summary>
	public void BeginHash(uint MsgType)
	{
		if (this.cryptProvider != System.IntPtr.Zero)
		{
			zhdrvvpc.zenhgvmx(this.cryptProvider, 0u);
			this.cryptProvider = System.IntPtr.Zero;
		}
		if (!zhdrvvpc.zenhgvmp(this.certContext, 0u, System.IntPtr.Zero, ref this.cryptProvider, ref this.keySpec, System.IntPtr.Zero))
		{
			throw new System.ComponentModel.Win32Exception(zhdrvvpc.zenhgvmh());
		}
		// For this id only, the key is exported through a size call and then a fill call, imported
		// into a provider opened with providerName, and that provider replaces cryptProvider. The
		// hash below is then created on the new provider.
		if (MsgType == AlgorithmSha256)
		{
			System.UIntPtr userKey = System.UIntPtr.Zero;
			if (!zhdrvvpc.zenhgvng(this.cryptProvider, this.keySpec, ref userKey))
			{
				throw new System.ComponentModel.Win32Exception();
			}
			byte[] keyBlob = null;
			uint blobLength = 0u;
			if (!zhdrvvpc.zenhgvnh(userKey, System.UIntPtr.Zero, zhdrvvpc.zhrdaalf, 0u, keyBlob, ref blobLength))
			{
				throw new System.ComponentModel.Win32Exception();
			}
			keyBlob = new byte[(int)blobLength];
			if (!zhdrvvpc.zenhgvnh(userKey, System.UIntPtr.Zero, zhdrvvpc.zhrdaalf, 0u, keyBlob, ref blobLength))
			{
				throw new System.ComponentModel.Win32Exception();
			}
			string providerName = hdrvvqk.zowyhdpz(26809);
			nint aesProvider = System.IntPtr.Zero;
			uint providerType = 24u;
			uint newKeySetFlag = 8u;
			uint verifyContextFlag = 4026531840u;
			// The first attempt uses verifyContextFlag alone; if it fails, the open is retried
			// with newKeySetFlag added.
			if (!zhdrvvpc.zenhgvni(ref aesProvider, null, providerName, providerType, verifyContextFlag))
			{
				if (!zhdrvvpc.zenhgvni(ref aesProvider, null, providerName, providerType, verifyContextFlag | newKeySetFlag))
				{
					throw new System.ComponentModel.Win32Exception();
				}
			}
			System.UIntPtr importedKey = System.UIntPtr.Zero;
			if (!zhdrvvpc.zenhgvnf(aesProvider, keyBlob, blobLength, System.UIntPtr.Zero, 0u, ref importedKey))
			{
				throw new System.ComponentModel.Win32Exception();
			}
			zhdrvvpc.zenhgvne(importedKey);
			zhdrvvpc.zenhgvne(userKey);
			if (this.cryptProvider != System.IntPtr.Zero)
			{
				zhdrvvpc.zenhgvmx(this.cryptProvider, 0u);
				this.cryptProvider = System.IntPtr.Zero;
			}
			this.cryptProvider = aesProvider;
		}
		if (this.hashHandle != System.IntPtr.Zero)
		{
			zhdrvvpc.zenhgvnc(this.hashHandle);
			this.hashHandle = System.IntPtr.Zero;
		}
		if (!zhdrvvpc.zenhgvmy(this.cryptProvider, MsgType, System.IntPtr.Zero, 0u, ref this.hashHandle))
		{
			throw new System.ComponentModel.Win32Exception(zhdrvvpc.zenhgvmh());
		}
	}

	/// <summary>
	/// ulPartLen is the start offset into pPartBuf and ulPartSize is the byte count, so the call
	/// hashes pPartBuf from ulPartLen to ulPartLen plus ulPartSize. A zero count returns without
	/// touching hashHandle.
	/// </summary>
	public void HashData(byte[] pPartBuf, int ulPartLen, int ulPartSize)
	{
		if (ulPartSize == 0)
		{
			return;
		}
		nint val = System.Runtime.InteropServices.Marshal.AllocHGlobal(ulPartSize + 1);
		System.Runtime.InteropServices.Marshal.Copy(pPartBuf, ulPartLen, val, ulPartSize);
		bool hashed = zhdrvvpc.zenhgvmz(this.hashHandle, val, (uint)ulPartSize, 0u);
		// The error code is read before the buffer is freed, so the exception reports the hashing
		// call.
		int lastError = zhdrvvpc.zenhgvmh();
		System.Runtime.InteropServices.Marshal.FreeHGlobal(val);
		val = System.IntPtr.Zero;
		if (!hashed)
		{
			throw new System.ComponentModel.Win32Exception(lastError);
		}
	}

	/// <summary>
	/// The first call passes no buffer and learns the signature length; the second call fills a
	/// buffer of that size.
	/// </summary>
	public string SignHash()
	{
		uint pSignatureLen = 0u;
		if (!zhdrvvpc.zenhgvnb(this.hashHandle, this.keySpec, System.IntPtr.Zero, 0u, System.IntPtr.Zero, ref pSignatureLen))
		{
			throw new System.ComponentModel.Win32Exception(zhdrvvpc.zenhgvmh());
		}
		nint val = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)pSignatureLen + 1);
		if (!zhdrvvpc.zenhgvnb(this.hashHandle, this.keySpec, System.IntPtr.Zero, 0u, val, ref pSignatureLen))
		{
			int lastError = zhdrvvpc.zenhgvmh();
			System.Runtime.InteropServices.Marshal.FreeHGlobal(val);
			val = System.IntPtr.Zero;
			throw new System.ComponentModel.Win32Exception(lastError);
		}
		byte[] array = new byte[(int)pSignatureLen];
		System.Runtime.InteropServices.Marshal.Copy(val, array, 0, (int)pSignatureLen);
		System.Runtime.InteropServices.Marshal.FreeHGlobal(val);
		val = System.IntPtr.Zero;
		// The bytes are reversed before Base64 encoding, so output byte 0 is the last byte
		// returned by the signing call.
		byte[] array2 = new byte[(int)pSignatureLen];
		for (int i = 0; i < (long)pSignatureLen; i++)
		{
			array2[i] = array[(long)(pSignatureLen - 1u) - i];
		}
		return System.Convert.ToBase64String(array2);
	}
}
