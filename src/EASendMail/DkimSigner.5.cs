/*
 * Builds DKIM-Signature header text for a chain of signing configurations and places it in front
 * of the raw message bytes. For each configuration, the chosen headers are canonicalized in simple
 * or relaxed form, and the body is canonicalized and hashed. The header is then assembled from the
 * selector, domain, signed-header list and body hash, with an empty signature value. That header,
 * canonicalized the same way, is appended to the canonical headers, and the result is RSA-signed
 * with the configured private key. The base64 signature is folded into lines and added to the
 * header.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace EASendMail
{
	/// <summary>
	/// Adds DKIM-Signature headers to a raw message
	/// </summary>
	internal class DkimSigner
	{
		/// <summary>
		/// Head of the configuration chain that Sign walks through Sibling links. When it is null,
		/// Sign returns the input array itself.
		/// </summary>
		private DkimConfig _config;

		public DkimSigner(DkimConfig config)
		{
			_config = config;
		}

		/// <summary>
		/// Runs the same steps as BuildSignatureHeader, but only for the configuration held in
		/// _config, and returns that one header followed by the message bytes.
		/// </summary>
		private byte[] SignMessage(byte[] data)
		{
			// Default header list. The configured list replaces it only when the lowercased
			// configured text contains both names tested below. The test is a substring search,
			// not a match on whole names.
			string[] headerNames = new string[] { Strings.Decode(12185), Strings.Decode(12190), Strings.Decode(12262), Strings.Decode(11977), Strings.Decode(11980), Strings.Decode(11994), Strings.Decode(15146), Strings.Decode(15163) };

			// use the configured header list only if it holds the required headers
			string configured = _config.HeadersToSign.ToLower();
			if (configured.IndexOf(Strings.Decode(12185)) >= 0 && configured.IndexOf(Strings.Decode(12190)) >= 0)
			{
				headerNames = configured.Split(Strings.Decode(15156).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
			}

			BytePointer message = (BytePointer)data;
			string signedHeaders = "";
			byte[] canonicalHeaders = CanonicalizeHeaders(_config.CanonAlgorithm, message, headerNames, ref signedHeaders).ToArray();
			signedHeaders = signedHeaders.TrimEnd(Strings.Decode(15086).ToCharArray());

			// 0 requests header-only signing, and ComputeBodyHash then returns its fixed
			// empty-body hash with length 0. -1 hashes the whole canonical body and leaves out the
			// length tag.
			int bodyLimit = _config.IsSignHeaderOnly ? 0 : -1;
			int bodyLength = 0;
			string bodyHash = ComputeBodyHash(_config.RsaHashAlgorithm, _config.CanonAlgorithm, data, bodyLimit, ref bodyLength);

			string header = _config.RsaHashAlgorithm == DkimHashAlgorithm.Sha256 ? Strings.Decode(15072) : Strings.Decode(15044);
			if (_config.CanonAlgorithm == DkimCanonMethod.Simple)
				header += Strings.Decode(14886);
			else
				header += Strings.Decode(14861);

			header += string.Format(Strings.Decode(14945), _config.Selector, _config.Domain);
			if (bodyLimit != -1)
				header += string.Format(Strings.Decode(16291), bodyLength);

			header += Strings.Decode(16366);
			header += string.Format(Strings.Decode(15875), signedHeaders);
			header += string.Format(Strings.Decode(16166), bodyHash);
			header += Strings.Decode(16160);

			byte[] headerBytes = Encoding.ASCII.GetBytes(header);
			ByteBuffer signatureHeader = new ByteBuffer();
			signatureHeader.AppendBytes(headerBytes);
			if (_config.CanonAlgorithm != DkimCanonMethod.Simple)
			{
				// In relaxed mode, the assembled header is rebuilt from its leading prefix plus
				// the trimmed remainder, canonicalized, and stripped of the terminator that is
				// appended after the signature at the end. The bytes signed therefore match the
				// final header without its signature and line end.
				string unfolded = string.Concat(Strings.Decode(12464), header.Substring(Strings.Decode(12464).Length).Trim(Strings.Decode(12404).ToCharArray()));
				signatureHeader = HeaderCanonicalizer.Relax(Encoding.Default.GetBytes(unfolded));
				signatureHeader.TrimEnd(Strings.Decode(12371));
			}

			ByteBuffer toSign = new ByteBuffer();
			toSign.AppendBytes(canonicalHeaders);
			toSign.AppendBuffer(signatureHeader);
			string signature = SignData(_config.RsaHashAlgorithm, _config.PrivateKey, toSign.ToArray(), 0, toSign.Length);
			// The signature goes after the empty value that was signed, so the finished header
			// equals the signed text plus the folded signature.
			header += FoldSignature(signature);
			header += Strings.Decode(12371);

			BytePointer headerPointer = (BytePointer)header;
			// Layout of the result: the header bytes first, then the untouched message.
			byte[] result = new byte[headerPointer.Length + data.Length];
			if (headerPointer.Length > 0)
				Buffer.BlockCopy(headerPointer.Buffer, 0, result, 0, headerPointer.Length);

			Buffer.BlockCopy(data, 0, result, headerPointer.Length, data.Length);
			return result;
		}

		/// <summary>
		/// Put the signature headers of all chained configurations in front of the message
		/// </summary>
		public byte[] Sign(byte[] data)
		{
			if (_config == null)
				return data;

			StringBuilder headers = new StringBuilder();
			// Adds one header per chained configuration, in chain order. Each signature covers the
			// original data only, never the headers produced for earlier configurations.
			for (DkimConfig config = _config; config != null; config = config.Sibling)
			{
				headers.Append(BuildSignatureHeader(config, data));
			}

			BytePointer headerPointer = (BytePointer)headers.ToString();
			byte[] result = new byte[headerPointer.Length + data.Length];
			if (headerPointer.Length > 0)
				Buffer.BlockCopy(headerPointer.Buffer, 0, result, 0, headerPointer.Length);

			Buffer.BlockCopy(data, 0, result, headerPointer.Length, data.Length);
			return result;
		}

		/// <summary>
		/// Returns the complete header text for one configuration, ending with its terminator. Sign
		/// concatenates these results.
		/// </summary>
		private static string BuildSignatureHeader(DkimConfig config, byte[] data)
		{
			string[] headerNames = new string[] { Strings.Decode(13257), Strings.Decode(13254), Strings.Decode(13944), Strings.Decode(4059), Strings.Decode(491), Strings.Decode(257), Strings.Decode(284), Strings.Decode(363) };

			// use the configured header list only if it holds the required headers
			string configured = config.HeadersToSign.ToLower();
			// Same rule as the default list above: the configured names are used only if both
			// required substrings appear. They are then split on the separator characters, and
			// each entry is trimmed.
			if (configured.IndexOf(Strings.Decode(13257)) >= 0 && configured.IndexOf(Strings.Decode(13254)) >= 0)
			{
				headerNames = configured.Split(Strings.Decode(356).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
			}

			BytePointer message = (BytePointer)data;
			string signedHeaders = "";
			byte[] canonicalHeaders = CanonicalizeHeaders(config.CanonAlgorithm, message, headerNames, ref signedHeaders).ToArray();
			signedHeaders = signedHeaders.TrimEnd(Strings.Decode(358).ToCharArray());

			int bodyLimit = config.IsSignHeaderOnly ? 0 : -1;
			int bodyLength = 0;
			string bodyHash = ComputeBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, data, bodyLimit, ref bodyLength);

			string header = config.RsaHashAlgorithm == DkimHashAlgorithm.Sha256 ? Strings.Decode(376) : Strings.Decode(348);
			if (config.CanonAlgorithm == DkimCanonMethod.Simple)
				header += Strings.Decode(190);
			else
				header += Strings.Decode(133);

			header += string.Format(Strings.Decode(234), config.Selector, config.Domain);
			if (bodyLimit != -1)
				header += string.Format(Strings.Decode(248), bodyLength);

			header += Strings.Decode(240);
			header += string.Format(Strings.Decode(81), signedHeaders);
			header += string.Format(Strings.Decode(956), bodyHash);
			header += Strings.Decode(247);

			byte[] headerBytes = Encoding.ASCII.GetBytes(header);
			ByteBuffer signatureHeader = new ByteBuffer();
			signatureHeader.AppendBytes(headerBytes);
			if (config.CanonAlgorithm != DkimCanonMethod.Simple)
			{
				// Relaxed form of the header being signed. The prefix is kept literally, the rest
				// is trimmed, and the trailing terminator is removed before it is appended to the
				// canonical headers.
				string unfolded = string.Concat(Strings.Decode(920), header.Substring(Strings.Decode(920).Length).Trim(Strings.Decode(975).ToCharArray()));
				signatureHeader = HeaderCanonicalizer.Relax(Encoding.Default.GetBytes(unfolded));
				signatureHeader.TrimEnd(Strings.Decode(977));
			}

			ByteBuffer toSign = new ByteBuffer();
			toSign.AppendBytes(canonicalHeaders);
			toSign.AppendBuffer(signatureHeader);
			string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, toSign.ToArray(), 0, toSign.Length);
			header += FoldSignature(signature);
			header += Strings.Decode(977);
			return header;
		}

		/// <summary>
		/// Wrap the base64 signature into lines of 72 characters
		/// </summary>
		private static string FoldSignature(string signature)
		{
			// Cuts the signature into 72-character pieces with a separator after each full piece.
			// A 344-character signature (2048-bit key) gives four 72-character lines and a final
			// 56-character line. A signature of exactly 72 characters gets no separator.
			StringBuilder folded = new StringBuilder();
			int width = 72;
			while (signature.Length > width)
			{
				folded.Append(signature.Substring(0, width));
				signature = signature.Substring(width);
				folded.Append(Strings.Decode(515));
			}

			folded.Append(signature);
			return folded.ToString();
		}

		private static string HashBody(DkimHashAlgorithm algorithm, byte[] data, int offset, int count)
		{
			// SHA-256 is used only for the Sha256 setting; any other value falls back to SHA-1.
			// The hash covers the first count bytes of data.
			if (algorithm != DkimHashAlgorithm.Sha256)
				return Convert.ToBase64String(SHA1.Create().ComputeHash(data, 0, count));

			return Convert.ToBase64String(SHA256.Create().ComputeHash(data, 0, count));
		}

		/// <summary>
		/// Reads the key text into its RSA components and returns a base64 PKCS#1 v1.5 SHA-256
		/// signature over the data array.
		/// </summary>
		public static string SignSha256(string privateKey, byte[] data, int offset, int count)
		{
			RsaPrivateKey key = PrivateKeyReader.Read(privateKey);
			RSAParameters parameters = default(RSAParameters);
			parameters.Modulus = key.Modulus;
			parameters.Exponent = key.Exponent;
			parameters.D = key.D;
			parameters.P = key.P;
			parameters.Q = key.Q;
			parameters.DP = key.DP;
			parameters.DQ = key.DQ;
			parameters.InverseQ = key.InverseQ;

			RSA rsa = RSA.Create();
			rsa.ImportParameters(parameters);
			return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		/// <summary>
		/// Signs the range given by offset and count, using RSACryptoServiceProvider with SHA-256
		/// or SHA-1.
		/// </summary>
		private static string SignDataWithProvider(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(ParsePrivateKey(privateKey));
			return Convert.ToBase64String(algorithm == DkimHashAlgorithm.Sha256 ? rsa.SignData(data, offset, count, SHA256.Create()) : rsa.SignData(data, offset, count, SHA1.Create()));
		}

		/// <summary>
		/// Used by both header builders: a base64 PKCS#1 v1.5 signature over the data array, using
		/// SHA-256 for the Sha256 setting and SHA-1 otherwise.
		/// </summary>
		private static string SignData(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
		{
			RSA rsa = RSA.Create();
			rsa.ImportParameters(ParsePrivateKey(privateKey));
			return Convert.ToBase64String(algorithm == DkimHashAlgorithm.Sha256 ? rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) : rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
		}

		/// <summary>
		/// Copies the modulus, exponents, primes and CRT values read from the key text into
		/// RSAParameters for ImportParameters.
		/// </summary>
		private static RSAParameters ParsePrivateKey(string privateKey)
		{
			RsaPrivateKey key = PrivateKeyReader.Read(privateKey);
			RSAParameters parameters = default(RSAParameters);
			parameters.Modulus = key.Modulus;
			parameters.Exponent = key.Exponent;
			parameters.D = key.D;
			parameters.P = key.P;
			parameters.Q = key.Q;
			parameters.DP = key.DP;
			parameters.DQ = key.DQ;
			parameters.InverseQ = key.InverseQ;
			return parameters;
		}

		/// <summary>
		/// Join the folded lines of a header into a single line
		/// </summary>
		private static ByteBuffer UnfoldHeader(byte[] data)
		{
			// Each segment before a separator is copied with trailing characters trimmed. When the
			// following line starts with space or tab, the whole leading whitespace run becomes
			// one replacement string. The result always ends with exactly one separator.
			ByteBuffer result = new ByteBuffer(data.Length + 1);
			BytePointer found = null;
			BytePointer current = (BytePointer)data;

			for (; (found = current.Find(Strings.Decode(7027))) != null; current = found.Clone())
			{
				ByteBuffer line = new ByteBuffer();
				line.AppendPointer(current, found - current);
				line.TrimEnd(Strings.Decode(1525));
				result.AppendBuffer(line);

				// Skipping every CR and LF byte also swallows blank lines inside the header.
				while (found.Current == 13 || found.Current == 10)
					found++;

				if (found.IsEnd)
				{
					current = null;
					break;
				}

				if (found.Current == 32 || found.Current == 9)
				{
					found++;
					result.AppendString(Strings.Decode(7025));
				}

				if (found.IsEnd)
				{
					current = null;
					break;
				}

				while (found.Current == 32 || found.Current == 9)
					found++;

				if (found.IsEnd)
				{
					current = null;
					break;
				}
			}

			if (current != null)
				result.AppendPointer(current);

			result.TrimEnd(Strings.Decode(7027));
			result.AppendString(Strings.Decode(7027));
			return result;
		}

		/// <summary>
		/// Reduce runs of white space in a header value
		/// </summary>
		private static ByteBuffer CompressWhitespace(byte[] data)
		{
			// Copies text up to each match, then skips the following spaces and tabs. Nothing
			// replaces a run that reaches the end or a CR or LF, so trailing whitespace
			// disappears; any other run becomes one replacement string.
			ByteBuffer result = new ByteBuffer();
			BytePointer start = (BytePointer)data;
			if (start.Length == 0)
				return result;

			BytePointer found = null;
			BytePointer rest = start.Clone();
			// After the skip, found points at the first byte that is not whitespace, and the next
			// search starts there.
			for (; (found = rest.Find(Strings.Decode(6708))) != null; rest = found)
			{
				result.AppendPointer(rest, found - rest);
				rest = null;

				while (found.Current == 32 || found.Current == 9)
					found++;

				if (found.IsEnd)
					break;

				if (found.Current == 13)
					continue;

				if (found.Current == 10)
					continue;

				result.AppendString(Strings.Decode(6898));
			}

			if (rest != null)
				result.AppendPointer(rest);

			return result;
		}

		/// <summary>
		/// Write every line break in the same form
		/// </summary>
		private static ByteBuffer NormalizeLineBreaks(byte[] data)
		{
			// Extra capacity, because lone CR or LF bytes may expand when rewritten.
			ByteBuffer result = new ByteBuffer(data.Length + 1024);
			BytePointer origin = (BytePointer)data;
			BytePointer lineStart = origin.Clone();
			BytePointer current = lineStart.Clone();
			BytePointer end = origin + data.Length;

			// CR LF, a lone CR and a lone LF each become one copy of the replacement string, with
			// a CR LF pair consumed as a single break. For example, "a\rb\nc\r\n" yields three
			// breaks. A final line without a break is copied as it is.
			while (current < end)
			{
				if (current.Current != 13 && current.Current != 10)
				{
					current++;
				}
				else
				{
					result.AppendPointer(lineStart, current - lineStart);
					result.AppendString(Strings.Decode(7587));
					lineStart = null;

					if (current.Current == 13)
					{
						current++;
						if (current.Current == 10)
							current++;
					}
					else
					{
						current++;
					}

					if (current >= end)
						break;

					lineStart = current.Clone();
				}
			}

			if (lineStart != null)
				result.AppendPointer(lineStart);

			return result;
		}

		/// <summary>
		/// Put a header in the list; an earlier header of the same name is moved to the end
		/// </summary>
		private static void AddOrReplaceHeader(ref ArrayList headers, string name, byte[] header)
		{
			// Matches on the name plus separator prefix. For example, with [A1, B, A2] and new A3:
			// slot 0 takes A3, slot 2 takes A1, and A2 is added, giving [A3, B, A1, A2].
			int count = headers.Count;
			string prefix = name;
			prefix += Strings.Decode(7456);
			byte[] pending = header;

			for (int i = 0; i < count; i++)
			{
				BytePointer existing = (BytePointer)(headers[i] as byte[]);
				if (BytePointer.Compare(existing, prefix, prefix.Length) == 0)
				{
					// Each match swaps places: the pending header takes the earlier slot, and the
					// displaced one becomes the candidate for the next match or the end.
					headers[i] = pending;
					pending = existing.Bytes;
				}
			}

			headers.Add(pending);
		}

		private static string ComputeBodyHash(DkimHashAlgorithm algorithm, DkimCanonMethod method, byte[] message, int limit, ref int length)
		{
			string hash = "";
			BytePointer body = (BytePointer)message;
			body = body.FindBody();
			// When there is no body or a zero limit, a fixed precomputed hash for the chosen
			// algorithm is returned with length 0.
			if (body == null || limit == 0)
			{
				hash = algorithm == DkimHashAlgorithm.Sha256 ? Strings.Decode(7534) : Strings.Decode(7434);
				length = 0;
				return hash;
			}

			ByteBuffer canonical = new ByteBuffer(body.Length + 20);
			bool inWhitespace = false;
			BytePointer current = body.Clone();
			int size = body.Length;
			BytePointer end = body.Clone() + size;

			// Simple mode keeps the body bytes as they are. Relaxed mode collapses each run of
			// spaces and tabs to one space, drops a run that is followed by CR or LF, and drops a
			// run at the very end.
			if (method == DkimCanonMethod.Simple)
			{
				message = body.ToArray();
			}
			else
			{
				while (current < end)
				{
					if (current.Current != 9 && current.Current != 32)
					{
						if (inWhitespace)
						{
							inWhitespace = false;
							if (current.Current != 13 && current.Current != 10)
								canonical.AppendByte(32);
						}

						canonical.AppendByte(current.Current);
					}
					else
					{
						inWhitespace = true;
					}

					current++;
				}

				// The array is one byte larger than the content. size holds the real length, so
				// the extra byte is never scanned.
				message = new byte[canonical.Length + 1];
				Buffer.BlockCopy(canonical.Buffer, 0, message, 0, canonical.Length);
				size = canonical.Length;
			}

			// drop empty lines at the end of the body
			current = (BytePointer)message;
			BytePointer stop = current.Clone() + size;
			BytePointer lineStart = current.Clone();
			canonical.Clear();
			ByteBuffer pendingBreaks = new ByteBuffer();

			// Line breaks are held in pendingBreaks and written only when a non-break byte
			// follows, so breaks at the end of the body are discarded. For example, "a\r\n\r\n"
			// leaves "a" with two pending breaks, and the code after the loop adds back one break.
			while (current < stop)
			{
				if (current.Current == 13 || current.Current == 10)
				{
					if (lineStart != null && current - lineStart > 0)
						canonical.AppendPointer(lineStart, current - lineStart);

					pendingBreaks.AppendString(Strings.Decode(7517));
					lineStart = null;

					if (current.Current == 13)
					{
						current++;
						if (current >= stop)
							break;

						if (current.Current == 10)
							current++;

						if (current >= stop)
							break;
					}
					else
					{
						current++;
						if (current >= stop)
							break;
					}

					if (current.Current != 13 && current.Current != 10)
					{
						canonical.AppendBuffer(pendingBreaks);
						pendingBreaks.Clear();
						lineStart = current.Clone();
					}
				}
				else
				{
					current++;
				}
			}

			if (lineStart != null)
				canonical.AppendPointer(lineStart, current - lineStart);

			// A body that is empty after stripping is hashed like a missing body.
			if (canonical.Length == 0)
			{
				hash = algorithm == DkimHashAlgorithm.Sha256 ? Strings.Decode(7534) : Strings.Decode(7434);
				length = 0;
				return hash;
			}

			if (pendingBreaks.Length > 0)
				canonical.AppendString(Strings.Decode(7517));

			byte[] canonicalBody = canonical.ToArray();
			// When a limit cuts between CR and LF, the length is extended by one to keep the pair.
			// For example, limit 5 on "abcd\r\nx" gives 6.
			if (limit != -1)
			{
				length = limit > canonicalBody.Length ? canonicalBody.Length : limit;
				if (canonicalBody[length - 1] == 13 && length < canonicalBody.Length && canonicalBody[length] == 10)
					length = length + 1;
			}
			else
			{
				length = canonicalBody.Length;
			}

			return HashBody(algorithm, canonicalBody, 0, length);
		}

		private static ByteBuffer CanonicalizeHeaders(DkimCanonMethod method, BytePointer message, string[] headerNames, ref string signedHeaders)
		{
			ByteBuffer result = new ByteBuffer(2048);
			ArrayList headers = new ArrayList();
			string name = "";
			string value = "";
			int length = 0;

			// Reads headers in order until ReadHeader fails or the block terminator is reached.
			// Each header is tested case-insensitively against every listed name. A name listed
			// twice appears twice in signedHeaders.
			while (HeaderParser.ReadHeader(message.Clone(), ref name, ref value, 0, ref length))
			{
				for (int i = 0; i < headerNames.Length; i++)
				{
					string lowerName = headerNames[i].ToLower();
					if (string.Compare(headerNames[i], name, true) != 0)
						continue;

					signedHeaders = signedHeaders + headerNames[i];
					signedHeaders = signedHeaders + Strings.Decode(7797);

					byte[] raw = new byte[length];
					Buffer.BlockCopy(message.Buffer, message.Offset, raw, 0, length);

					// Simple mode stores the raw header bytes. Relaxed mode stores the lowercased
					// name, a separator, and the unfolded, whitespace-compressed value.
					if (method == DkimCanonMethod.Simple)
					{
						AddOrReplaceHeader(ref headers, lowerName, raw);
						continue;
					}

					ByteBuffer unfolded = UnfoldHeader(raw);
					ByteBuffer relaxed = new ByteBuffer();
					relaxed.AppendString(lowerName);
					relaxed.AppendString(Strings.Decode(7797));
					BytePointer headerValue = (BytePointer)unfolded.ToArray();
					// Skipping lowerName.Length bytes is correct because the name matched the
					// header name ignoring case, so both have the same length. The following loop
					// then skips the colon and leading blanks.
					headerValue += lowerName.Length;

					while (headerValue.Current == 58 || headerValue.Current == 32 || headerValue.Current == 9)
						headerValue++;

					unfolded = CompressWhitespace(headerValue.ToArray());
					relaxed.AppendBuffer(unfolded);
					AddOrReplaceHeader(ref headers, lowerName, relaxed.ToArray());
				}

				message += length;
				// Stops once the next two bytes match the header-block terminator.
				if (BytePointer.Compare(message, Strings.Decode(7758), 2) == 0)
					break;
			}

			int count = headers.Count;
			result.Clear();
			for (int i = 0; i < count; i++)
			{
				byte[] header = headers[i] as byte[];
				result.AppendBytes(header);
			}

			headers.Clear();

			// The stored headers are joined in list order, their line breaks are normalized, and
			// the result ends with exactly one terminator.
			result = NormalizeLineBreaks(result.ToArray());
			result.TrimEnd(Strings.Decode(27022));
			result.AppendString(Strings.Decode(7758));
			return result;
		}
	}
}
