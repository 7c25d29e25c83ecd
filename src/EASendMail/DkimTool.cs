/*
 * Builds DKIM-Signature header lines for a raw message and puts them in front of the message
 * bytes. SignMail walks the DkimConfig chain through Sibling and calls DkimSign once per config.
 * DkimSign picks the header names, collects and canonicalizes the matching header fields
 * (MakeHeader, MakeRelaxedHeader, CompressWhiteSpace, AddHeader, NormalizeLineBreaks) and hashes
 * the body (MakeBodyHash). It then assembles the tag list ending in "b=", RSA-signs the headers
 * plus that unfinished signature header, and appends the folded Base64 result. The instance holds
 * only the config chain; every other method is static and keeps no state between calls.
 */
using System;
using System.Text;
using System.Collections;
using System.Security.Cryptography;

namespace EASendMail
{
	class DkimTool
	{
		/// <summary>
		/// Used when HeadersToSign lacks either of the first two entries, "from" and "to", which
		/// are the two names DkimSign checks for.
		/// </summary>
		static readonly string[] DefaultHeaderNames = new string[]{"from", "to", "subject", "date", "cc", "reply-to", "message-id", "mime-version"};

		/// <summary>
		/// Head of the config chain walked through Sibling; when it is null, SignMail returns the
		/// input unchanged.
		/// </summary>
		DkimConfig m_DkimConfig;

		public DkimTool(DkimConfig oDkimConfig)
		{
			m_DkimConfig = oDkimConfig;
		}

		byte[] AddFixedOrderDkim(byte[] baMail)
		{
			return PrependSignature(DkimSign(m_DkimConfig, baMail), baMail);
		}

		public byte[] SignMail(byte[] baMail)
		{
			if ( m_DkimConfig == null)
			{
				return baMail;
			}

			StringBuilder oBuilder = new StringBuilder();

			DkimConfig oDkimConfig = m_DkimConfig;
			// Each config yields one complete header line ending in CRLF, and lines are
			// concatenated in chain order. Every signature is computed over the original bytes, so
			// no signature covers the DKIM-Signature lines produced before it.
			while ( oDkimConfig != null)
			{
				oBuilder.Append(DkimSign(oDkimConfig, baMail));
				oDkimConfig = oDkimConfig.Sibling;
			}

			return PrependSignature(oBuilder.ToString(), baMail);
		}

		static byte[] PrependSignature(string strSignature, byte[] baMail)
		{
			// Result is the signature bytes followed by the mail bytes; for example, a 300-byte
			// signature and a 5000-byte mail give 5300 bytes, with the mail starting at index 300.
			MailData oData = (MailData)strSignature;

			byte[] sComb;
			sComb = new byte[oData.Length + baMail.Length];

			if( oData.Length > 0 )
			{
				Buffer.BlockCopy(oData.Data, 0, sComb, 0, oData.Length);
			}

			Buffer.BlockCopy(baMail, 0, sComb, oData.Length, baMail.Length);

			return sComb;
		}

		static string DkimSign(DkimConfig oDkimConfig, byte[] baMail)
		{
			string[] strHeaderNames = DefaultHeaderNames;
			string strHeaders = oDkimConfig.HeadersToSign.ToLower();
			// The configured list replaces the defaults only when the lowercased text contains
			// both "from" and "to" as substrings. For example, "From, To, Subject" splits into
			// three names, while "subject,date" keeps the eight defaults.
			if( strHeaders.IndexOf(DefaultHeaderNames[0]) >= 0 && strHeaders.IndexOf(DefaultHeaderNames[1]) >= 0 )
			{
				strHeaderNames = strHeaders.Split(" ;,\t\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			}

			string strTemp = "";
			// MakeHeader appends "name:" to strTemp for every field it signs, e.g.
			// "from:to:subject:". The trim below turns that into the h= value "from:to:subject".
			byte[] baHeader = MakeHeader(oDkimConfig.CanonAlgorithm, (MailData)baMail, strHeaderNames, ref strTemp).ToArray();
			string strVersion = strTemp.TrimEnd(" \r\n:".ToCharArray());

			// 0 means header-only signing: the body hash covers empty data and an "l=0; " tag is
			// emitted. -1 means the whole canonical body is hashed and no l= tag is written.
			int iBodyLimit = oDkimConfig.IsSignHeaderOnly ? 0 : -1;
			int iBodyLength = 0;
			string strBodyHash = MakeBodyHash(oDkimConfig.RsaHashAlgorithm, baMail, iBodyLimit, ref iBodyLength);

			string strDKIMInfo;

			if( oDkimConfig.RsaHashAlgorithm == DkimHashAlgorithm.Sha256)
			{
				strDKIMInfo = "DKIM-Signature: v=1; a=rsa-sha256; q=dns/txt; ";
			}
			else
			{
				strDKIMInfo = "DKIM-Signature: v=1; a=rsa-sha1; q=dns/txt; ";
			}

			if( oDkimConfig.CanonAlgorithm == DkimCanonMethod.Simple)
			{
				strDKIMInfo += "c=simple/"; 
			}
			else
			{
				strDKIMInfo += "c=relaxed/"; 
			}
			
			strDKIMInfo += String.Format("simple; s={0}; d={1}; ", oDkimConfig.Selector, oDkimConfig.Domain);

			if( iBodyLimit != -1 )
			{
				strDKIMInfo += String.Format("l={0}; ", iBodyLength);
			}

			strDKIMInfo += "h=";
			strDKIMInfo += String.Format("{0}; ", strVersion);
			strDKIMInfo += String.Format("bh={0}; ", strBodyHash);
			// The b= tag is left empty here, because this unfinished header is what gets signed;
			// the Base64 signature is appended after it once computed.
			strDKIMInfo += "b=";

			byte[] baInfo = Encoding.ASCII.GetBytes(strDKIMInfo);
			MailBuilder oInfo = new MailBuilder();
			oInfo.Append(baInfo);

			// For relaxed canonicalization, the signature header is rebuilt as "DKIM-Signature:
			// v=1; " plus the remaining tags, trimmed so it ends at "b=". It is then canonicalized
			// like the signed fields, and its trailing CRLF is removed because it is the last
			// signed line.
			if( oDkimConfig.CanonAlgorithm == DkimCanonMethod.Relaxed )
			{
				string strChainMail = "DKIM-Signature: v=1; ";
				strChainMail += strDKIMInfo.Substring(strChainMail.Length).Trim(" \r\n".ToCharArray());

				oInfo = HeaderCanon.MakeRelaxed(Encoding.Default.GetBytes(strChainMail));
				oInfo.TrimEnd("\r\n");
			}

			// Signed data is the canonical selected headers, each ending in CRLF, followed by the
			// DKIM-Signature header without a line break.
			MailBuilder oSignData = new MailBuilder();
			oSignData.Append(baHeader);
			oSignData.Append(oInfo);

			string strSignature = MakeSignature(oDkimConfig.RsaHashAlgorithm,
												oDkimConfig.PrivateKey, 
												oSignData.ToArray(), 
												0, 
												oSignData.Length);

			// After folding, a final CRLF is added so several signature lines can be concatenated
			// in SignMail.
			strDKIMInfo += FoldSignature(strSignature);
			strDKIMInfo += "\r\n";

			return strDKIMInfo;
		}

		/// <summary>
		/// Inserts "\r\n\t" after every 72 characters. A 172-character signature becomes lines of
		/// 72, 72 and 28 characters; a string of exactly 72 characters stays on one line.
		/// </summary>
		static string FoldSignature(string strSignature)
		{
			StringBuilder sb = new StringBuilder();
			int iLineLength = 72;

			while( strSignature.Length > iLineLength )
			{
				sb.Append(strSignature.Substring(0, iLineLength));
				strSignature = strSignature.Substring(iLineLength);
				sb.Append("\r\n\t");
			}

			sb.Append(strSignature);
			return sb.ToString();
		}

		/// <summary>
		/// Hashes the first length bytes of body and returns them Base64-encoded. Sha1 selects
		/// SHA-1, and any other value selects SHA-256.
		/// </summary>
		static string ComputeBodyHash(DkimHashAlgorithm hashAlgorithm, byte[] body, int offset, int length)
		{
			if (hashAlgorithm == DkimHashAlgorithm.Sha1)
			{
				return System.Convert.ToBase64String(SHA1.Create().ComputeHash(body, 0, length));
			}
			else
			{
				return System.Convert.ToBase64String(SHA256.Create().ComputeHash(body, 0, length));
			}
		}

		/// <summary>
		/// Parses the key text with PrivateKeyReader and signs with SHA-256; it does not take a
		/// hash choice.
		/// </summary>
		public static string MakeSignature(string strBlob, byte[] baData, int offset, int length)
		{
			RSAParameters rsaPrivateKeyCp = new RSAParameters();
			RsaKey oRsa = PrivateKeyReader.Parse(strBlob);
			rsaPrivateKeyCp.DP = oRsa.DP;
			rsaPrivateKeyCp.Exponent = oRsa.Exponent;
			rsaPrivateKeyCp.InverseQ = oRsa.InverseQ;
			rsaPrivateKeyCp.Modulus = oRsa.Modulus;
			rsaPrivateKeyCp.P = oRsa.P;
			rsaPrivateKeyCp.DQ = oRsa.DQ;
			rsaPrivateKeyCp.Q = oRsa.Q;
			rsaPrivateKeyCp.D = oRsa.D;

			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(rsaPrivateKeyCp);
			byte[] hashData = rsa.SignData(baData, offset, length, SHA256.Create());

			string b64HashData = System.Convert.ToBase64String(hashData);
			return b64HashData;
		}

		/// <summary>
		/// SignData hashes the range with the algorithm named by the config and signs with RSA
		/// PKCS#1 v1.5, the padding RSACryptoServiceProvider.SignData uses.
		/// </summary>
		static string MakeSignature(DkimHashAlgorithm hashAlgorithm, string strBlob,
			byte[] baData, int offset, int length)
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(GetRSAInfo(strBlob));

			byte[] hashData;

			if (hashAlgorithm == DkimHashAlgorithm.Sha256)
			{
				hashData = rsa.SignData(baData, offset, length, SHA256.Create());
			}
			else
			{
				hashData = rsa.SignData(baData, offset, length, SHA1.Create());
			}

			string b64HashData = System.Convert.ToBase64String(hashData);
			return b64HashData;
		}

		/// <summary>
		/// Copies the eight parsed key components into the RSAParameters layout that
		/// ImportParameters expects.
		/// </summary>
		static RSAParameters GetRSAInfo(string strPrivateKey)
		{
			RSAParameters rsaPrivateKeyCp = new RSAParameters();
			RsaKey oRsa = PrivateKeyReader.Parse(strPrivateKey);
			rsaPrivateKeyCp.DP = oRsa.DP;
			rsaPrivateKeyCp.Exponent = oRsa.Exponent;
			rsaPrivateKeyCp.InverseQ = oRsa.InverseQ;
			rsaPrivateKeyCp.Modulus = oRsa.Modulus;
			rsaPrivateKeyCp.P = oRsa.P;
			rsaPrivateKeyCp.DQ = oRsa.DQ;
			rsaPrivateKeyCp.Q = oRsa.Q;
			rsaPrivateKeyCp.D = oRsa.D;

			return rsaPrivateKeyCp;
		}

		// relaxed header: unfold lines and reduce folding white space
		static MailBuilder MakeRelaxedHeader(byte[] baHeader)
		{
			// For each CRLF, the text before it is appended with trailing spaces and tabs removed,
			// and all following CR/LF bytes are skipped. If the next line starts with a space or
			// tab, one space replaces the fold and the remaining whitespace is skipped. For
			// example, "Subject: a \r\n\t b\r\n" becomes "Subject: a b\r\n".
			MailBuilder oResult = new MailBuilder(baHeader.Length + 1);
			MailData oPos = (MailData)baHeader;
			MailData oFound = null;

			for( ; (oFound = oPos.Find("\r\n")) != null; oPos = oFound.Clone() )
			{
				MailBuilder oLine = new MailBuilder();
				oLine.AppendRange(oPos, oFound - oPos);
				oLine.TrimEnd(" \t");
				oResult.Append(oLine);

				while( oFound.Current == 13 || oFound.Current == 10 )
				{
					oFound++;
				}

				if( oFound.IsEnd )
				{
					oPos = null;
					break;
				}

				if( oFound.Current == 32 || oFound.Current == 9 )
				{
					oFound++;
					oResult.Append(" ");
				}

				if( oFound.IsEnd )
				{
					oPos = null;
					break;
				}

				while( oFound.Current == 32 || oFound.Current == 9 )
				{
					oFound++;
				}

				if( oFound.IsEnd )
				{
					oPos = null;
					break;
				}
			}

			if( oPos != null )
			{
				oResult.AppendRest(oPos);
			}

			// Guarantees exactly one terminating CRLF whatever the input ended with.
			oResult.TrimEnd("\r\n");
			oResult.Append("\r\n");
			return oResult;
		}

		/// <summary>
		/// Each run that starts at a space is reduced to one space, or dropped when it reaches the
		/// end or a CR/LF. For example, "a  \tb " becomes "a b". Setting oPos to null marks that no
		/// tail remains unless the loop moves on to a later run.
		/// </summary>
		static MailBuilder CompressWhiteSpace(byte[] baValue)
		{
			MailBuilder oResult = new MailBuilder();
			MailData oValue = (MailData)baValue;
			if( oValue.Length == 0 )
			{
				return oResult;
			}

			MailData oSpace = null;
			MailData oPos = oValue.Clone();

			for( ; (oSpace = oPos.Find(" ")) != null; oPos = oSpace )
			{
				oResult.AppendRange(oPos, oSpace - oPos);
				oPos = null;

				while( oSpace.Current == 32 || oSpace.Current == 9 )
				{
					oSpace++;
				}

				if( oSpace.IsEnd )
				{
					break;
				}

				if( oSpace.Current == 13 || oSpace.Current == 10 )
				{
					continue;
				}

				oResult.Append(" ");
			}

			if( oPos != null )
			{
				oResult.AppendRest(oPos);
			}

			return oResult;
		}

		// every CR, LF or CRLF becomes CRLF
		static MailBuilder NormalizeLineBreaks(byte[] baData)
		{
			// Example: "a\rb\nc\r\n" becomes "a\r\nb\r\nc\r\n". A CR directly followed by LF is
			// consumed as a single break, and text after the last break is appended unchanged.
			MailBuilder oResult = new MailBuilder(baData.Length + 1024);
			MailData oData = (MailData)baData;
			MailData oLineStart = oData.Clone();
			MailData oPos = oLineStart.Clone();
			MailData oEnd = oData + baData.Length;

			while( oPos < oEnd )
			{
				if( oPos.Current != 13 && oPos.Current != 10 )
				{
					oPos++;
					continue;
				}

				oResult.AppendRange(oLineStart, oPos - oLineStart);
				oResult.Append("\r\n");
				oLineStart = null;

				if( oPos.Current == 13 )
				{
					oPos++;
					if( oPos.Current == 10 )
					{
						oPos++;
					}
				}
				else
				{
					oPos++;
				}

				if( oPos >= oEnd )
				{
					break;
				}

				oLineStart = oPos.Clone();
			}

			if( oLineStart != null )
			{
				oResult.AppendRest(oLineStart);
			}

			return oResult;
		}

		// a header that repeats is signed from the last instance upwards
		static void AddHeader(ref ArrayList al, string strName, byte[] baHeader)
		{
			int nCount = al.Count;
			string strKey = strName;
			strKey += ":";
			byte[] baCarry = baHeader;

			for( int n = 0; n < nCount; n++ )
			{
				MailData oExisting = (MailData)(al[n] as byte[]);
				if( MailData.Compare(oExisting, strKey, strKey.Length) == 0 )
				{
					al[n] = baCarry;
					baCarry = oExisting.Bytes;
				}
			}

			al.Add(baCarry);
		}

		static string MakeBodyHash(DkimHashAlgorithm hashAlgorithm, byte[] baMail, int iLimit, ref int iBodyLength)
		{
			// A message without a body, or a limit of 0, hashes empty data and reports length 0.
			MailData oBody = ((MailData)baMail).FindBody();
			if( oBody == null || iLimit == 0 )
			{
				iBodyLength = 0;
				return ComputeBodyHash(hashAlgorithm, new byte[0], 0, 0);
			}

			MailBuilder oCanon = new MailBuilder(oBody.Length + 20);
			int iLength = oBody.Length;
			MailData oPos;
			MailData oEnd;
			byte[] baBody;

			// For SHA-256, each run of spaces and tabs becomes one space, or nothing when it
			// precedes CR, LF or the end. For example, "a \t b  \r\n" becomes "a b\r\n". The SHA-1
			// path keeps the body bytes as they are.
			if( hashAlgorithm == DkimHashAlgorithm.Sha256 )
			{
				bool bWhiteSpace = false;
				oPos = oBody.Clone();
				oEnd = oBody.Clone() + iLength;

				while( oPos < oEnd )
				{
					if( oPos.Current != 9 && oPos.Current != 32 )
					{
						if( bWhiteSpace )
						{
							bWhiteSpace = false;
							if( oPos.Current != 13 && oPos.Current != 10 )
							{
								oCanon.AppendByte((byte)32);
							}
						}

						oCanon.AppendByte(oPos.Current);
					}
					else
					{
						bWhiteSpace = true;
					}

					oPos++;
				}

				// The array is one byte longer than the data, but iLength keeps the real length,
				// so the scan below never reads the extra byte.
				baBody = new byte[oCanon.Length + 1];
				Buffer.BlockCopy(oCanon.Data, 0, baBody, 0, oCanon.Length);
				iLength = oCanon.Length;
			}
			else
			{
				baBody = oBody.ToArray();
			}

			// drop empty lines at the end of the body
			oPos = (MailData)baBody;
			oEnd = oPos.Clone() + iLength;
			MailData oLineStart = oPos.Clone();
			oCanon.Clear();
			MailBuilder oPending = new MailBuilder();

			// Line breaks collect in oPending and are flushed into oCanon only when a non-empty
			// line follows, so trailing breaks never reach oCanon; each pending break is written
			// as CRLF. For example, "x\r\n\r\n\r\n" leaves "x", and the single CRLF added below
			// gives "x\r\n".
			while( oPos < oEnd )
			{
				if( oPos.Current == 13 || oPos.Current == 10 )
				{
					if( oLineStart != null && oPos - oLineStart > 0 )
					{
						oCanon.AppendRange(oLineStart, oPos - oLineStart);
					}

					oPending.Append("\r\n");
					oLineStart = null;

					if( oPos.Current == 13 )
					{
						oPos++;
						if( oPos >= oEnd )
						{
							break;
						}

						if( oPos.Current == 10 )
						{
							oPos++;
						}

						if( oPos >= oEnd )
						{
							break;
						}
					}
					else
					{
						oPos++;
						if( oPos >= oEnd )
						{
							break;
						}
					}

					if( oPos.Current != 13 && oPos.Current != 10 )
					{
						oCanon.Append(oPending);
						oPending.Clear();
						oLineStart = oPos.Clone();
					}
				}
				else
				{
					oPos++;
				}
			}

			if( oLineStart != null )
			{
				oCanon.AppendRange(oLineStart, oPos - oLineStart);
			}

			// A body made only of line breaks canonicalizes to nothing and is hashed as empty data
			// with length 0.
			if( oCanon.Length == 0 )
			{
				iBodyLength = 0;
				return ComputeBodyHash(hashAlgorithm, new byte[0], 0, 0);
			}

			if( oPending.Length > 0 )
			{
				oCanon.Append("\r\n");
			}

			byte[] baCanon = oCanon.ToArray();

			// The limit is clamped to the canonical length and widened by one when the cut falls
			// between CR and LF. For example, limit 5 on "abcd\r\nx" becomes 6.
			if( iLimit != -1 )
			{
				iBodyLength = iLimit > baCanon.Length ? baCanon.Length : iLimit;
				if( baCanon[iBodyLength - 1] == 13 && iBodyLength < baCanon.Length && baCanon[iBodyLength] == 10 )
				{
					iBodyLength = iBodyLength + 1;
				}
			}
			else
			{
				iBodyLength = baCanon.Length;
			}

			return ComputeBodyHash(hashAlgorithm, baCanon, 0, iBodyLength);
		}

		/// <summary>
		/// Reads header fields one by one from oMail's position with Mime.GetNextHeader and
		/// advances by nLength each round. Reading stops at the blank CRLF line that ends the
		/// header block, or when GetNextHeader returns false. Each field whose name matches a
		/// requested name, ignoring case, adds that name plus ":" to strSignedHeaders and is stored
		/// through AddHeader.
		/// </summary>
		static MailBuilder MakeHeader(DkimCanonMethod eMethod, MailData oMail, string[] headerNames, ref string strSignedHeaders)
		{
			MailBuilder oHeader = new MailBuilder(2048);
			ArrayList al = new ArrayList();
			string strName = "";
			string strValue = "";
			int nLength = 0;

			while( Mime.GetNextHeader(oMail.Clone(), ref strName, ref strValue, 0, ref nLength) )
			{
				int nHeaders = headerNames.Length;
				for( int i = 0; i < nHeaders; i++ )
				{
					string strLower = headerNames[i].ToLower();

					if( String.Compare(headerNames[i], strName, true) != 0 )
					{
						continue;
					}

					strSignedHeaders = strSignedHeaders + headerNames[i];
					strSignedHeaders = strSignedHeaders + ":";

					byte[] baHeader = new byte[nLength];
					Buffer.BlockCopy(oMail.Data, oMail.Position, baHeader, 0, nLength);

					// Relaxed form: folds are joined, the name is lowercased, whitespace after the
					// colon is removed and the value's whitespace runs are compressed. For
					// example, "Subject:  Hello   World\r\n" becomes "subject:Hello World\r\n".
					if( eMethod != DkimCanonMethod.Simple )
					{
						MailBuilder oRelaxed = MakeRelaxedHeader(baHeader);

						MailBuilder oLine = new MailBuilder();
						oLine.Append(strLower);
						oLine.Append(":");

						MailData oValue = (MailData)oRelaxed.ToArray();
						oValue += strLower.Length;

						while( oValue.Current == ':' || oValue.Current == ' ' || oValue.Current == '\t' )
						{
							oValue++;
						}

						oLine.Append(CompressWhiteSpace(oValue.ToArray()));
						AddHeader(ref al, strLower, oLine.ToArray());
					}
					else
					{
						// Simple form stores the raw field bytes unchanged.
						AddHeader(ref al, strLower, baHeader);
					}
				}

				oMail += nLength;

				if( MailData.Compare(oMail, "\r\n", 2) == 0 )
				{
					break;
				}
			}

			int nCount = al.Count;
			oHeader.Clear();

			for( int i = 0; i < nCount; i++ )
			{
				byte[] baHeader = al[i] as byte[];
				oHeader.Append(baHeader);
			}

			al.Clear();

			// Stored fields are joined in list order, every line break is normalized to CRLF, and
			// exactly one final CRLF is kept.
			oHeader = NormalizeLineBreaks(oHeader.ToArray());
			oHeader.TrimEnd("\r\n");
			oHeader.Append("\r\n");

			return oHeader;
		}
	}
}
