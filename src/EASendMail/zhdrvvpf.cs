/*
 * Adds DKIM signature headers to a raw message. zrhvejhz walks the DkimConfig chain through
 * Sibling, and for each config CreateSignatureHeader picks the headers to sign, canonicalizes them
 * with CanonicalizeHeaders, hashes the body with HashBody, builds the signature header text,
 * RSA-signs the canonical headers plus that text with SignData, and appends the folded base64
 * result. Every header is computed over the same unsigned message and placed in front of it, first
 * config first. SignMessage does the same for the single stored config and prepends its one
 * header. Simple canonicalization keeps raw header bytes, while relaxed canonicalization unfolds
 * them, lowercases names and compresses whitespace.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections;

namespace EASendMail
{
	/// <summary>
	/// Holds one DkimConfig, which may head a chain linked through Sibling; a null config makes
	/// zrhvejhz return the message unchanged.
	/// </summary>
	class zhdrvvpf
	{
		DkimConfig configuration;

		public zhdrvvpf( DkimConfig config )
		{
			configuration = config;
		}

		private byte[] SignMessage( byte[] msgBytes )
		{
			// get headers to be signed.
			string strLowerHeadersToSign = configuration.HeadersToSign.ToLower();
			// Default list of eight header names, used unless the configured list passes the check
			// below.
			string[] signHeaders = {hdrvvqk.zowyhdpz(23727), hdrvvqk.zowyhdpz(23720),hdrvvqk.zowyhdpz(23699),
									   hdrvvqk.zowyhdpz(23792), hdrvvqk.zowyhdpz(23801),hdrvvqk.zowyhdpz(23791),
									   hdrvvqk.zowyhdpz(23769), hdrvvqk.zowyhdpz(23856)};			
			// The configured list replaces the default only if both of these names occur in it;
			// IndexOf matches substrings, so they may sit anywhere in the lowercased text.
			if( strLowerHeadersToSign.IndexOf(hdrvvqk.zowyhdpz(23727)) >= 0 && strLowerHeadersToSign.IndexOf(hdrvvqk.zowyhdpz(23720)) >= 0 )
			{
				// Empty entries are dropped and each name is trimmed, so stray separators or
				// spaces in the configured list add no empty names.
				signHeaders = strLowerHeadersToSign.Split(hdrvvqk.zowyhdpz(23855).ToCharArray() , StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < signHeaders.Length; i++) signHeaders[i] = signHeaders[i].Trim();
			}

			zhdrvvov msgboundary = (zhdrvvov) msgBytes;
			string signedHeaderList = "";
			// CanonicalizeHeaders fills signedHeaderList with each matched name followed by a
			// separator, which is why its tail is trimmed next.
			byte[] canonHeaders = CanonicalizeHeaders(configuration.CanonAlgorithm,msgboundary,signHeaders,ref signedHeaderList).zqkllelf();
			signedHeaderList = signedHeaderList.TrimEnd(hdrvvqk.zowyhdpz(23827).ToCharArray());

			// 0 asks HashBody for the header-only path, which returns a fixed hash and sets
			// endIndex to 0; -1 hashes the whole canonical body.
			int beginIndex = configuration.IsSignHeaderOnly?0:-1;
			int endIndex = 0;
			string bodyHash = HashBody(configuration.RsaHashAlgorithm,configuration.CanonAlgorithm,msgBytes,beginIndex,ref endIndex);

			// Create the DKIM Signature, for the last, we will insert b= later.
			string dkimSignature = (configuration.RsaHashAlgorithm == DkimHashAlgorithm.Sha1)?hdrvvqk.zowyhdpz(23897):hdrvvqk.zowyhdpz(23814);
			if ( configuration.CanonAlgorithm == DkimCanonMethod.Simple )
			{
				dkimSignature += hdrvvqk.zowyhdpz(23969);
			}
			else
			{
				dkimSignature += hdrvvqk.zowyhdpz(23964);
			}
			dkimSignature += string.Format(hdrvvqk.zowyhdpz(24053), configuration.Selector, configuration.Domain);
			// This field is written only on the header-only path, so there it always carries the 0
			// set by HashBody.
			if ( beginIndex != -1 )
				dkimSignature += string.Format(hdrvvqk.zowyhdpz(24039),endIndex);
			dkimSignature += hdrvvqk.zowyhdpz(24020);

			dkimSignature += string.Format(hdrvvqk.zowyhdpz(24000),signedHeaderList);
			dkimSignature += string.Format(hdrvvqk.zowyhdpz(24028),bodyHash);
			dkimSignature += hdrvvqk.zowyhdpz(24031);

			// calculate signature of headers.
			byte[] headerbytes;
			
			headerbytes = System.Text.Encoding.ASCII.GetBytes(dkimSignature); 

			zhdrvvow boundary;
			// Relaxed mode re-parses the header text through zhdrvvph.zyxdxkrh after trimming the
			// part behind the prefix; simple mode signs the ASCII bytes exactly as built.
			if ( configuration.CanonAlgorithm != DkimCanonMethod.Simple )
			{
				string strHeaders = hdrvvqk.zowyhdpz(21045) + dkimSignature.Substring(hdrvvqk.zowyhdpz(21045).Length).Trim(hdrvvqk.zowyhdpz(20768).ToCharArray());
				boundary = zhdrvvph.zyxdxkrh(Encoding.Default.GetBytes(strHeaders));
				boundary.zqkllelc(hdrvvqk.zowyhdpz(17048));
			}
			else
			{
				boundary = new zhdrvvow();
				boundary.zqklleli(headerbytes);
			}

			// The signed data is the canonical headers followed by this header text, in that
			// order; swapping them changes the signature.
			zhdrvvow total = new zhdrvvow();			
			total.zqklleli(canonHeaders);
			total.zqklleln(boundary);

			string b = SignData(configuration.RsaHashAlgorithm,configuration.PrivateKey, total.zqkllelf(),0, total.zfqbgfok);
			dkimSignature += FoldSignature(b);
			dkimSignature += hdrvvqk.zowyhdpz(17048);

			zhdrvvov dkimSignatureBoundary = (zhdrvvov)dkimSignature;
			// The output holds the header bytes first and the original message after them; the
			// length check skips the copy when the header is empty.
			byte[] outdkim = new byte[dkimSignatureBoundary.zyyykqeq + msgBytes.Length];
			if (dkimSignatureBoundary.zyyykqeq > 0)
			{
				System.Buffer.BlockCopy(dkimSignatureBoundary.zyyykqek, 0, outdkim, 0, dkimSignatureBoundary.zyyykqeq);
			}
			System.Buffer.BlockCopy(msgBytes, 0, outdkim, dkimSignatureBoundary.zyyykqeq, msgBytes.Length);

			return outdkim;
		}

		/// <summary>
		/// Each config in the chain signs the original msgBytes, not the output of an earlier
		/// signature, so every header is independent of the others.
		/// </summary>
		public byte[] zrhvejhz(byte[] msgBytes)
		{
			if ( configuration == null ) 
				return msgBytes;
			
			StringBuilder strDkims = new StringBuilder();
			for (DkimConfig conf = configuration; conf!= null; conf=conf.Sibling )
			{
				strDkims.Append(CreateSignatureHeader( conf, msgBytes));
			}

			// All collected headers are prepended in one step, keeping the same order as the
			// chain.
			zhdrvvov dkimSignatureBoundary = (zhdrvvov)strDkims.ToString();
			byte[] outdkim = new byte[dkimSignatureBoundary.zyyykqeq + msgBytes.Length];
			if (dkimSignatureBoundary.zyyykqeq > 0)
			{
				System.Buffer.BlockCopy(dkimSignatureBoundary.zyyykqek, 0, outdkim, 0, dkimSignatureBoundary.zyyykqeq);
			}
			System.Buffer.BlockCopy(msgBytes, 0, outdkim, dkimSignatureBoundary.zyyykqeq, msgBytes.Length);

			return outdkim;
		}

		/// <summary>
		/// Builds one complete signature header for config, with the same steps as SignMessage, but
		/// returns the text instead of prepending it.
		/// </summary>
		private static string CreateSignatureHeader( DkimConfig config, byte[] msgBytes )
		{
			// get headers to be signed.
			string strLowerHeadersToSign = config.HeadersToSign.ToLower();
			string[] signHeaders = {hdrvvqk.zowyhdpz(17400), hdrvvqk.zowyhdpz(17355),hdrvvqk.zowyhdpz(16447),
									   hdrvvqk.zowyhdpz(16444), hdrvvqk.zowyhdpz(16423),hdrvvqk.zowyhdpz(16507),
									   hdrvvqk.zowyhdpz(16494), hdrvvqk.zowyhdpz(16465)};
			if( strLowerHeadersToSign.IndexOf(hdrvvqk.zowyhdpz(17400)) >= 0 && strLowerHeadersToSign.IndexOf(hdrvvqk.zowyhdpz(17355)) >= 0 )
			{
				signHeaders = strLowerHeadersToSign.Split(hdrvvqk.zowyhdpz(16535).ToCharArray() , StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < signHeaders.Length; i++) signHeaders[i] = signHeaders[i].Trim();
			}

			zhdrvvov msgboundary = (zhdrvvov) msgBytes;
			string signedHeaderList = "";
			byte[] canonHeaders = CanonicalizeHeaders(config.CanonAlgorithm,msgboundary,signHeaders,ref signedHeaderList).zqkllelf();
			signedHeaderList = signedHeaderList.TrimEnd(hdrvvqk.zowyhdpz(16601).ToCharArray());

			// Only 0 or -1 are passed to HashBody from here; 0 takes its early return.
			int beginIndex = config.IsSignHeaderOnly?0:-1;
			int endIndex = 0;
			string bodyHash = HashBody(config.RsaHashAlgorithm,config.CanonAlgorithm,msgBytes,beginIndex,ref endIndex);

			// Create the DKIM Signature, for the last, we will insert b= later.
			string dkimSignature = (config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1)?hdrvvqk.zowyhdpz(16666):hdrvvqk.zowyhdpz(16580);
			if ( config.CanonAlgorithm == DkimCanonMethod.Simple )
			{
				dkimSignature += hdrvvqk.zowyhdpz(16760);
			}
			else
			{
				dkimSignature += hdrvvqk.zowyhdpz(16723);
			}
			dkimSignature += string.Format(hdrvvqk.zowyhdpz(17956) , config.Selector, config.Domain);
			if ( beginIndex != -1 )
				dkimSignature += string.Format(hdrvvqk.zowyhdpz(17942),endIndex);
			dkimSignature += hdrvvqk.zowyhdpz(17950);
			dkimSignature += string.Format(hdrvvqk.zowyhdpz(17995), signedHeaderList);
			dkimSignature += string.Format(hdrvvqk.zowyhdpz(17945), bodyHash);
			dkimSignature += hdrvvqk.zowyhdpz(18032);

			// calculate signature of headers.
			byte[] headerbytes;
			
			headerbytes = System.Text.Encoding.ASCII.GetBytes(dkimSignature); 

			zhdrvvow boundary;
			if ( config.CanonAlgorithm != DkimCanonMethod.Simple )
			{
				string strHeaders = hdrvvqk.zowyhdpz(18080) + dkimSignature.Substring(hdrvvqk.zowyhdpz(18080).Length).Trim(hdrvvqk.zowyhdpz(18064).ToCharArray());
				boundary = zhdrvvph.zyxdxkrh(Encoding.Default.GetBytes(strHeaders));
				boundary.zqkllelc(hdrvvqk.zowyhdpz(18075));
			}
			else
			{
				boundary = new zhdrvvow();
				boundary.zqklleli(headerbytes);
			}

			zhdrvvow total = new zhdrvvow();
			total.zqklleli(canonHeaders);
			total.zqklleln(boundary);

			// The signature covers total from offset 0 for its zfqbgfok bytes, using the hash
			// chosen in config.
			string b = SignData(config.RsaHashAlgorithm,config.PrivateKey, total.zqkllelf(),0x00, total.zfqbgfok);
			dkimSignature += FoldSignature(b);
			dkimSignature += hdrvvqk.zowyhdpz(18075);
			return dkimSignature;

		}

		/// <summary>
		/// Splits str into 72-character pieces, each followed by a separator string; for 150
		/// characters this gives 72, 72 and 6, with two separators. A string of 72 or fewer is
		/// returned unchanged.
		/// </summary>
		private static string FoldSignature( string str )
		{
			int pos = 72;
			StringBuilder buffer = new StringBuilder();
			while( str.Length > pos ) 
			{
				buffer.Append(str.Substring(0, pos));
				str = str.Substring(pos);
				buffer.Append(hdrvvqk.zowyhdpz(18334));
			}
			buffer.Append(str);

			return buffer.ToString();
		}
		/// <summary>
		/// Returns the base64 digest of bytes 0 to length-1; any hash value other than Sha1 is
		/// treated as SHA-256.
		/// </summary>
		private static string ComputeHash( DkimHashAlgorithm hashAlgorithm,byte[] bodyBytes,int beginIndex,int length )
		{
			if ( hashAlgorithm == DkimHashAlgorithm.Sha1 )
				return Convert.ToBase64String(SHA1.Create().ComputeHash(bodyBytes,0,length));
			return Convert.ToBase64String(SHA256.Create().ComputeHash(bodyBytes,0,length));
		}

		/// <summary>
		/// Signs with SHA-256 regardless of config, using the same key mapping as GetRsaParameters,
		/// over length bytes starting at beginIndex.
		/// </summary>
		public static string zrhvejid(string str, byte[] msgBytes ,int beginIndex,int length)
		{
			RSAParameters def = default(RSAParameters);
            RSAParameters param;
			param = def;
			zhdrvvpy key = zhdrvvpx.zeebbdbl(str);
			param.Modulus = key.zekdrosu;
			param.Exponent = key.zekdrosv;
			param.D = key.zekdrosw;
			param.P = key.zekdrosx;
			param.Q = key.zekdrosy;
			param.DP = key.zekdrosz;
			param.DQ = key.zekdrota;
			param.InverseQ = key.zekdrotb;
			
			RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
			RSAalg.ImportParameters(param);
			
			// Hash and sign the data. Pass a new instance of SHA256 to specify the hashing algorithm.
			return Convert.ToBase64String(RSAalg.SignData(msgBytes,beginIndex,length, SHA256.Create()));
		}

		/// <summary>
		/// Sha256 selects SHA-256; every other value falls through to SHA-1. The signature bytes
		/// come back as base64.
		/// </summary>
		private static string SignData( DkimHashAlgorithm hashAlgorithm, string str, byte[] msgBytes ,int beginIndex,int length )
		{
			RSACryptoServiceProvider ser = new RSACryptoServiceProvider();
			ser.ImportParameters(GetRsaParameters(str));
			if ( hashAlgorithm == DkimHashAlgorithm.Sha256 )
				return Convert.ToBase64String(ser.SignData(msgBytes,beginIndex,length,SHA256.Create()));
			else
				return Convert.ToBase64String(ser.SignData(msgBytes,beginIndex,length,SHA1.Create()));
		}
		/// <summary>
		/// Copies the eight key parts read by zhdrvvpx.zeebbdbl into a fresh RSAParameters so
		/// RSACryptoServiceProvider can import them.
		/// </summary>
		private static RSAParameters GetRsaParameters(string str)
		{
			RSAParameters def = default(RSAParameters);
			RSAParameters param;
			param = def;
			zhdrvvpy key = zhdrvvpx.zeebbdbl(str);
			param.Modulus = key.zekdrosu;
			param.Exponent = key.zekdrosv;
			param.D = key.zekdrosw;
			param.P = key.zekdrosx;
			param.Q = key.zekdrosy;
			param.DP = key.zekdrosz;
			param.DQ = key.zekdrota;
			param.InverseQ = key.zekdrotb;
			return param;
		}
		/// <summary>
		/// Splits bodyBytes at each match of the search string and keeps the text before it.
		/// Line-break bytes after a match are skipped; one leading space or tab of the next part is
		/// replaced by an appended string, and any further blanks are dropped. The loop stops early
		/// when input runs out; any remaining tail is appended.
		/// </summary>
		private static zhdrvvow UnfoldHeader(byte[] bodyBytes)
		{
			zhdrvvow b = new zhdrvvow(bodyBytes.Length+1);
			zhdrvvov bFirstEmptyLine = null;
			zhdrvvov bBuffer = (zhdrvvov)bodyBytes;
			for( ; (bFirstEmptyLine = bBuffer.zcbeqbbc(hdrvvqk.zowyhdpz(17541)))!=null; bBuffer=bFirstEmptyLine.zcbeqbaw() )
			{
				zhdrvvow bAppend = new zhdrvvow();
				bAppend.zqkllelk(bBuffer, bFirstEmptyLine-bBuffer);
				bAppend.zqkllelc(hdrvvqk.zowyhdpz(18377));
				b.zqklleln(bAppend);
				// CR and LF are consumed in any mix, so a break of CRLF, LF or repeated breaks all
				// count as one split.
				while( bFirstEmptyLine.zyyykqeo == '\r' || bFirstEmptyLine.zyyykqeo == '\n' )
				{
					bFirstEmptyLine=bFirstEmptyLine+1;
				}
				if( bFirstEmptyLine.zyyykqel )
				{
					bBuffer = null;
					break;
				}
				if( bFirstEmptyLine.zyyykqeo == ' ' || bFirstEmptyLine.zyyykqeo == '\t' )
				{
					bFirstEmptyLine=bFirstEmptyLine+1;
					b.zqklleld(hdrvvqk.zowyhdpz(17543));
				}
				if( bFirstEmptyLine.zyyykqel )
				{
					bBuffer = null;
					break;
				}
				while( bFirstEmptyLine.zyyykqeo == ' '||bFirstEmptyLine.zyyykqeo=='\t' )
				{
					bFirstEmptyLine=bFirstEmptyLine+1;
				}
				if( bFirstEmptyLine.zyyykqel )
				{
					bBuffer = null;
					break;
				}
			}
			if( bBuffer!=null )
			{
				b.zqkllelj(bBuffer);
			}
			b.zqkllelc(hdrvvqk.zowyhdpz(17541));
			b.zqklleld(hdrvvqk.zowyhdpz(17541));
			return b;
		}
		/// <summary>
		/// Empty input yields an empty result. After each match, following spaces and tabs are
		/// skipped, and a separator is added only when the next byte is not CR or LF, so nothing is
		/// added before a line end or at the end of input.
		/// </summary>
		private static zhdrvvow CompressWhitespace(byte[] bodyBytes)
		{
			zhdrvvow o = new zhdrvvow();
			zhdrvvov headerBoundary = (zhdrvvov)bodyBytes;
			if (headerBoundary.zyyykqeq == 0)
			{
				return o;
			}
			zhdrvvov header = null;
			zhdrvvov oCur = headerBoundary.zcbeqbaw();
			for( ; (header=oCur.zcbeqbbc(hdrvvqk.zowyhdpz(17755)))!=null; oCur = header ) 
			{
				o.zqkllelk(oCur,header-oCur);
				oCur = null;

				while( header.zyyykqeo == ' ' || header.zyyykqeo == '\t' )
				{
					header = header + 1;
				}

				if( header.zyyykqel )
				{
					break;
				}

				if( header.zyyykqeo != '\r' && header.zyyykqeo != '\n' )
				{
					o.zqklleld(hdrvvqk.zowyhdpz(17757));
				}
			}
			if( oCur!=null )
			{
				o.zqkllelj(oCur);
			}
			return o;
		}
		/// <summary>
		/// Ends every line at CR, LF or a CRLF pair and appends one separator string in its place.
		/// For "a\nb\r\nc", a and b each get a separator and c is copied without one; "\r\r" counts
		/// as two breaks, since only a CR followed by LF is merged.
		/// </summary>
		private static zhdrvvow NormalizeLineBreaks(byte[] bodyBytes)
		{
			zhdrvvow b = new zhdrvvow(bodyBytes.Length+1024);
			zhdrvvov headerBoundary = (zhdrvvov)bodyBytes;
			zhdrvvov lineStart = headerBoundary.zcbeqbaw();
			zhdrvvov cursor = lineStart.zcbeqbaw();
			zhdrvvov end = headerBoundary + bodyBytes.Length;
			while( cursor < end )
			{
				if(cursor.zyyykqeo != '\r' && cursor.zyyykqeo!='\n')
				{
					cursor++;
					continue;
				}
				b.zqkllelk(lineStart,cursor-lineStart);
				b.zqklleld(hdrvvqk.zowyhdpz(17863));
				lineStart = null;
				if( cursor.zyyykqeo == '\r' )
				{
					cursor++;
					if( cursor.zyyykqeo == '\n' )
					{
						cursor++;
					}
				}
				else
				{
					cursor++;
				}
				// Breaking here leaves lineStart null, so input that ends in a break gets no empty
				// trailing line.
				if( cursor >= end )
				{
					break;
				}
				lineStart = cursor.zcbeqbaw();
			}
			if ( lineStart != null )
			{
				b.zqkllelj(lineStart);
			}
					
			return b;
		}
		/// <summary>
		/// Compares each stored entry's start with strName plus a separator. At every match, the
		/// slot receives the bytes being carried and the carry becomes that entry's zpnbctpo; what
		/// is carried after the last slot is appended, so the count always grows by one.
		/// </summary>
		private static void AddHeader(ref ArrayList bHeaders, string strName, byte[] bHeader)
		{
			int nSize = bHeaders.Count;
			string bCompare = strName;
			bCompare += hdrvvqk.zowyhdpz(31309);
			byte[] bString = bHeader;
			for( int n=0; n<nSize; n++ )
			{
				zhdrvvov k = (zhdrvvov)(bHeaders[n] as byte[]);
				if( zhdrvvov.zcbeqbbo(k,bCompare,bCompare.Length)==0 )
				{
					bHeaders[n] = bString;
					bString = k.zpnbctpo;
				}
			}
			bHeaders.Add(bString);
		}
		/// <summary>
		/// Relaxed mode first turns each run of spaces and tabs into one space (32) before a
		/// non-break byte and drops it before CR or LF; "a \t b \r\n" becomes "a b\r\n". Blanks at
		/// the very end are dropped because the pending space is never written.
		/// </summary>
		private static string HashBody( DkimHashAlgorithm hashAlgorithm,DkimCanonMethod canonMethod,byte[] messageBytes,int beginIndex,ref int length )
		{
			bool isPendingSpace = false;
			string hashBody = "";
			zhdrvvov bodyByte = (zhdrvvov)messageBytes;
			bodyByte = bodyByte.zcbeqbbg();
			// A null zcbeqbbg result or the header-only request yields a fixed hash per algorithm
			// with length 0, so nothing is hashed.
			if ( bodyByte == null || beginIndex == 0 )
			{
				if ( hashAlgorithm == DkimHashAlgorithm.Sha1)
					hashBody = hdrvvqk.zowyhdpz(31397);
				else
					hashBody = hdrvvqk.zowyhdpz(31384);
				length =  0;
				return hashBody;
			}
			zhdrvvow canonBody = new zhdrvvow(bodyByte.zyyykqeq + 20);
			zhdrvvov cursor = bodyByte.zcbeqbaw();
			int bodyLength = bodyByte.zyyykqeq;
			zhdrvvov bodyByteEnd = bodyByte.zcbeqbaw() + bodyLength;
			// Trailing whitespace is removed and runs of spaces or tabs are reduced to one space,
			// but only in relaxed form. Simple bodies keep their whitespace.
			if( canonMethod != DkimCanonMethod.Simple )
			{
				for( ; cursor<bodyByteEnd; cursor++ )
				{
					if ( cursor.zyyykqeo == ' ' || cursor.zyyykqeo == '\t' ) 
					{
                        isPendingSpace = true;
						continue;
					}
					
					if( isPendingSpace ) 
					{
						isPendingSpace = false;

						if( cursor.zyyykqeo != '\r' && cursor.zyyykqeo != '\n' )
						{
							canonBody.zqkllell(32);
						}
					}
					canonBody.zqkllell(cursor.zyyykqeo);
				}
				// The copy is one byte longer than needed; bodyLength keeps the real count, so the
				// extra byte is never read.
				messageBytes = new byte[canonBody.zfqbgfok+1];
				System.Buffer.BlockCopy(canonBody.zsliycbm, 0, messageBytes, 0, canonBody.zfqbgfok);
				bodyLength = canonBody.zfqbgfok;
			}
			else
			{
				messageBytes = bodyByte.zcbeqbas();
			}

			bodyByte = (zhdrvvov)messageBytes;
			zhdrvvov lineEnd = bodyByte.zcbeqbaw() + bodyLength;
			zhdrvvov lineStart = bodyByte.zcbeqbaw();
			canonBody.zqkllele();
			// Line breaks collect here and are written only when a non-break byte follows, so
			// trailing empty lines are dropped; "x\r\n\r\n\r\n" becomes "x" plus one break.
			zhdrvvow pendingBreaks = new zhdrvvow();
			while( bodyByte < lineEnd ) 
			{
				if( bodyByte.zyyykqeo != '\r' && bodyByte.zyyykqeo != '\n' )
				{
					bodyByte++;
					continue;
				}

				// Empty lines add no content; their breaks only stay pending.
				if( lineStart != null && bodyByte-lineStart>0 )
				{
					canonBody.zqkllelk(lineStart, bodyByte-lineStart);
				}

				pendingBreaks.zqklleld(hdrvvqk.zowyhdpz(31467));
				lineStart = null;
				if( bodyByte.zyyykqeo == '\r' ) 
				{
					bodyByte++;
					if( bodyByte>=lineEnd ) 
					{
						break;
					}
					if( bodyByte.zyyykqeo=='\n' ) 
					{
						bodyByte++;
					}
					if( bodyByte>=lineEnd ) 
					{
						break;
					}
				} 
				else
				{
					bodyByte++;
					if( bodyByte>=lineEnd ) 
					{
						break;
					}
				}

				if( bodyByte.zyyykqeo != '\r' && bodyByte.zyyykqeo != '\n' )
				{
					canonBody.zqklleln(pendingBreaks);
					pendingBreaks.zqkllele();
					lineStart = bodyByte.zcbeqbaw();
				}
			}
			if( lineStart!=null )
			{
				canonBody.zqkllelk(lineStart, bodyByte-lineStart);
			}
			// A body that reduces to nothing hashes as the same fixed value used by the early
			// return.
			if( canonBody.zfqbgfok == 0 )
			{
				if( hashAlgorithm == DkimHashAlgorithm.Sha1)
					hashBody = hdrvvqk.zowyhdpz(31397);
				else
					hashBody = hdrvvqk.zowyhdpz(31384);
				length =  0;
				return hashBody;
			}
			// Held-back breaks at the end become exactly one break.
			if ( pendingBreaks.zfqbgfok > 0 )
				canonBody.zqklleld(hdrvvqk.zowyhdpz(31467));
			byte[] canonBytes = canonBody.zqkllelf();
			
			if( beginIndex !=-1 )
			{
				// beginIndex is clamped to the canonical length, for example 10 becomes 8 for an
				// 8-byte body. If the cut falls between CR and LF, the LF is included: with
				// beginIndex 5 and "abcd\r\nxy", length becomes 6.
				length = (beginIndex>canonBytes.Length?canonBytes.Length:beginIndex);
				if( canonBytes[length-1]=='\r' && length<canonBytes.Length && canonBytes[length]=='\n')
				{
					length = length + 1;
				}
			}
			else
			{
				length = canonBytes.Length;
			}
			return ComputeHash(hashAlgorithm,canonBytes,0,length);
		}

		/// <summary>
		/// Walks the message headers through zhdrvvqf.zjulhdpd, which gives each header's name and
		/// byte length. Each header whose name matches an entry in strHeadersToSign (ignoring case)
		/// is recorded in signedHeaders and added through AddHeader. Raw bytes are kept in simple
		/// mode, and relaxed mode uses a rebuilt form.
		/// </summary>
		private static zhdrvvow CanonicalizeHeaders(
            DkimCanonMethod canonicalizationMethod, 
            zhdrvvov bBuffer, string[] strHeadersToSign, ref string signedHeaders )
		{
			zhdrvvow canonHeaders = new zhdrvvow(2048);
			ArrayList bHeadersToUse = new ArrayList();
			string headerName = "";
			string headerValue = "";
			int headerLength = 0;
			while( zhdrvvqf.zjulhdpd(bBuffer.zcbeqbaw(),ref headerName, ref headerValue, 0, ref headerLength) )
			{
				int nSignHeaderCount = strHeadersToSign.Length;
				for( int i = 0; i < nSignHeaderCount; i++ )
				{
					string lowerName = strHeadersToSign[i].ToLower();
					// A header is added once for every matching entry, so a name listed twice in
					// strHeadersToSign is added twice.
					if( String.Compare( strHeadersToSign[i], headerName, true ) != 0 )
					{
						continue;
					}

					signedHeaders += strHeadersToSign[i];
					signedHeaders += hdrvvqk.zowyhdpz(30780);

					byte[] rawHeader = new byte[headerLength];
					System.Buffer.BlockCopy(bBuffer.zyyykqek, bBuffer.zyyykqen, rawHeader, 0, headerLength);
					if ( canonicalizationMethod == DkimCanonMethod.Simple )
					{
						AddHeader(ref bHeadersToUse, lowerName, rawHeader);
					}
					else
					{
						zhdrvvow unfolded = UnfoldHeader(rawHeader);
						zhdrvvow relaxedHeader = new zhdrvvow();
						relaxedHeader.zqklleld(lowerName);
						relaxedHeader.zqklleld(hdrvvqk.zowyhdpz(30780));
						zhdrvvov value = (zhdrvvov)unfolded.zqkllelf();
						// Skips as many bytes as the lowercased name holds, then the colon and
						// blanks, so only the value is compressed after the new name.
						value += lowerName.Length;
						while ( value.zyyykqeo == ':' || value.zyyykqeo == ' ' || value.zyyykqeo == '\t' )
						{
							value = value + 1;
						}
						unfolded = CompressWhitespace(value.zcbeqbas());
						relaxedHeader.zqklleln(unfolded);
						AddHeader(ref bHeadersToUse, lowerName, relaxedHeader.zqkllelf());
					}
				}

				bBuffer = bBuffer + headerLength;
				// Parsing stops when the next two bytes match this string, treated as the end of
				// the header block.
				if( zhdrvvov.zcbeqbbo(bBuffer, hdrvvqk.zowyhdpz(30778), 2) == 0 ) 
				{
					break;
				}
			}

			int nHeadersOrderedCount = bHeadersToUse.Count;
			canonHeaders.zqkllele();
			for( int i = 0; i < nHeadersOrderedCount; i++ )
			{
				byte[] orderedHeader = bHeadersToUse[i] as byte[];
				canonHeaders.zqklleli(orderedHeader);
			}
			
			bHeadersToUse.Clear();
			// The headers are joined in AddHeader order before line breaks are normalized, and two
			// strings are appended at the end.
			canonHeaders = NormalizeLineBreaks(canonHeaders.zqkllelf());
			canonHeaders.zqkllelc(hdrvvqk.zowyhdpz(30759));
			canonHeaders.zqklleld(hdrvvqk.zowyhdpz(30778));
			return canonHeaders;
		}
	}

}
