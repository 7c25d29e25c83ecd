/*
 * Produces the pieces of an email signature: a Base64 hash of the canonicalized message body, a
 * canonical block of selected headers, and an RSA-style signature made through native crypto calls
 * on a certificate's private key. The static methods do the text work: CanonicalizeHeaders calls
 * UnfoldHeader, CompressWhitespace, SetHeader and ReplaceLineBreaks in turn, while ComputeBodyHash
 * works alone. The instance methods share the provider and hash handles and must run in order:
 * BeginHash, then UpdateHash any number of times, then GetSignature, then Release to free the
 * handles.
 */
namespace EASendMail;

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal sealed class DkimSigner 
{
	public static string ComputeBodyHash(byte[] message, int bodyLength, string canonicalization, uint algorithm, ref int hashedLength)
	{
	// Relaxed is the default; only a case-insensitive match with the table string selects Simple.
	Canonicalization mode = Canonicalization.Relaxed;
	if (string.Compare(canonicalization, StringTable.Get(37822), true) == 0)
	{
		mode = Canonicalization.Simple;
	}

	string hash = "";
	ByteCursor body = (ByteCursor)message;
	body = body.FindBody();
	// A missing body or a requested length of 0 skips hashing and returns a fixed table string
	// chosen by algorithm.
	if (body == null || bodyLength == 0)
	{
		// An algorithm of 0 is treated as SHA-1 here and below.
		if (algorithm == CalgSha1 || algorithm == 0)
		{
			hash = StringTable.Get(37850);
		}
		else
		{
			hash = StringTable.Get(37656);
		}

		hashedLength = 0;
		return hash;
	}

	ByteBuilder output = new ByteBuilder(body.Length + 20);
	bool inWhitespace = false;
	ByteCursor position = body.Clone();
	int length = body.Length;
	ByteCursor end = body.Clone() + length;
	// Simple mode keeps the body bytes as they are; relaxed mode rewrites each run of spaces and
	// tabs.
	if (mode != Canonicalization.Relaxed)
	{
		message = body.ToArray();
	}
	else
	{
		while (position < end)
		{
			if (position.Current == '\x09' || position.Current == ' ')
			{
				inWhitespace = true;
				position++;
				continue;
			}

			// A run of spaces or tabs becomes one space, or nothing when it ends at CR or LF.
			// Example: "a \t b  \r\n" becomes "a b\r\n".
			if (inWhitespace)
			{
				inWhitespace = false;
				if (position.Current != '\r' && position.Current != '\n')
				{
					output.AppendByte((byte)' ');
				}
			}

			output.AppendByte(position.Current);
			position++;
		}

		// The array is one byte longer than the text, so length is set to output.Length and the
		// spare byte is never scanned.
		message = new byte[output.Length + 1];
		Buffer.BlockCopy(output.Buffer, 0, message, 0, output.Length);
		length = output.Length;
	}

	position = (ByteCursor)message;
	ByteCursor limit = position.Clone() + length;
	ByteCursor lineStart = position.Clone();
	output.Clear();
	ByteBuilder emptyLines = new ByteBuilder();
	// Line breaks (CRLF, bare CR or bare LF) are not copied directly: each adds one table string
	// to emptyLines, and the pending breaks are flushed only when a non-break byte follows.
	// Trailing breaks are therefore held back.
	while (position < limit)
	{
		if (position.Current == '\r' || position.Current == '\n')
		{
			if (lineStart != null && position - lineStart > 0)
			{
				output.AppendRange(lineStart, position - lineStart);
			}

			emptyLines.AppendString(StringTable.Get(37703));
			lineStart = null;
			if (position.Current == '\r')
			{
				position++;
				if (position >= limit)
				{
					break;
				}

				if (position.Current == '\n')
				{
					position++;
				}

				if (position >= limit)
				{
					break;
				}
			}
			else
			{
				position++;
				if (position >= limit)
				{
					break;
				}
			}

			if (position.Current != '\r' && position.Current != '\n')
			{
				output.AppendBuilder(emptyLines);
				emptyLines.Clear();
				lineStart = position.Clone();
			}
		}
		else
		{
			position++;
		}
	}

	if (lineStart != null)
	{
		output.AppendRange(lineStart, position - lineStart);
	}

	// A body made only of line breaks or nothing hashes like the empty case.
	if (output.Length == 0)
	{
		if (algorithm == CalgSha1 || algorithm == 0)
		{
			hash = StringTable.Get(37850);
		}
		else
		{
			hash = StringTable.Get(37656);
		}

		hashedLength = 0;
		return hash;
	}

	// Any held-back trailing breaks collapse to a single one. Example: "a\r\n\r\n" yields "a" plus
	// one break string.
	if (emptyLines.Length > 0)
	{
		output.AppendString(StringTable.Get(37703));
	}

	byte[] canonicalBody = output.ToArray();
	// A value of -1 means hash everything; any other value is clamped to the canonical length,
	// e.g. 100 against 50 bytes gives 50.
	if (bodyLength != -1)
	{
		hashedLength = bodyLength > canonicalBody.Length ? canonicalBody.Length : bodyLength;
		// If the cut falls between CR and LF, it is widened by one so the pair stays whole.
		// Example: length 10 with '\r' at index 9 and '\n' at 10 gives 11.
		if (canonicalBody[hashedLength - 1] == '\r' && hashedLength < canonicalBody.Length && canonicalBody[hashedLength] == '\n')
		{
			hashedLength++;
		}
	}
	else
	{
		hashedLength = canonicalBody.Length;
	}

	if (algorithm == CalgSha1 || algorithm == 0)
	{
		SHA1Managed hasher = new SHA1Managed();
		hash = Convert.ToBase64String(hasher.ComputeHash(canonicalBody, 0, hashedLength));
		hasher.Clear();
	}
	else
	{
		SHA256Managed hasher = new SHA256Managed();
		hash = Convert.ToBase64String(hasher.ComputeHash(canonicalBody, 0, hashedLength));
		hasher.Clear();
	}

	return hash;
	}

	public static ByteBuilder CanonicalizeHeaders(ByteCursor headers, string canonicalization, string[] headerNames, ref string signedHeaders)
	{
	ByteBuilder output = new ByteBuilder(2048);
	Canonicalization mode = Canonicalization.Relaxed;
	// Header mode is chosen from a different table entry than the body mode, with the same Relaxed
	// default.
	if (string.Compare(canonicalization, StringTable.Get(40739), true) == 0)
	{
		mode = Canonicalization.Simple;
	}

	var collected = new System.Collections.ArrayList();
	string name = "";
	string value = "";
	int headerLength = 0;
	// ReadHeader is given a clone so the cursor stays put; it is advanced by headerLength at the
	// end of each pass.
	while (HeaderParser.ReadHeader(headers.Clone(), ref name, ref value, 0, ref headerLength))
	{
		int count = headerNames.Length;
		// Every matching entry in headerNames is handled, so a name listed twice is recorded and
		// stored twice.
		for (int i = 0; i < count; i++)
		{
			string lowerName = headerNames[i].ToLower();
			if (string.Compare(headerNames[i], name, true) != 0)
			{
				continue;
			}

			// signedHeaders keeps the caller's spelling; the stored header uses the lowercased
			// name.
			signedHeaders += headerNames[i];
			signedHeaders += StringTable.Get(40823);
			var raw = new byte[headerLength];
			Buffer.BlockCopy(headers.Buffer, headers.Offset, raw, 0, headerLength);
			if (mode == Canonicalization.Simple)
			{
				SetHeader(ref collected, lowerName, raw);
				continue;
			}

			// In relaxed mode the header is unfolded and rebuilt as lowercase name, separator and
			// the value with compressed whitespace.
			ByteBuilder unfolded = UnfoldHeader(raw);
			var canonical = new ByteBuilder();
			canonical.AppendString(lowerName);
			canonical.AppendString(StringTable.Get(40823));
			ByteCursor valueStart = (ByteCursor)unfolded.ToArray();
			// Skips past the name, which has the same length as lowerName because the match
			// ignores case only. Then skips any colon, space or tab before the value.
			valueStart += lowerName.Length;
			for (;;)
			{
				if (valueStart.Current != ':' && valueStart.Current != ' ' && valueStart.Current != '\x09')
				{
					break;
				}

				valueStart++;
			}

			ByteBuilder compressed = CompressWhitespace(valueStart.ToArray());
			canonical.AppendBuilder(compressed);
			SetHeader(ref collected, lowerName, canonical.ToArray());
		}

		headers += headerLength;
		// Scanning stops at the first position where the next two bytes match that table string,
		// or when ReadHeader fails.
		if (ByteCursor.Compare(headers, StringTable.Get(39120), 2) == 0)
		{
			break;
		}
	}

	int headerCount = collected.Count;
	output.Clear();
	for (int i = 0; i < headerCount; i++)
	{
		byte[] header = collected[i] as byte[];
		output.AppendBytes(header);
	}

	collected.Clear();
	// Line breaks in the joined headers are normalized, the trailing table characters are trimmed,
	// and one closing string is appended.
	output = ReplaceLineBreaks(output.ToArray());
	output.TrimEnd(StringTable.Get(39348));
	output.AppendString(StringTable.Get(39120));
	return output;
	}

	public static ByteBuilder UnfoldHeader(byte[] header)
	{
	ByteBuilder output = new ByteBuilder(header.Length + 1);
	ByteCursor lineEnd = null;
	ByteCursor start = (ByteCursor)header;
	// Each occurrence of the table string marks a line end. The segment before it is kept with
	// trailing table characters trimmed, and all CR/LF bytes after it are skipped.
	for (; (lineEnd = start.Find(StringTable.Get(37601))) != null; start = lineEnd.Clone())
	{
		ByteBuilder line = new ByteBuilder();
		line.AppendRange(start, lineEnd - start);
		line.TrimEnd(StringTable.Get(37530));
		output.AppendBuilder(line);
		while (lineEnd.Current == '\r' || lineEnd.Current == '\n')
		{
			lineEnd++;
		}

		if (lineEnd.AtEnd)
		{
			start = null;
			break;
		}

		// A continuation line starting with space or tab adds one table string in place of its
		// whole leading run of spaces and tabs.
		if (lineEnd.Current == ' ' || lineEnd.Current == '\x09')
		{
			lineEnd++;
			output.AppendString(StringTable.Get(37571));
		}

		if (lineEnd.AtEnd)
		{
			start = null;
			break;
		}

		while (lineEnd.Current == ' ' || lineEnd.Current == '\x09')
		{
			lineEnd++;
		}

		if (lineEnd.AtEnd)
		{
			start = null;
			break;
		}
	}

	if (start != null)
	{
		output.AppendRest(start);
	}

	// The result always ends with exactly one copy of the table string.
	output.TrimEnd(StringTable.Get(37601));
	output.AppendString(StringTable.Get(37601));
	return output;
	}

	private static ByteBuilder CompressWhitespace(byte[] value)
	{
	ByteBuilder output = new ByteBuilder();
	ByteCursor source = (ByteCursor)value;
	if (source.Length == 0)
	{
		return output;
	}

	ByteCursor whitespace = null;
	ByteCursor start = source.Clone();
	// Text between whitespace runs is copied. A run that reaches the end, a CR or an LF adds
	// nothing. Any other run adds a single table string.
	for (; (whitespace = start.Find(StringTable.Get(37455))) != null; start = whitespace)
	{
		output.AppendRange(start, whitespace - start);
		start = null;
		while (whitespace.Current == ' ' || whitespace.Current == '\x09')
		{
			whitespace++;
		}

		if (whitespace.AtEnd)
		{
			break;
		}

		if (whitespace.Current == '\r')
		{
			// Setting start to the current position keeps the CR or LF in the following text.
			continue;
		}

		if (whitespace.Current == '\n')
		{
			continue;
		}

		output.AppendString(StringTable.Get(37443));
	}

	// start is null after a break at the end, so no trailing text is copied then.
	if (start != null)
	{
		output.AppendRest(start);
	}

	return output;
	}

	private static ByteBuilder ReplaceLineBreaks(byte[] data)
	{
	var output = new ByteBuilder(data.Length + 1024);
	ByteCursor source = (ByteCursor)data;
	ByteCursor lineStart = source.Clone();
	ByteCursor position = lineStart.Clone();
	ByteCursor end = source + data.Length;
	while (position < end)
	{
		// CRLF, bare CR and bare LF each become one table string. Example: "x\ry\nz" becomes x,
		// break, y, break, z.
		if (position.Current != '\r' && position.Current != '\n')
		{
			position++;
			continue;
		}

		output.AppendRange(lineStart, position - lineStart);
		output.AppendString(StringTable.Get(37499));
		lineStart = null;
		if (position.Current == '\r')
		{
			position++;
			if (position.Current == '\n')
			{
				position++;
			}
		}
		else
		{
			position++;
		}

		if (position >= end)
		{
			break;
		}

		lineStart = position.Clone();
	}

	if (lineStart != null)
	{
		output.AppendRest(lineStart);
	}

	return output;
	}

	private static void SetHeader(ref System.Collections.ArrayList headers, string name, byte[] header)
	{
	string prefix = name;
	prefix += StringTable.Get(37502);
	byte[] pending = header;
	ByteCursor existing = default;
	int count = headers.Count;
	// Each existing entry with the same name is swapped out by the pending one and carried
	// forward. Example: adding A2 to [A1] gives [A2, A1], and adding A3 then gives [A3, A2, A1],
	// so later instances of a name come first.
	for (int i = 0; i < count; i++)
	{
		existing = (ByteCursor)(headers[i] as byte[]);
		if (ByteCursor.Compare(existing, prefix, prefix.Length) == 0)
		{
			headers[i] = pending;
			pending = existing.Bytes;
		}
	}

	headers.Add(pending);
	}

	private nint certificateContext = IntPtr.Zero;
	private nint providerHandle = IntPtr.Zero;
	private nint hashHandle = IntPtr.Zero;
	/// <summary>
	/// Overwritten by AcquireCertificatePrivateKey and later passed to SignHash.
	/// </summary>
	private uint keySpec = 2;
	public static readonly uint CalgSha1 = 0x8004;
	public static readonly uint CalgSha256 = 0x800C;
	internal DkimSigner(nint certificate)
	{
	certificateContext = certificate;
	}

	public void Release()
	{
	// The hash is destroyed before its provider context is released.
	if (hashHandle != IntPtr.Zero)
	{
		CryptoNativeMethods.DestroyHash(hashHandle);
		hashHandle = IntPtr.Zero;
	}

	if (providerHandle != IntPtr.Zero)
	{
		CryptoNativeMethods.ReleaseContext(providerHandle, 0U);
		providerHandle = IntPtr.Zero;
	}
	}

	public void BeginHash(uint algorithm)
	{
	// A provider from an earlier BeginHash is released before a new private key context is
	// acquired.
	if (providerHandle != IntPtr.Zero)
	{
		CryptoNativeMethods.ReleaseContext(providerHandle, 0U);
		providerHandle = IntPtr.Zero;
	}

	if (CryptoNativeMethods.AcquireCertificatePrivateKey(certificateContext, 0U, IntPtr.Zero, ref providerHandle, ref keySpec, IntPtr.Zero) == false)
	{
		throw new System.ComponentModel.Win32Exception(CryptoNativeMethods.GetLastError());
	}

	// For SHA-256 the key is exported with the usual size-then-fill pair of calls and imported
	// into a context opened on the named provider. If opening fails, it retries with the new key
	// set flag.
	if (algorithm == CalgSha256)
	{
		UIntPtr userKey = UIntPtr.Zero;
		if (CryptoNativeMethods.GetUserKey(providerHandle, keySpec, ref userKey) == false)
		{
			throw new System.ComponentModel.Win32Exception();
		}

		byte[] keyBlob = null;
		uint keyBlobLength = 0U;
		if (CryptoNativeMethods.ExportKey(userKey, UIntPtr.Zero, CryptoNativeMethods.PrivateKeyBlob, 0, keyBlob, ref keyBlobLength) == false)
		{
			throw new System.ComponentModel.Win32Exception();
		}

		keyBlob = new byte[(int)keyBlobLength];
		if (CryptoNativeMethods.ExportKey(userKey, UIntPtr.Zero, CryptoNativeMethods.PrivateKeyBlob, 0, keyBlob, ref keyBlobLength) == false)
		{
			throw new System.ComponentModel.Win32Exception();
		}

		string providerName = StringTable.Get(39905);
		uint providerType = 24;
		uint newKeySet = 8;
		uint flags = 0xF0000000;
		IntPtr newProvider = IntPtr.Zero;
		if (CryptoNativeMethods.AcquireContext(ref newProvider, null, providerName, providerType, flags) == false)
		{
			if (CryptoNativeMethods.AcquireContext(ref newProvider, null, providerName, providerType, flags | newKeySet) == false)
			{
				throw new System.ComponentModel.Win32Exception();
			}
		}

		UIntPtr importedKey = UIntPtr.Zero;
		if (CryptoNativeMethods.ImportKey(newProvider, keyBlob, keyBlobLength, UIntPtr.Zero, 0, ref importedKey) == false)
		{
			throw new System.ComponentModel.Win32Exception();
		}

		CryptoNativeMethods.DestroyKey(importedKey);
		CryptoNativeMethods.DestroyKey(userKey);
		if (providerHandle != IntPtr.Zero)
		{
			CryptoNativeMethods.ReleaseContext(providerHandle, 0U);
			providerHandle = IntPtr.Zero;
		}

		// The original context is released, and the hash created below uses the new provider.
		providerHandle = newProvider;
	}

	if (hashHandle != IntPtr.Zero)
	{
		CryptoNativeMethods.DestroyHash(hashHandle);
		hashHandle = IntPtr.Zero;
	}

	if (CryptoNativeMethods.CreateHash(providerHandle, algorithm, IntPtr.Zero, 0, ref hashHandle) == false)
	{
		throw new System.ComponentModel.Win32Exception(CryptoNativeMethods.GetLastError());
	}
	}

	public void UpdateHash(byte[] data, int offset, int count)
	{
	if (count == 0)
	{
		return;
	}

	// Data is copied to unmanaged memory for HashData. The error code is read before the buffer is
	// freed so it reflects HashData.
	IntPtr buffer = Marshal.AllocHGlobal(count + 1);
	Marshal.Copy(data, offset, buffer, count);
	bool succeeded = CryptoNativeMethods.HashData(hashHandle, buffer, (uint)count, 0);
	int error = CryptoNativeMethods.GetLastError();
	Marshal.FreeHGlobal(buffer);
	buffer = IntPtr.Zero;
	if (succeeded == false)
	{
		throw new System.ComponentModel.Win32Exception(error);
	}
	}

	public string GetSignature()
	{
	uint signatureLength = 0;
	// The first call with no buffer only reports the signature size; the second fills the buffer.
	if (CryptoNativeMethods.SignHash(hashHandle, keySpec, IntPtr.Zero, 0, IntPtr.Zero, ref signatureLength) == false)
	{
		throw new System.ComponentModel.Win32Exception(CryptoNativeMethods.GetLastError());
	}

	IntPtr buffer = Marshal.AllocHGlobal((int)signatureLength + 1);
	if (CryptoNativeMethods.SignHash(hashHandle, keySpec, IntPtr.Zero, 0, buffer, ref signatureLength) == false)
	{
		int error = CryptoNativeMethods.GetLastError();
		Marshal.FreeHGlobal(buffer);
		buffer = IntPtr.Zero;
		throw new System.ComponentModel.Win32Exception(error);
	}

	byte[] signature = new byte[(int)signatureLength];
	Marshal.Copy(buffer, signature, 0, (int)signatureLength);
	Marshal.FreeHGlobal(buffer);
	buffer = IntPtr.Zero;
	byte[] reversed = new byte[(int)signatureLength];
	// The bytes are reversed before Base64 encoding, e.g. 01 02 03 becomes 03 02 01.
	for (uint i = 0; i < signatureLength; i++)
	{
		reversed[i] = signature[signatureLength - 1 - i];
	}

	return Convert.ToBase64String(reversed);
	}
	private enum Canonicalization
	{
		Simple,
		Relaxed,
	}
}
