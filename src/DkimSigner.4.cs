/*
 * Prepends DKIM-style RSA signature headers to a raw message. Sign walks a config and each Sibling
 * in turn. For each one, BuildSignatureHeader canonicalizes the selected headers through
 * CanonHeaders, which relies on UnfoldHeader, CompactWhitespace, SetHeader and NormalizeLineEnds.
 * It then hashes the canonical body with ComputeBodyHash, fills in a header template and signs the
 * canonical headers followed by that template with SignDataRsa. Every header in a chain is
 * computed from the original message bytes, so no signature covers the headers made for other
 * configs. SignMessage repeats the single-config path for m_config alone and returns the merged
 * message.
 */
using System;
using System.Collections;
using System.Text;
using System.Security.Cryptography;

internal class DkimSigner
{
	/// <summary>
	/// Head of a config chain linked through Sibling; when it is null, Sign returns its input array
	/// unchanged.
	/// </summary>
	EASendMail.DkimConfig m_config;

	public DkimSigner(EASendMail.DkimConfig config)
	{
		this.m_config = config;
	}

	/// <summary>
	/// Builds one header from m_config only, without following Sibling, and returns that header's
	/// bytes followed by the message.
	/// </summary>
	private byte[] SignMessage(byte[] message)
	{
		String headerstosign = null;
		// Default names used unless HeadersToSign mentions both of the first two names here; the
		// configured list is lowercased before the check.
		String[] headernames = new String[]{
		dbwwhdx.zwpxxbil(26229),
		dbwwhdx.zwpxxbil(27297),
		dbwwhdx.zwpxxbil(27212),
		dbwwhdx.zwpxxbil(27225),
		dbwwhdx.zwpxxbil(27587),
		dbwwhdx.zwpxxbil(27627),
		dbwwhdx.zwpxxbil(27622),
		dbwwhdx.zwpxxbil(27633)};

		headerstosign = m_config.HeadersToSign.ToLower();

		// IndexOf is a substring test, so a name that only occurs inside a longer configured name
		// also passes.
		if(    headerstosign.IndexOf( dbwwhdx.zwpxxbil(26229) ) >= 0
			&& headerstosign.IndexOf( dbwwhdx.zwpxxbil(27297) ) >= 0)
		{
			// Empty entries are dropped and each name is trimmed, so stray separators or spaces in
			// the configured list do not produce blank names.
			headernames = headerstosign.Split((dbwwhdx.zwpxxbil(27534)).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < headernames.Length; i++) headernames[i] = headernames[i].Trim();
		}

		zdbwwhci msgbuf = (zdbwwhci)message;
		String canoncertial = "";

		byte[] canonheaders = CanonHeaders(m_config.CanonAlgorithm, msgbuf, headernames, ref canoncertial).zibrlogo();

		// CanonHeaders appends a separator after every matched name; the trailing one is trimmed
		// off before the list goes into the template.
		canoncertial = canoncertial.TrimEnd(( dbwwhdx.zwpxxbil(27545) ).ToCharArray());

		// -1 means no body length limit. 0 (header-only) makes ComputeBodyHash return the fixed
		// empty-body hash with length 0, and a length tag of 0 is then written.
		int iBodyLenBeforeSign = -1;
		if( m_config.IsSignHeaderOnly )
			iBodyLenBeforeSign = 0;

		int iBodyLenAfterSign = 0;
		String bodyhashEncoded = ComputeBodyHash(m_config.RsaHashAlgorithm, m_config.CanonAlgorithm, message, iBodyLenBeforeSign, ref iBodyLenAfterSign);
		String dkimSig;
		if(m_config.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha1)
		{
			dkimSig = dbwwhdx.zwpxxbil(27571);
		}
		else
		{
			dkimSig = dbwwhdx.zwpxxbil(27551);
		}

		if(m_config.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple)
		{
			dkimSig += dbwwhdx.zwpxxbil(27473);
		}
		else
		{
			dkimSig += dbwwhdx.zwpxxbil(27492);
		}
		
		dkimSig += String.Format(dbwwhdx.zwpxxbil(27405),
					m_config.Selector, m_config.Domain);

		// The length tag is written only when a limit was requested, using the length
		// ComputeBodyHash actually hashed.
		if(iBodyLenBeforeSign != -1)
		{
			dkimSig += String.Format(dbwwhdx.zwpxxbil(27409), iBodyLenAfterSign);
		}

		dkimSig += dbwwhdx.zwpxxbil(27433);

		dkimSig += String.Format(dbwwhdx.zwpxxbil(27436),
			canoncertial );

		dkimSig += String.Format(dbwwhdx.zwpxxbil(27443),
			bodyhashEncoded );

		dkimSig += dbwwhdx.zwpxxbil(27449);

		byte[] buffer = System.Text.Encoding.ASCII.GetBytes(dkimSig);
		// In simple mode the template is signed as its raw ASCII bytes.
		zdbwwhcj canonbuf = new zdbwwhcj();
		canonbuf.zibrlogr(buffer);

		// build canonicalized signature header
		if(m_config.CanonAlgorithm == EASendMail.DkimCanonMethod.Relaxed)
		{
			// Relaxed mode keeps the fixed prefix, trims the configured characters from the rest,
			// then passes the result through zdbwwhcu.zjtiihlz before the terminator is added.
			String canonsz = dbwwhdx.zwpxxbil(26831) + dkimSig.Substring(dbwwhdx.zwpxxbil(26831).Length).Trim( (dbwwhdx.zwpxxbil(26847)).ToCharArray() );

			buffer = System.Text.Encoding.Default.GetBytes(canonsz);
			canonbuf = zdbwwhcu.zjtiihlz(buffer);
			canonbuf.zibrlogl(dbwwhdx.zwpxxbil(26834));
		}
		
		// The signed data is the canonical headers first, then the canonical template. The
		// template has no signature value yet, so a verifier must rebuild this exact byte order.
		zdbwwhcj signbuf = new zdbwwhcj();
		signbuf.zibrlogr(canonheaders);
		signbuf.zibrlogw(canonbuf);

		String sign = SignDataRsa(m_config.RsaHashAlgorithm, m_config.PrivateKey,
			signbuf.zibrlogo(), 0, signbuf.zpjwbuyj);

		// The signature is appended only after signing, so the signed bytes never include it.
		dkimSig += FoldSignature(sign);
		dkimSig += dbwwhdx.zwpxxbil(26834);
		
		zdbwwhci signhead = (zdbwwhci)dkimSig;
		// The result is the header bytes followed by an unchanged copy of the message; the length
		// check skips the copy when the header is empty.
		byte[] newbuffer = new byte[signhead.zadqrogs + message.Length];

		if(signhead.zadqrogs > 0)
			Array.Copy(signhead.zadqrogm, 0, 
				newbuffer, 0, signhead.zadqrogs);
		Array.Copy(message, 0, 
			newbuffer, signhead.zadqrogs, message.Length);
		
		return newbuffer;
	}

	/// <summary>
	/// Signs with each config in the chain in order, concatenates the resulting headers in that
	/// order and places the whole block in front of the message.
	/// </summary>
	public byte[] Sign(byte[] message)
	{
		if( m_config == null )
			return message;

		StringBuilder signheaders = new StringBuilder();

		// sign message with multiple levels of dkim signer (signing chain)
		for(EASendMail.DkimConfig config = m_config; config != null; config = config.Sibling)
		{
			signheaders.Append( BuildSignatureHeader(config, message) );
		}
		 
		zdbwwhci signbuffer = (zdbwwhci)signheaders.ToString();
		byte[] newbuffer = new byte[signbuffer.zadqrogs + message.Length];

		if(signbuffer.zadqrogs > 0)
			Array.Copy(signbuffer.zadqrogm, 0, 
				newbuffer, 0, signbuffer.zadqrogs);
		Array.Copy(message, 0, 
			newbuffer, signbuffer.zadqrogs, message.Length);
		
		return newbuffer;
	}

	/// <summary>
	/// Performs the same steps as SignMessage for one given config, but returns the header text
	/// instead of merging it with the message.
	/// </summary>
	static String BuildSignatureHeader(EASendMail.DkimConfig config, byte[] message)
	{
		String[] headernames = new String[]{
		dbwwhdx.zwpxxbil(26761),
		dbwwhdx.zwpxxbil(28112),
		dbwwhdx.zwpxxbil(28139),
		dbwwhdx.zwpxxbil(27923),
		dbwwhdx.zwpxxbil(27926),
		dbwwhdx.zwpxxbil(27950),
		dbwwhdx.zwpxxbil(29400),
		dbwwhdx.zwpxxbil(29419)};

		String headerstosign = config.HeadersToSign.ToLower();

		if( headerstosign.IndexOf( dbwwhdx.zwpxxbil(26761) ) >= 0
			&& headerstosign.IndexOf( dbwwhdx.zwpxxbil(28112) ) >= 0)
		{
			// The configured names replace the default list only when the check above passes;
			// otherwise the eight defaults are signed.
			headernames = headerstosign.Split((dbwwhdx.zwpxxbil(29408)).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < headernames.Length; i++) headernames[i] = headernames[i].Trim();
		}

		zdbwwhci msgbuf = (zdbwwhci)message;
		String canoncertial = "";

		byte[] canonheaders = CanonHeaders(config.CanonAlgorithm, msgbuf, headernames, ref canoncertial).zibrlogo();

		canoncertial = canoncertial.TrimEnd(( dbwwhdx.zwpxxbil(29414) ).ToCharArray());

		// -1 means the whole canonical body is hashed; 0 is used for header-only signing.
		int iBodyLenBeforeSign = -1;
		if( config.IsSignHeaderOnly )
			iBodyLenBeforeSign = 0;

		int iBodyLenAfterSign = 0;
		string bodyhashEncoded = ComputeBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, message, iBodyLenBeforeSign, ref iBodyLenAfterSign);
		string dkimSig;

		if(config.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha1)
		{
			dkimSig = dbwwhdx.zwpxxbil(29206);
		}
		else
		{
			dkimSig = dbwwhdx.zwpxxbil(29298);
		}

		if(config.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple)
		{
			dkimSig += dbwwhdx.zwpxxbil(29236);
		}
		else
		{
			dkimSig += dbwwhdx.zwpxxbil(29663);
		}
		
		dkimSig += String.Format(dbwwhdx.zwpxxbil(29664),
					config.Selector, config.Domain);

		if(iBodyLenBeforeSign != -1)
		{
			dkimSig += String.Format(dbwwhdx.zwpxxbil(29682), iBodyLenAfterSign);
		}

		dkimSig += dbwwhdx.zwpxxbil(29582);

		dkimSig += String.Format(dbwwhdx.zwpxxbil(29574),
			canoncertial );

		dkimSig += String.Format(dbwwhdx.zwpxxbil(29587),
			bodyhashEncoded );

		dkimSig += dbwwhdx.zwpxxbil(29612);

		byte[] buffer = System.Text.Encoding.ASCII.GetBytes(dkimSig);
		zdbwwhcj canonbuf = new zdbwwhcj();
		canonbuf.zibrlogr(buffer);

		// build canonicalized signature header
		if(config.CanonAlgorithm == EASendMail.DkimCanonMethod.Relaxed)
		{
			String canonsz = dbwwhdx.zwpxxbil(29601) + dkimSig.Substring(dbwwhdx.zwpxxbil(29601).Length).Trim( (dbwwhdx.zwpxxbil(29617)).ToCharArray() );

			buffer = System.Text.Encoding.Default.GetBytes(canonsz);
			canonbuf = zdbwwhcu.zjtiihlz(buffer);
			canonbuf.zibrlogl(dbwwhdx.zwpxxbil(29528) );
		}
		
		zdbwwhcj signbuf = new zdbwwhcj();
		signbuf.zibrlogr(canonheaders);
		signbuf.zibrlogw(canonbuf);

		String sign = SignDataRsa(config.RsaHashAlgorithm, config.PrivateKey,
			signbuf.zibrlogo(), 0, signbuf.zpjwbuyj);

		dkimSig += FoldSignature(sign);
		dkimSig += dbwwhdx.zwpxxbil(29528);

		return dkimSig;
	}

	/// <summary>
	/// Cuts the Base64 text into 72-character chunks and writes a separator after each full chunk
	/// that still has text following it. A 344-character signature gives four chunks with
	/// separators, then the last 56 characters; 144 characters give one separator and no trailing
	/// one.
	/// </summary>
	static String FoldSignature(String b64 )
	{
		int at = 72;
		StringBuilder sb = new StringBuilder();

		while( b64.Length > at )
		{
			sb.Append(b64.Substring(0, at));

			b64 = b64.Substring(at);

			sb.Append(dbwwhdx.zwpxxbil(31222));
		}

		sb.Append(b64);

		return sb.ToString();
	}

	/// <summary>
	/// Hashes buf from index 0 for n bytes and returns the digest as Base64.
	/// </summary>
	static String ComputeHash(EASendMail.DkimHashAlgorithm algorithm, byte[] buf, int off,int n)
	{
		if(algorithm == EASendMail.DkimHashAlgorithm.Sha1)
			return Convert.ToBase64String(SHA1.Create().ComputeHash(buf,0,n));
		else
			return Convert.ToBase64String(SHA256.Create().ComputeHash(buf,0,n));
	}

	/// <summary>
	/// Builds RSA parameters from the parsed key and signs the whole data array with SHA-256 and
	/// PKCS#1 v1.5 padding, whatever offset and count are passed.
	/// </summary>
	public static String SignWithKey(String privateKey, byte[] data, int offset, int count)
	{
		RSAParameters rsaParam;
		zdbwwhdl pem = zdbwwhdk.zbdblwmo(privateKey);
		rsaParam = new RSAParameters();

		rsaParam.D = pem.ziiimjlv;
		rsaParam.Exponent = pem.ziiimjlu;
		rsaParam.Modulus = pem.ziiimjlt;
		rsaParam.P = pem.ziiimjlw;
		rsaParam.Q = pem.ziiimjlx;
		rsaParam.DP = pem.ziiimjly;
		rsaParam.DQ = pem.ziiimjlz;
		rsaParam.InverseQ = pem.ziiimjma;

		RSA rsa = RSA.Create();

		rsa.ImportParameters(rsaParam);

		return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
	}

	/// <summary>
	/// Signs the offset and count range with RSACryptoServiceProvider, using SHA-256 when it is
	/// selected and SHA-1 otherwise.
	/// </summary>
	static String SignDataCsp(EASendMail.DkimHashAlgorithm algorithm, String privateKey, byte[] data, int offset, int count)
	{
		RSACryptoServiceProvider a = new RSACryptoServiceProvider();

		a.ImportParameters(GetRsaParameters(privateKey));
		if(algorithm == EASendMail.DkimHashAlgorithm.Sha256)
			return Convert.ToBase64String(a.SignData(data,offset,count,SHA256.Create()));
		else
			return Convert.ToBase64String(a.SignData(data,offset,count,SHA1.Create()));
	}

	/// <summary>
	/// Used by both signing paths. It hashes the whole data array with PKCS#1 v1.5 padding, using
	/// SHA-256 when selected and SHA-1 otherwise.
	/// </summary>
	static String SignDataRsa(EASendMail.DkimHashAlgorithm algorithm, String privateKey, byte[] data, int offset, int count)
	{
		System.Security.Cryptography.RSA a = System.Security.Cryptography.RSA.Create();
		a.ImportParameters(GetRsaParameters(privateKey));
		if (algorithm == EASendMail.DkimHashAlgorithm.Sha256)
			return Convert.ToBase64String(a.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		else
			return Convert.ToBase64String(a.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
	}

	/// <summary>
	/// Parses the key text with zdbwwhdk.zbdblwmo and copies each parsed component into an
	/// RSAParameters field.
	/// </summary>
	static RSAParameters GetRsaParameters(String privateKey)
	{
		zdbwwhdl pem = zdbwwhdk.zbdblwmo(privateKey);

		RSAParameters rsaParam = new RSAParameters();

		rsaParam.D = pem.ziiimjlv;
		rsaParam.Exponent = pem.ziiimjlu;
		rsaParam.Modulus = pem.ziiimjlt;
		rsaParam.P = pem.ziiimjlw;
		rsaParam.Q = pem.ziiimjlx;
		rsaParam.DP = pem.ziiimjly;
		rsaParam.DQ = pem.ziiimjlz;
		rsaParam.InverseQ = pem.ziiimjma;

		return rsaParam;
	}

	/// <summary>
	/// Joins continuation lines. Text before each marker is copied with a fixed string, and any run
	/// of CR and LF is skipped. If the next line starts with a space or tab, one replacement string
	/// is written and the rest of that whitespace is skipped. Scanning stops as soon as zadqrogn
	/// reports the end.
	/// </summary>
	static zdbwwhcj UnfoldHeader(byte[] buffer)
	{
		zdbwwhcj outbuf = new zdbwwhcj(buffer.Length + 1);
		zdbwwhci end = null;
		zdbwwhci p = (zdbwwhci)buffer;

		while( (end = p.zckogels(dbwwhdx.zwpxxbil(31797))) != null )
		{
			zdbwwhcj block = new zdbwwhcj();
			block.zibrlogt(p,end - p);
			block.zibrlogl(dbwwhdx.zwpxxbil(31804));

			outbuf.zibrlogw(block);

			// find the non-empty line
			while( end.zadqrogq == (System.Byte)'\r' || end.zadqrogq == (System.Byte)'\n')
				end++;

			if(end.zadqrogn)
			{
				p = null;
				break;
			}

			// skip leading space or tab char
			if( end.zadqrogq == (System.Byte)' ' || end.zadqrogq == (System.Byte)'\t')
			{
				end++;
				outbuf.zibrlogm(dbwwhdx.zwpxxbil(31799));
			}
			
			if( end.zadqrogn )
			{
				p = null;
				break;
			}

			// skip space or tab char
			while(end.zadqrogq == (System.Byte)' ' || end.zadqrogq == (System.Byte)'\t')
				end++;

			if( end.zadqrogn )
			{
				p = null;
				break;
			}

			p = end.zckogelm();
		}

		// A null p means the end was reached inside the loop, so nothing is left to copy.
		if(p != null)
			outbuf.zibrlogs(p);

		outbuf.zibrlogl(dbwwhdx.zwpxxbil(31797));

		outbuf.zibrlogm(dbwwhdx.zwpxxbil(31797));
		
		return outbuf;
	}

	/// <summary>
	/// Returns an empty buffer for empty input. Otherwise each marker-separated run is copied, and
	/// the following spaces and tabs are collapsed into one replacement. No replacement is written
	/// when the whitespace runs into CR, LF or the end, so whitespace at the end of a line is
	/// dropped.
	/// </summary>
	static zdbwwhcj CompactWhitespace(byte[] value)
	{ 
		zdbwwhcj output = new zdbwwhcj();

		zdbwwhci buf = (zdbwwhci)value;

		if( buf.zadqrogs == 0 )
			return output;

		zdbwwhci bufwalk, end;
		end = null;
		bufwalk = buf.zckogelm();

		for( ; (end = bufwalk.zckogels(dbwwhdx.zwpxxbil(32036))) != null; bufwalk = end)
		{
			output.zibrlogt(bufwalk,end - bufwalk);

			// Cleared so that a break at the end leaves nothing to append below; continue and
			// normal iteration reset it to end.
			bufwalk = null;

			while(end.zadqrogq == (System.Byte)' ' || end.zadqrogq == (System.Byte)'\t')
				end++;

			if(end.zadqrogn)
				break;

			if(end.zadqrogq == (System.Byte)'\r' || end.zadqrogq == (System.Byte)'\n')
				continue;

			output.zibrlogm(dbwwhdx.zwpxxbil(32114));
		}

		if(bufwalk != null)
			output.zibrlogs(bufwalk);

		return output;
	}

	/// <summary>
	/// Replaces every CR, LF or CRLF with one fixed line-end string, consuming CRLF as a single
	/// break. Empty lines are kept: "a\n\nb" yields a, an empty line and b. The extra 1024 bytes of
	/// capacity leave room for the longer line ends.
	/// </summary>
	static zdbwwhcj NormalizeLineEnds(byte[] buffer)
	{
		zdbwwhcj output = new zdbwwhcj(buffer.Length + 1024);

		zdbwwhci buf = (zdbwwhci)buffer;

		zdbwwhci lstart = buf.zckogelm();
		zdbwwhci pTemp = lstart.zckogelm();
		zdbwwhci end = buf + buffer.Length;

		while(pTemp < end)
		{
			if(pTemp.zadqrogq == (System.Byte)'\r' || pTemp.zadqrogq == (System.Byte)'\n')
			{
				output.zibrlogt(lstart, pTemp - lstart);
				output.zibrlogm(dbwwhdx.zwpxxbil(17074));

				lstart = null;

				if( pTemp.zadqrogq == (System.Byte)'\r')
				{
					pTemp++;

					if(pTemp.zadqrogq == (System.Byte)'\n')
						pTemp++;
				}
				else
				{
					pTemp++;
				}
	
				// reached the end
				if(pTemp >= end)
					break;

				lstart = pTemp.zckogelm();
			}
			else
			{
				pTemp++;
			}
		}

		if(lstart != null)
			output.zibrlogs(lstart);

		return output;	
	}

	/// <summary>
	/// Inserts headerline among entries whose bytes start with the name plus a suffix. It takes the
	/// first matching slot, each older match shifts to the next matching slot, and the last
	/// displaced one is appended. With [A1], adding A2 gives [A2, A1], so later occurrences come
	/// before earlier ones.
	/// </summary>
	static void SetHeader(ref ArrayList headers, String headername, byte[] headerline)
	{
		int total = headers.Count;
		String name = headername;
		name += dbwwhdx.zwpxxbil(16907);
		byte[] headervalue = headerline;

		for(int i = 0; i < total; i++)
		{
			zdbwwhci existing = (zdbwwhci)(headers[i] as byte[]);

			if( zdbwwhci.zckogeme(existing, name, name.Length) != 0)
				continue;

			headers[i] = headervalue;
			headervalue = existing.zvamlvln;
		}

		headers.Add(headervalue);
	}

	/// <summary>
	/// Returns the Base64 body hash and sets bodyLength to the number of canonical bytes hashed. A
	/// missing body, a limit of 0 or a body that canonicalizes to nothing gives a fixed
	/// per-algorithm value with length 0.
	/// </summary>
	static String ComputeBodyHash(EASendMail.DkimHashAlgorithm algorithm, EASendMail.DkimCanonMethod canon, byte[] message, int lengthLimit, ref int bodyLength)
	{	
		String bodyhash = "";

		zdbwwhci body = (zdbwwhci)message;

		body = body.zckogelw();

		if(body == null || lengthLimit == 0)
		{
			if( algorithm == EASendMail.DkimHashAlgorithm.Sha1)
				bodyhash = dbwwhdx.zwpxxbil(16947);
			else
				bodyhash = dbwwhdx.zwpxxbil(17405);

			bodyLength = 0;

			return bodyhash;
		}

		zdbwwhcj tempbuf = new zdbwwhcj(body.zadqrogs + 20);
		zdbwwhci start, end;
		int temptotallen;
		bool bNewLine = false;

		start = body.zckogelm();		
		temptotallen = body.zadqrogs;
		end = body.zckogelm() + temptotallen;

		// Runs of spaces and tabs become one space only in relaxed form, and are dropped entirely
		// when the run ends a line; simple form hashes the body bytes as they are.
		if(canon != EASendMail.DkimCanonMethod.Simple )
		{
			while( start < end )
			{
				if( start.zadqrogq == 9 || start.zadqrogq == 32 )
				{
					bNewLine = true;
					start++;
					continue;
				}
				else
				{
					if(bNewLine)
					{
						bNewLine = false;
						if( start.zadqrogq != 13 && start.zadqrogq != 10 )
							tempbuf.zibrlogu(32);
					}
					tempbuf.zibrlogu(start.zadqrogq);
					start++;
				}
			}

			// The extra zero byte is never scanned, because temptotallen keeps the real compacted
			// length.
			message = new byte[tempbuf.zpjwbuyj + 1];
			Array.Copy(tempbuf.zcdmcsnp, message, tempbuf.zpjwbuyj );
			temptotallen = tempbuf.zpjwbuyj;
		}
		else
		{
			message = body.zckogeli();
		}

		start = (zdbwwhci)message;
		end = start.zckogelm() + temptotallen;
		zdbwwhci lstart = start.zckogelm();
		tempbuf.zibrlogn();
		// Line ends are held in newline and written only when a non-empty line follows. Blank
		// lines between text are kept, while trailing blank lines collapse into the single line
		// end added after the loop.
		zdbwwhcj newline = new zdbwwhcj();

		while( start < end )
		{
			if( start.zadqrogq == 13 || start.zadqrogq == 10 )
			{
				if( lstart != null && start - lstart > 0 )
					tempbuf.zibrlogt(lstart, start - lstart);

				newline.zibrlogm(dbwwhdx.zwpxxbil(17228));

				lstart = null;

				if( start.zadqrogq == 13 )
				{
					start++;
					if( start >= end )
						break;

					if(start.zadqrogq == 10)
						start++;

					if(start >= end)
						break;
				}
				else
				{
					start++;
					if( start >= end )
						break;
				}

				if( start.zadqrogq != 13 && start.zadqrogq != 10 )
				{
					tempbuf.zibrlogw(newline);
					newline.zibrlogn();
					lstart = start.zckogelm();
				}
			}
			else
			{
				start++;
			}
		}

		if( lstart != null)
			tempbuf.zibrlogt(lstart, start - lstart);

		if( tempbuf.zpjwbuyj == 0 )
		{
			if(algorithm == EASendMail.DkimHashAlgorithm.Sha1 )
				bodyhash = dbwwhdx.zwpxxbil(16947);
			else
				bodyhash = dbwwhdx.zwpxxbil(17405);

			bodyLength = 0;

			return bodyhash;
		}

		// A body that does not end in a line break gets no terminator added.
		if(newline.zpjwbuyj > 0)
			tempbuf.zibrlogm(dbwwhdx.zwpxxbil(17228));

		byte[] dd = tempbuf.zibrlogo();

		// The limit is capped at the canonical length. If the cut falls just after a CR whose LF
		// comes next, it is widened by one byte: "ab\r\ncd" with a limit of 3 hashes 4 bytes.
		if(lengthLimit != -1)
		{
			bodyLength = lengthLimit > dd.Length ? dd.Length : lengthLimit;

			if(dd[bodyLength-1] == 13 && bodyLength < dd.Length && dd[bodyLength] == 10)
				bodyLength++;
		}
		else
		{
			bodyLength = dd.Length;
		}	

		return ComputeHash( algorithm, dd,0, bodyLength);
	}

	/// <summary>
	/// Parses headers one at a time with zdbwwhds.zcamjbns. For each configured name that matches
	/// case-insensitively, the name is added to canoncertial, and either the raw bytes (simple
	/// mode) or a relaxed form is stored through SetHeader. Parsing stops when the two bytes after
	/// a header match a fixed marker. The stored headers are then joined and their line ends
	/// normalized.
	/// </summary>
	static zdbwwhcj CanonHeaders(EASendMail.DkimCanonMethod canon, zdbwwhci buf, String[] headers,
		ref String canoncertial)
	{
		zdbwwhcj final = new zdbwwhcj(2048);
		ArrayList vheaders = new ArrayList();
		String headername = "";
		String headervalue = "";
		int length = 0;

		while( zdbwwhds.zcamjbns(buf.zckogelm(), ref headername, ref headervalue, 0, ref length) )
		{
			foreach(String header in headers)
			{
				String lowername = header.ToLower();

				if( String.Compare(header, headername, true) != 0 )
					continue;

				// A header matching a name listed twice is recorded and stored twice.
				canoncertial += header;
				canoncertial += dbwwhdx.zwpxxbil(16789);

				byte[] headerbytes = new byte[length];
				Buffer.BlockCopy(buf.zadqrogm, buf.zadqrogp, headerbytes, 0, length);

				if(canon == EASendMail.DkimCanonMethod.Simple)
				{
					SetHeader(ref vheaders, lowername, headerbytes);
					continue;
				}

				zdbwwhcj canonsztemp = UnfoldHeader(headerbytes);

				zdbwwhcj concertbuf = new zdbwwhcj();
				concertbuf.zibrlogm(lowername);
				concertbuf.zibrlogm(dbwwhdx.zwpxxbil(16789));

				zdbwwhci valuestart = (zdbwwhci)canonsztemp.zibrlogo();
				// Relies on the unfolded text starting with a name of the same length; colons
				// (58), spaces and tabs after it are then skipped before the value.
				valuestart += lowername.Length;

				while( valuestart.zadqrogq == 58 || valuestart.zadqrogq == 32 || valuestart.zadqrogq == 9 )
					valuestart++;

				canonsztemp = CompactWhitespace(valuestart.zckogeli());
				concertbuf.zibrlogw(canonsztemp);
				SetHeader(ref vheaders, lowername, concertbuf.zibrlogo());
			}

			// Moves past the whole header, including any continuation lines, by the length the
			// parser reported.
			buf += length;

			if( zdbwwhci.zckogeme(buf, dbwwhdx.zwpxxbil(18108), 2) == 0 )
				break;
		}

		int count = vheaders.Count;
		final.zibrlogn();
		for(int i = 0; i < count; i++)
		{
			byte[] header = vheaders[i] as byte[];
			final.zibrlogr(header);
		}
		vheaders.Clear();

		// Line ends in the joined headers become uniform, whichever mode produced the stored
		// bytes.
		final = NormalizeLineEnds(final.zibrlogo());

		final.zibrlogl(dbwwhdx.zwpxxbil(18097));

		final.zibrlogm(dbwwhdx.zwpxxbil(18108));

		return final;
	}
}
