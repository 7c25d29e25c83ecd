/*
 * Builds DKIM signature headers for a raw message and puts them in front of the unchanged message
 * bytes. zxfymyao walks the DkimConfig chain through Sibling and calls CreateSignatureHeader once
 * per config, always over the original message. Each call picks the header names and canonicalizes
 * the matching headers (CanonicalizeHeaders, AddHeader, UnfoldHeader, CompressWhitespace,
 * CanonicalizeLines). It then hashes the body (ComputeBodyHash, ComputeHash) and assembles the tag
 * text. It RSA-signs the canonical headers followed by that unfinished tag text (SignData,
 * ParsePrivateKey) and appends the folded Base64 signature (FoldSignature). SignMessage runs the
 * same steps for the single stored config and returns the message with its header prepended.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace EASendMail
{
	internal class DkimSigner
	{
		/// <summary>
		/// Head of the config chain; when null, zxfymyao returns the input array itself without
		/// signing.
		/// </summary>
		private DkimConfig config;

		public DkimSigner(DkimConfig dkimConfig)
		{
			config = dkimConfig;
		}

		private byte[] SignMessage(byte[] message)
		{
			// Default list of eight names, replaced below only when the configured list qualifies.
			string[] headerNames = new string[8]
			{
				kquxusl.zteftmvp(18484),
				kquxusl.zteftmvp(19401),
				kquxusl.zteftmvp(19417),
				kquxusl.zteftmvp(19418),
				kquxusl.zteftmvp(19448),
				kquxusl.zteftmvp(19112),
				kquxusl.zteftmvp(19120),
				kquxusl.zteftmvp(17038)
			};
			string headersToSign = config.HeadersToSign.ToLower();
			// The configured list is used only when its lowercase form contains both of the first
			// two default names as substrings. Entries are split, empty ones dropped and each one
			// trimmed.
			if (headersToSign.IndexOf(kquxusl.zteftmvp(18484)) >= 0 && headersToSign.IndexOf(kquxusl.zteftmvp(19401)) >= 0)
			{
				headerNames = headersToSign.Split(kquxusl.zteftmvp(17092).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
			}
			zkquxuqw position = (zkquxuqw)message;
			string signedHeaders = "";
			// signedHeaders collects one name plus a separator per matched header occurrence; the
			// trailing separator characters are trimmed on the next line.
			byte[] canonicalHeaders = CanonicalizeHeaders(config.CanonAlgorithm, position, headerNames, ref signedHeaders).zbirqexb();
			signedHeaders = signedHeaders.TrimEnd(kquxusl.zteftmvp(16955).ToCharArray());
			// 0 selects header-only signing: ComputeBodyHash returns a fixed per-algorithm string
			// with length 0, and the length tag is added. -1 hashes the whole body and leaves the
			// length tag out.
			int bodyLimit = (config.IsSignHeaderOnly ? 0 : (-1));
			int bodyLength = 0;
			string bodyHash = ComputeBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, message, bodyLimit, ref bodyLength);
			// Tag fragments are appended in a fixed order: algorithm by hash choice,
			// canonicalization, selector and domain, optional length, headers list, body hash, and
			// a closing fragment that the signature value is later appended directly after.
			string hash = ((config.RsaHashAlgorithm != DkimHashAlgorithm.Sha256) ? kquxusl.zteftmvp(17827) : kquxusl.zteftmvp(16980));
			if (config.CanonAlgorithm == DkimCanonMethod.Simple)
			{
				hash += kquxusl.zteftmvp(17861);
			}
			else
			{
				hash += kquxusl.zteftmvp(17896);
			}
			hash += string.Format(kquxusl.zteftmvp(17667), config.Selector, config.Domain);
			if (bodyLimit != -1)
			{
				hash += string.Format(kquxusl.zteftmvp(17718), bodyLength);
			}
			hash += kquxusl.zteftmvp(17742);
			hash += string.Format(kquxusl.zteftmvp(17746), signedHeaders);
			hash += string.Format(kquxusl.zteftmvp(17733), bodyHash);
			hash += kquxusl.zteftmvp(17745);
			byte[] array = Encoding.ASCII.GetBytes(hash);
			zkquxuqx signatureHeader = new zkquxuqx();
			signatureHeader.zbirqexe(array);
			// In non-simple mode the tag text that gets signed is rebuilt: the leading fragment is
			// kept and the rest is trimmed. The result goes through zkquxuri.ztfebulf and is
			// terminated, while simple mode signs the raw ASCII bytes.
			if (config.CanonAlgorithm != DkimCanonMethod.Simple)
			{
				string text = string.Concat(kquxusl.zteftmvp(17775), hash.Substring(kquxusl.zteftmvp(17775).Length).Trim(kquxusl.zteftmvp(17561).ToCharArray()));
				signatureHeader = zkquxuri.ztfebulf(Encoding.Default.GetBytes(text));
				signatureHeader.zbirqewy(kquxusl.zteftmvp(30796));
			}
			// The signed bytes are the canonical headers followed by the signature header without
			// its signature value. Reordering these would change what is signed.
			zkquxuqx signedData = new zkquxuqx();
			signedData.zbirqexe(canonicalHeaders);
			signedData.zbirqexj(signatureHeader);
			string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, signedData.zbirqexb(), 0, signedData.zijlwelb);
			hash += FoldSignature(signature);
			hash += kquxusl.zteftmvp(30796);
			// The finished header text is copied ahead of the message; the copy is skipped when
			// the header has zero bytes.
			zkquxuqw headerBytes = (zkquxuqw)hash;
			byte[] result = new byte[headerBytes.zntbskwy + message.Length];
			if (headerBytes.zntbskwy > 0)
			{
				Buffer.BlockCopy(headerBytes.zntbskws, 0, result, 0, headerBytes.zntbskwy);
			}
			Buffer.BlockCopy(message, 0, result, headerBytes.zntbskwy, message.Length);
			return result;
		}

		/// <summary>
		/// Public entry point: returns a new array holding one signature header per chained config,
		/// followed by the original message.
		/// </summary>
		public byte[] zxfymyao(byte[] message)
		{
			if (config == null)
			{
				return message;
			}
			StringBuilder stringBuilder = new StringBuilder();
			// Every config hashes the same original bytes, so no signature covers the headers
			// produced for the other configs. Headers keep the chain order.
			for (DkimConfig dkimConfig = config; dkimConfig != null; dkimConfig = dkimConfig.Sibling)
			{
				stringBuilder.Append(CreateSignatureHeader(dkimConfig, message));
			}
			zkquxuqw headers = (zkquxuqw)stringBuilder.ToString();
			byte[] array = new byte[headers.zntbskwy + message.Length];
			if (headers.zntbskwy > 0)
			{
				Buffer.BlockCopy(headers.zntbskws, 0, array, 0, headers.zntbskwy);
			}
			Buffer.BlockCopy(message, 0, array, headers.zntbskwy, message.Length);
			return array;
		}

		/// <summary>
		/// Same steps as SignMessage for one config, but it returns only the header text, ending
		/// with a terminator after the folded signature.
		/// </summary>
		private static string CreateSignatureHeader(DkimConfig dkimConfig, byte[] message)
		{
			string[] headerNames = new string[8]
			{
				kquxusl.zteftmvp(31242),
				kquxusl.zteftmvp(31290),
				kquxusl.zteftmvp(31281),
				kquxusl.zteftmvp(31358),
				kquxusl.zteftmvp(31349),
				kquxusl.zteftmvp(32200),
				kquxusl.zteftmvp(31850),
				kquxusl.zteftmvp(32656)
			};
			// The same rule as in SignMessage decides between the default names and the configured
			// list.
			string headersToSign = dkimConfig.HeadersToSign.ToLower();
			if (headersToSign.IndexOf(kquxusl.zteftmvp(31242)) >= 0 && headersToSign.IndexOf(kquxusl.zteftmvp(31290)) >= 0)
			{
				headerNames = headersToSign.Split(kquxusl.zteftmvp(32685).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
			}
			zkquxuqw position = (zkquxuqw)message;
			string signedHeaders = "";
			byte[] canonicalHeaders = CanonicalizeHeaders(dkimConfig.CanonAlgorithm, position, headerNames, ref signedHeaders).zbirqexb();
			signedHeaders = signedHeaders.TrimEnd(kquxusl.zteftmvp(32687).ToCharArray());
			int bodyLimit = (dkimConfig.IsSignHeaderOnly ? 0 : (-1));
			int bodyLength = 0;
			string bodyHash = ComputeBodyHash(dkimConfig.RsaHashAlgorithm, dkimConfig.CanonAlgorithm, message, bodyLimit, ref bodyLength);
			string hash = ((dkimConfig.RsaHashAlgorithm != DkimHashAlgorithm.Sha256) ? kquxusl.zteftmvp(32709) : kquxusl.zteftmvp(32673));
			if (dkimConfig.CanonAlgorithm == DkimCanonMethod.Simple)
			{
				hash += kquxusl.zteftmvp(32743);
			}
			else
			{
				hash += kquxusl.zteftmvp(32522);
			}
			hash += string.Format(kquxusl.zteftmvp(32531), dkimConfig.Selector, dkimConfig.Domain);
			if (bodyLimit != -1)
			{
				hash += string.Format(kquxusl.zteftmvp(32545), bodyLength);
			}
			hash += kquxusl.zteftmvp(32569);
			hash += string.Format(kquxusl.zteftmvp(32572), signedHeaders);
			hash += string.Format(kquxusl.zteftmvp(32585), bodyHash);
			hash += kquxusl.zteftmvp(32581);
			byte[] array = Encoding.ASCII.GetBytes(hash);
			zkquxuqx signatureHeader = new zkquxuqx();
			signatureHeader.zbirqexe(array);
			if (dkimConfig.CanonAlgorithm != DkimCanonMethod.Simple)
			{
				string text = string.Concat(kquxusl.zteftmvp(32582), hash.Substring(kquxusl.zteftmvp(32582).Length).Trim(kquxusl.zteftmvp(32635).ToCharArray()));
				signatureHeader = zkquxuri.ztfebulf(Encoding.Default.GetBytes(text));
				signatureHeader.zbirqewy(kquxusl.zteftmvp(32638));
			}
			zkquxuqx signedData = new zkquxuqx();
			signedData.zbirqexe(canonicalHeaders);
			signedData.zbirqexj(signatureHeader);
			string signature = SignData(dkimConfig.RsaHashAlgorithm, dkimConfig.PrivateKey, signedData.zbirqexb(), 0, signedData.zijlwelb);
			hash += FoldSignature(signature);
			hash += kquxusl.zteftmvp(32638);
			return hash;
		}

		/// <summary>
		/// Splits the signature into 72-character pieces with a separator between them and no
		/// separator at the end. For example, 172 characters give 72, separator, 72, separator, 28.
		/// A 72-character input stays whole because the loop needs more than 72.
		/// </summary>
		private static string FoldSignature(string signature)
		{
			int lineLength = 72;
			StringBuilder stringBuilder = new StringBuilder();
			while (signature.Length > lineLength)
			{
				stringBuilder.Append(signature.Substring(0, lineLength));
				signature = signature.Substring(lineLength);
				stringBuilder.Append(kquxusl.zteftmvp(29911));
			}
			stringBuilder.Append(signature);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns the Base64 of SHA-256, or of SHA-1 for any other algorithm value, over the first
		/// count bytes of data.
		/// </summary>
		private static string ComputeHash(DkimHashAlgorithm algorithm, byte[] data, int offset, int count)
		{
			if (algorithm == DkimHashAlgorithm.Sha256)
			{
				return Convert.ToBase64String(SHA256.Create().ComputeHash(data, 0, count));
			}
			return Convert.ToBase64String(SHA1.Create().ComputeHash(data, 0, count));
		}

		/// <summary>
		/// Public helper that builds the key the same way as ParsePrivateKey but always signs with
		/// SHA-256, whatever algorithm the caller uses elsewhere.
		/// </summary>
		public static string zxfymyas(string privateKey, byte[] data, int offset, int count)
		{
			zkquxurz key = zkquxury.zvjpijae(privateKey);
			RSAParameters parameters = default(RSAParameters);
			parameters.Modulus = key.zvrvwxgr;
			parameters.Exponent = key.zvrvwxgs;
			parameters.D = key.zvrvwxgt;
			parameters.P = key.zvrvwxgu;
			parameters.Q = key.zvrvwxgv;
			parameters.DP = key.zvrvwxgw;
			parameters.DQ = key.zvrvwxgx;
			parameters.InverseQ = key.zvrvwxgy;
			RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider();
			rSACryptoServiceProvider.ImportParameters(parameters);
			return Convert.ToBase64String(rSACryptoServiceProvider.SignData(data, offset, count, SHA256.Create()));
		}

		/// <summary>
		/// Imports the parsed key and returns the Base64 RSA signature over the given range. Sha256
		/// uses SHA-256 and every other value falls back to SHA-1.
		/// </summary>
		private static string SignData(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
		{
			RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider();
			rSACryptoServiceProvider.ImportParameters(ParsePrivateKey(privateKey));
			if (algorithm == DkimHashAlgorithm.Sha256)
			{
				return Convert.ToBase64String(rSACryptoServiceProvider.SignData(data, offset, count, SHA256.Create()));
			}
			return Convert.ToBase64String(rSACryptoServiceProvider.SignData(data, offset, count, SHA1.Create()));
		}

		/// <summary>
		/// Copies the eight key fields produced by zkquxury.zvjpijae into RSAParameters, in the
		/// order the CRT key needs them.
		/// </summary>
		private static RSAParameters ParsePrivateKey(string privateKey)
		{
			zkquxurz key = zkquxury.zvjpijae(privateKey);
			RSAParameters parameters = default(RSAParameters);
			parameters.Modulus = key.zvrvwxgr;
			parameters.Exponent = key.zvrvwxgs;
			parameters.D = key.zvrvwxgt;
			parameters.P = key.zvrvwxgu;
			parameters.Q = key.zvrvwxgv;
			parameters.DP = key.zvrvwxgw;
			parameters.DQ = key.zvrvwxgx;
			parameters.InverseQ = key.zvrvwxgy;
			return parameters;
		}

		/// <summary>
		/// Rejoins folded lines. Each piece before a match is copied with an added fragment, and
		/// the CR/LF run after it is skipped. A single leading space or tab marks a continuation
		/// and adds another fragment, and any further spaces or tabs are skipped. Reaching the end
		/// at any check stops without a remainder. The result always ends with two extra fragments.
		/// </summary>
		private static zkquxuqx UnfoldHeader(byte[] header)
		{
			zkquxuqw position = null;
			zkquxuqx result = new zkquxuqx(header.Length + 1);
			zkquxuqw lineEnd = null;
			position = (zkquxuqw)header;
			for (; (lineEnd = position.zuwulqkd(kquxusl.zteftmvp(27801))) != null; position = lineEnd.zuwulqjx())
			{
				zkquxuqx line = new zkquxuqx();
				line.zbirqexg(position, lineEnd - position);
				line.zbirqewy(kquxusl.zteftmvp(30271));
				result.zbirqexj(line);
				// Consumes every CR (13) and LF (10) byte after the match, so mixed line endings
				// collapse.
				for (; lineEnd.zntbskww == 13 || lineEnd.zntbskww == 10; lineEnd++)
				{
				}
				if (lineEnd.zntbskwt)
				{
					position = null;
					break;
				}
				if (lineEnd.zntbskww == 32 || lineEnd.zntbskww == 9)
				{
					lineEnd++;
					result.zbirqewz(kquxusl.zteftmvp(27076));
				}
				if (lineEnd.zntbskwt)
				{
					position = null;
					break;
				}
				while (lineEnd.zntbskww == 32 || lineEnd.zntbskww == 9)
				{
					lineEnd++;
				}
				if (lineEnd.zntbskwt)
				{
					position = null;
					break;
				}
			}
			if (position != null)
			{
				result.zbirqexf(position);
			}
			result.zbirqewy(kquxusl.zteftmvp(27801));
			result.zbirqewz(kquxusl.zteftmvp(27801));
			return result;
		}

		/// <summary>
		/// Empty input gives an empty result. After each match, the run of spaces and tabs is
		/// skipped. One fragment is written only if real content follows, so whitespace before
		/// CR/LF or at the very end disappears. On a break, position is null, so no remainder is
		/// copied.
		/// </summary>
		private static zkquxuqx CompressWhitespace(byte[] value)
		{
			zkquxuqx result = new zkquxuqx();
			zkquxuqw start = (zkquxuqw)value;
			if (start.zntbskwy == 0)
			{
				return result;
			}
			zkquxuqw found = null;
			zkquxuqw position = start.zuwulqjx();
			for (; (found = position.zuwulqkd(kquxusl.zteftmvp(27707))) != null; position = found)
			{
				result.zbirqexg(position, found - position);
				position = null;
				for (; found.zntbskww == 32 || found.zntbskww == 9; found++)
				{
				}
				if (found.zntbskwt)
				{
					break;
				}
				if (found.zntbskww == 13 || found.zntbskww == 10)
				{
					continue;
				}
				result.zbirqewz(kquxusl.zteftmvp(27688));
			}
			if (position != null)
			{
				result.zbirqexf(position);
			}
			return result;
		}

		/// <summary>
		/// Turns every line ending into one fragment after the line's text: CRLF counts once, while
		/// a lone CR or a lone LF each count as one, so LF followed by CR gives two. A final line
		/// without an ending is copied as it is.
		/// </summary>
		private static zkquxuqx CanonicalizeLines(byte[] data)
		{
			zkquxuqx result = new zkquxuqx(data.Length + 1024);
			zkquxuqw start = (zkquxuqw)data;
			zkquxuqw lineStart = start.zuwulqjx();
			zkquxuqw position = lineStart.zuwulqjx();
			zkquxuqw end = start + data.Length;
			while (position < end)
			{
				if (position.zntbskww != 13 && position.zntbskww != 10)
				{
					position++;
					continue;
				}
				result.zbirqexg(lineStart, position - lineStart);
				result.zbirqewz(kquxusl.zteftmvp(28547));
				lineStart = null;
				if (position.zntbskww == 13)
				{
					position++;
					if (position.zntbskww == 10)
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
				lineStart = position.zuwulqjx();
			}
			if (lineStart != null)
			{
				result.zbirqexf(lineStart);
			}
			return result;
		}

		/// <summary>
		/// Adds the header after rotating through earlier entries that start with name plus
		/// separator. Each matching slot receives the carried bytes, and the displaced entry (taken
		/// through ztnolegu) is carried on. For example, with A1 present, adding A2 puts A2 in A1's
		/// slot and moves A1 to the end.
		/// </summary>
		private static void AddHeader(ref ArrayList headers, string name, byte[] header)
		{
			int count = headers.Count;
			string prefix = name;
			prefix += kquxusl.zteftmvp(28611);
			byte[] last = header;
			for (int i = 0; i < count; i++)
			{
				zkquxuqw existing = (zkquxuqw)(headers[i] as byte[]);
				if (zkquxuqw.zuwulqkp(existing, prefix, prefix.Length) == 0)
				{
					headers[i] = last;
					last = existing.ztnolegu;
				}
			}
			headers.Add(last);
		}

		private static string ComputeBodyHash(DkimHashAlgorithm algorithm, DkimCanonMethod method, byte[] message, int limit, ref int length)
		{
			string text = "";
			zkquxuqw body = (zkquxuqw)message;
			body = body.zuwulqkh();
			// No body found, or header-only mode: return the fixed per-algorithm hash with length
			// 0.
			if (body == null || limit == 0)
			{
				if (algorithm != DkimHashAlgorithm.Sha256)
				{
					text = kquxusl.zteftmvp(28428);
				}
				else
				{
					text = kquxusl.zteftmvp(28475);
				}
				length = 0;
				return text;
			}
			zkquxuqx buffer = new zkquxuqx(body.zntbskwy + 20);
			bool whitespace = false;
			zkquxuqw position = body.zuwulqjx();
			int bodySize = body.zntbskwy;
			zkquxuqw end = body.zuwulqjx() + bodySize;
			byte[] data;
			// Relaxed pass: a run of spaces and tabs becomes one space (32) before content and is
			// dropped before CR/LF or at the end. For example, "a \t b \r\n" becomes "a b\r\n".
			if (method != DkimCanonMethod.Simple)
			{
				while (position < end)
				{
					if (position.zntbskww != 9 && position.zntbskww != 32)
					{
						if (whitespace)
						{
							whitespace = false;
							if (position.zntbskww != 13 && position.zntbskww != 10)
							{
								buffer.zbirqexh(32);
							}
						}
						buffer.zbirqexh(position.zntbskww);
					}
					else
					{
						whitespace = true;
					}
					position++;
				}
				// One spare byte is allocated, but bodySize keeps the real length so the spare
				// byte is never scanned.
				data = new byte[buffer.zijlwelb + 1];
				Buffer.BlockCopy(buffer.zvtfsheq, 0, data, 0, buffer.zijlwelb);
				bodySize = buffer.zijlwelb;
			}
			else
			{
				data = body.zuwulqjt();
			}
			position = (zkquxuqw)data;
			end = position.zuwulqjx() + bodySize;
			zkquxuqw lineStart = position.zuwulqjx();
			buffer.zbirqexa();
			// Line breaks are held back and flushed only when a content byte follows, so trailing
			// empty lines are removed while leading and inner ones stay.
			zkquxuqx lineBreaks = new zkquxuqx();
			while (position < end)
			{
				if (position.zntbskww != 13 && position.zntbskww != 10)
				{
					position++;
					continue;
				}
				if (lineStart != null && position - lineStart > 0)
				{
					buffer.zbirqexg(lineStart, position - lineStart);
				}
				lineBreaks.zbirqewz(kquxusl.zteftmvp(28502));
				lineStart = null;
				if (position.zntbskww == 13)
				{
					position++;
					if (position >= end)
					{
						break;
					}
					if (position.zntbskww == 10)
					{
						position++;
					}
					if (position >= end)
					{
						break;
					}
				}
				else
				{
					position++;
					if (position >= end)
					{
						break;
					}
				}
				if (position.zntbskww != 13 && position.zntbskww != 10)
				{
					buffer.zbirqexj(lineBreaks);
					lineBreaks.zbirqexa();
					lineStart = position.zuwulqjx();
				}
			}
			if (lineStart != null)
			{
				buffer.zbirqexg(lineStart, position - lineStart);
			}
			if (buffer.zijlwelb == 0)
			{
				if (algorithm != DkimHashAlgorithm.Sha256)
				{
					text = kquxusl.zteftmvp(28428);
				}
				else
				{
					text = kquxusl.zteftmvp(28475);
				}
				length = 0;
				return text;
			}
			// A body that had any held break gets exactly one final line ending.
			if (lineBreaks.zijlwelb > 0)
			{
				buffer.zbirqewz(kquxusl.zteftmvp(28502));
			}
			byte[] array = buffer.zbirqexb();
			// Cuts the hashed length to the limit, extended by one when the cut falls between CR
			// and LF. For example, limit 5 on "abcd\r\nef" gives 6.
			if (limit != -1)
			{
				length = ((limit > array.Length) ? array.Length : limit);
				if (array[length - 1] == 13 && length < array.Length && array[length] == 10)
				{
					length++;
				}
			}
			else
			{
				length = array.Length;
			}
			return ComputeHash(algorithm, array, 0, length);
		}

		/// <summary>
		/// Parses headers with zkquxusg.zljuqoox until the two-byte end marker. A header is kept
		/// once for every configured name it matches, ignoring case, so a name listed twice is
		/// signed and recorded twice. Kept headers are concatenated in AddHeader order, line
		/// endings are normalized, and two fragments are appended.
		/// </summary>
		private static zkquxuqx CanonicalizeHeaders(DkimCanonMethod method, zkquxuqw message, string[] headerNames, ref string signedHeaders)
		{
			zkquxuqx result = new zkquxuqx(2048);
			ArrayList headers = new ArrayList();
			string name = "";
			string value = "";
			int length = 0;
			while (zkquxusg.zljuqoox(message.zuwulqjx(), ref name, ref value, 0, ref length))
			{
				for (int i = 0; i < headerNames.Length; i++)
				{
					string lowerName = headerNames[i].ToLower();
					if (string.Compare(headerNames[i], name, true) != 0)
					{
						continue;
					}
					// The configured spelling is recorded, not the spelling found in the message.
					signedHeaders = signedHeaders + headerNames[i];
					signedHeaders = signedHeaders + kquxusl.zteftmvp(24985);
					byte[] rawHeader = new byte[length];
					Buffer.BlockCopy(message.zntbskws, message.zntbskwv, rawHeader, 0, length);
					if (method == DkimCanonMethod.Simple)
					{
						AddHeader(ref headers, lowerName, rawHeader);
						continue;
					}
					zkquxuqx unfolded = UnfoldHeader(rawHeader);
					zkquxuqx header = new zkquxuqx();
					header.zbirqewz(lowerName);
					header.zbirqewz(kquxusl.zteftmvp(24985));
					zkquxuqw position = (zkquxuqw)unfolded.zbirqexb();
					// Skips the name's length in bytes, then any colons (58), spaces and tabs, so
					// only the value is compressed.
					position += lowerName.Length;
					for (; position.zntbskww == 58 || position.zntbskww == 32 || position.zntbskww == 9; position++)
					{
					}
					unfolded = CompressWhitespace(position.zuwulqjt());
					header.zbirqexj(unfolded);
					AddHeader(ref headers, lowerName, header.zbirqexb());
				}
				// Advances past the whole raw header, including its folded lines, as measured by
				// the parser.
				message += length;
				if (zkquxuqw.zuwulqkp(message, kquxusl.zteftmvp(24997), 2) == 0)
				{
					break;
				}
			}
			int count = headers.Count;
			result.zbirqexa();
			for (int j = 0; j < count; j++)
			{
				byte[] array = headers[j] as byte[];
				result.zbirqexe(array);
			}
			headers.Clear();
			result = CanonicalizeLines(result.zbirqexb());
			result.zbirqewy(kquxusl.zteftmvp(25009));
			result.zbirqewz(kquxusl.zteftmvp(24997));
			return result;
		}
	}
}
