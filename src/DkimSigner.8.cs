/*
 * Builds DKIM-Signature headers for a raw message and puts them in front of it. Sign follows the
 * chain of configurations linked through Sibling and calls BuildSignatureHeader once per
 * configuration. Each call does four things: CanonicalizeHeaders picks and canonicalizes the
 * wanted headers with the help of UnfoldHeader, CompressWhitespace, AddHeader and
 * NormalizeLineBreaks; GetBodyHash produces bh=; the tag list is assembled up to an empty b=; and
 * the canonical headers followed by that unfinished header are signed with RSA. The folded Base64
 * signature then completes the header, and all headers are concatenated in chain order ahead of
 * the unchanged message bytes.
 */
using System;
using System.Text;
using System.Collections;

using System.Security.Cryptography;
using EASendMail;

internal class DkimSigner
{
 /// <summary>
 /// Head of the configuration chain; when it is null, Sign returns the input array itself.
 /// </summary>
 private DkimConfig _config;
 public DkimSigner( DkimConfig config)
 {
  _config = config;
 }
 /// <summary>
 /// Runs the same steps as BuildSignatureHeader for _config alone and returns a new array with that
 /// single header prepended, ignoring any Sibling.
 /// </summary>
 private byte[] SignWithConfig( byte[] message)
 {
  string headerList;
  byte[] dkimHeaderBytes;
  ByteBuffer canonicalDkimHeader;
  string signature;
  BytePointer header;
  byte[] result;
  // Default header set, replaced only when the configured list contains both "sender" and "from"
  // as substrings; for example "From,To,Subject" has no "sender", so these defaults are used.
  string[] headerNames = {"sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id"};

  headerList = _config.HeadersToSign.ToLower();
  if(headerList.IndexOf("sender") > -1 && headerList.IndexOf("from") > -1)
  {
      // The comma-separated list is split, empty entries dropped and each name trimmed; the names
      // are already lowercased.
      headerNames = headerList.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
  }

  BytePointer messagePointer = (BytePointer)message;

  string signedHeaders = "";
  ByteBuffer canonicalHeaderBuffer = CanonicalizeHeaders(_config.CanonAlgorithm, messagePointer, headerNames, out signedHeaders);
  byte[] canonicalHeaders = canonicalHeaderBuffer.ToArray();

  // CanonicalizeHeaders appends "name:" for every matched header, so "from:to:" becomes the h=
  // value "from:to".
  signedHeaders = signedHeaders.TrimEnd(":".ToCharArray());

  // 0 means header-only signing: GetBodyHash returns its fixed value with length 0 and an l=0 tag
  // is written; -1 hashes the whole body and omits l=.
  int bodyLimit = _config.IsSignHeaderOnly ? 0 : -1;
  int bodyLength = 0;

  string bodyHash = GetBodyHash(_config.RsaHashAlgorithm, _config.CanonAlgorithm, message, bodyLimit, out bodyLength);

  string dkimHeader = (_config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1) ?
        "DKIM-Signature: v=1; a=rsa-sha1; " :
        "DKIM-Signature: v=1; a=rsa-sha256; ";

  if(_config.CanonAlgorithm == DkimCanonMethod.Simple)
   dkimHeader += "c=simple/simple;\r\n  ";
  else
   dkimHeader += "c=relaxed/relaxed;\r\n  ";

  dkimHeader += string.Format("s={0}; d={1};",
   _config.Selector,
   _config.Domain);

  if(bodyLimit != -1)
  {
   dkimHeader += string.Format(" l={0};",
    bodyLength);
  }

  dkimHeader += "\r\n  ";


  dkimHeader += string.Format("h={0};\r\n  ", signedHeaders);

        
  dkimHeader += string.Format("bh={0};\r\n  ", bodyHash);

        

  dkimHeader += "b=";

        
  dkimHeaderBytes = System.Text.Encoding.ASCII.GetBytes(dkimHeader);


  canonicalDkimHeader = new ByteBuffer();
  canonicalDkimHeader.AppendBytes(dkimHeaderBytes);

  if(_config.CanonAlgorithm != DkimCanonMethod.Simple)
  {
   // For relaxed mode the header is rebuilt with a lowercase name and surrounding whitespace
   // trimmed so the value ends at "b="; the trailing CRLF is removed after canonicalizing because
   // the signed copy of the signature header must not end in a line break.
   string relaxedHeader = "dkim-signature:" + dkimHeader.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());

   canonicalDkimHeader = RelaxedCanonicalizer.CanonicalizeHeader(System.Text.Encoding.Default.GetBytes(relaxedHeader));
   canonicalDkimHeader.TrimEnd("\r\n");
  }
  ByteBuffer signedData = new ByteBuffer();
  signedData.AppendBytes(canonicalHeaders);
  signedData.AppendBuffer(canonicalDkimHeader);

  // The signed data is the canonical selected headers followed by the unfinished signature header;
  // the body is covered only through the bh= hash inside it.
  signature = SignData(_config.RsaHashAlgorithm, _config.PrivateKey, signedData.ToArray(),0, signedData.Length );

  // The signature is appended after the exact text that was signed, so in simple mode the signed
  // text and the emitted header agree byte for byte.
  dkimHeader += FoldSignature(signature);
  dkimHeader += "\r\n";


  header = (BytePointer)dkimHeader;
  result = new byte[header.Length + message.Length];
  if(header.Length > 0)
  {
   System.Buffer.BlockCopy(header.Buffer,
    0,
    result,
    0,
    header.Length);
  }
  System.Buffer.BlockCopy(
       message,
       0,
       result,
       header.Length,
       message.Length);


  return result;
 }

 /// <summary>
 /// Returns a new array holding one DKIM-Signature header per configuration in the chain, followed
 /// by the original message.
 /// </summary>
 public byte[] Sign( byte[] message)
 {

  if(null == _config)
   return message;

  StringBuilder signatures = new StringBuilder();
  DkimConfig config = _config;
  // Every configuration is computed against the original message, not against the message carrying
  // earlier signatures, so the signatures do not cover each other.
  while(config != null)
  {
   signatures.Append(BuildSignatureHeader(config , message));
   config = config.Sibling;
  }

  BytePointer header = (BytePointer)signatures.ToString();
  byte[] result = new byte[header.Length + message.Length];
  if(header.Length > 0)
  {
   System.Buffer.BlockCopy(header.Buffer,
    0,
    result,
    0,
    header.Length);
  }
  System.Buffer.BlockCopy(
       message,
       0,
       result,
       header.Length,
       message.Length);

  return result;
 }
 /// <summary>
 /// Returns the complete header text, including the folded b= value and a final CRLF, without
 /// touching the message.
 /// </summary>
 private static string BuildSignatureHeader( DkimConfig config, byte[] message)
 {
  string headerList;
  string[] headerNames = {"sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id"};

  headerList = config.HeadersToSign.ToLower();
  if(headerList.IndexOf("sender") > -1 && headerList.IndexOf("from") > -1)
  {
      headerNames = headerList.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
  }

  BytePointer messagePointer = (BytePointer)message;
  string signedHeaders = "";
  ByteBuffer canonicalHeaderBuffer = CanonicalizeHeaders(config.CanonAlgorithm, messagePointer, headerNames, out signedHeaders);
  byte[] canonicalHeaders = canonicalHeaderBuffer.ToArray();


  signedHeaders = signedHeaders.TrimEnd(":".ToCharArray());

  int bodyLimit = config.IsSignHeaderOnly ? 0 : -1;
  int bodyLength = 0;


  string bodyHash = GetBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, message, bodyLimit, out bodyLength);

  string dkimHeader = (config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1) ?
        "DKIM-Signature: v=1; a=rsa-sha1; " :
        "DKIM-Signature: v=1; a=rsa-sha256; ";

  if(config.CanonAlgorithm == DkimCanonMethod.Simple)
   dkimHeader += "c=simple/simple;\r\n  ";
  else
   dkimHeader += "c=relaxed/relaxed;\r\n  ";

  dkimHeader += string.Format("s={0}; d={1};",
   config.Selector,
   config.Domain);

  if(bodyLimit != -1)
  {
   dkimHeader += string.Format(" l={0};",
    bodyLength);
  }

  dkimHeader += "\r\n  ";

  dkimHeader += string.Format("h={0};\r\n  ", signedHeaders);

        
  dkimHeader += string.Format("bh={0};\r\n  ", bodyHash);

        

  dkimHeader += "b=";

        

        
  // ASCII encoding turns any non-ASCII character in the selector or domain into '?', so the signed
  // bytes would differ from the header text.
  byte[] dkimHeaderBytes = System.Text.Encoding.ASCII.GetBytes(dkimHeader);
  ByteBuffer canonicalDkimHeader = new ByteBuffer();
  canonicalDkimHeader.AppendBytes(dkimHeaderBytes);

  if(config.CanonAlgorithm != DkimCanonMethod.Simple)
  {
   string relaxedHeader = "dkim-signature:" + dkimHeader.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());

   canonicalDkimHeader = RelaxedCanonicalizer.CanonicalizeHeader(System.Text.Encoding.Default.GetBytes(relaxedHeader));

   canonicalDkimHeader.TrimEnd("\r\n");
  }

  ByteBuffer signedData = new ByteBuffer();
  signedData.AppendBytes(canonicalHeaders);
  signedData.AppendBuffer(canonicalDkimHeader);

  string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, signedData.ToArray(),0, signedData.Length);

  dkimHeader += FoldSignature(signature);
  dkimHeader += "\r\n";

  return dkimHeader;
 }


 /// <summary>
 /// Splits the Base64 signature into 72-character pieces joined by CRLF plus four spaces; a
 /// 344-character signature becomes four lines of 72 and one of 56.
 /// </summary>
 private static string FoldSignature( string signature)
 {
  StringBuilder folded = new StringBuilder();

  int lineLength = 72;
  while(signature.Length > lineLength)
  {
   folded.Append(signature.Substring(0, lineLength));
   signature = signature.Substring(lineLength);
   folded.Append("\r\n    ");
  }
  folded.Append(signature);

  return folded.ToString();
 }

 /// <summary>
 /// Returns the Base64 digest of the first count bytes of data, starting at index 0.
 /// </summary>
 private static string ComputeHash( DkimHashAlgorithm algorithm, byte[] data, int offset, int count)
 {
  if(algorithm == DkimHashAlgorithm.Sha1)
  {
        
   return Convert.ToBase64String(SHA1.Create().ComputeHash(data, 0, count));
  }

  return Convert.ToBase64String(SHA256.Create().ComputeHash(data, 0, count));
 }
 /// <summary>
 /// Parses the key text, imports it into an RSA provider and returns the Base64 PKCS#1 v1.5
 /// signature of the given range using SHA-256.
 /// </summary>
 public static string SignSha256( string privateKey, byte[] data, int offset, int count)
 {

  RSAParameters parameters, keyParameters;

  RsaKeyInfo key = RsaKeyReader.ReadPrivateKey(privateKey);
  // RSA parameters
  keyParameters = new RSAParameters();

  keyParameters.Modulus = key.Modulus;
  keyParameters.Exponent = key.Exponent;
  keyParameters.D = key.D;
  keyParameters.P = key.P;
  keyParameters.Q = key.Q;
  keyParameters.DP = key.DP;
  keyParameters.DQ = key.DQ;
  keyParameters.InverseQ = key.InverseQ;
  parameters = keyParameters;	

  RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

  rsa.ImportParameters(parameters);
  return Convert.ToBase64String(rsa.SignData(data, offset, count, SHA256.Create()));
 }
 /// <summary>
 /// Uses SHA-256 when the configuration asks for it and SHA-1 for any other value; the result is
 /// Base64 without line breaks, which FoldSignature adds later.
 /// </summary>
 private static string SignData(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
 {
  RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
  rsa.ImportParameters(GetRsaParameters(privateKey));

  string signature;
  if(algorithm == DkimHashAlgorithm.Sha256)
   signature = Convert.ToBase64String(rsa.SignData(data, offset, count, SHA256.Create()));
  else
   signature = Convert.ToBase64String(rsa.SignData(data, offset, count, SHA1.Create()));

  return signature;
 }

 /// <summary>
 /// Copies each component of the parsed private key into an RSAParameters structure for
 /// ImportParameters.
 /// </summary>
 private static RSAParameters GetRsaParameters( string privateKey)
 {
  RSAParameters rsa;

  RsaKeyInfo key = RsaKeyReader.ReadPrivateKey(privateKey);
  // RSA parameters
  rsa = new RSAParameters();

  rsa.Modulus = key.Modulus;
  rsa.Exponent = key.Exponent;
  rsa.D = key.D;
  rsa.P = key.P;
  rsa.Q = key.Q;
  rsa.DP = key.DP;
  rsa.DQ = key.DQ;
  rsa.InverseQ = key.InverseQ;

  return rsa;
 }
 /// <summary>
 /// Joins a header's continuation lines into one line ending in a single CRLF; for example
 /// "Subject: a\r\n\t b\r\n" becomes "Subject: a b\r\n", because each line's trailing whitespace is
 /// dropped, a leading space or tab on the next line becomes one space and the rest of that run is
 /// skipped.
 /// </summary>
 private static ByteBuffer UnfoldHeader( byte[] header)
 {
  BytePointer start;
  BytePointer lineEnd;
  ByteBuffer output = new ByteBuffer(header.Length + 1);
        

  start = (BytePointer)header;
  while((lineEnd = start.FindAny("\r\n")) != null)
  {
   ByteBuffer line = new ByteBuffer();

   line.AppendRange(start, lineEnd - start);

   line.TrimEnd("\r\n\t ");
   output.AppendBuffer(line);

   while(lineEnd.Value == '\r' || lineEnd.Value == '\n') lineEnd++;

   if(lineEnd.IsEnd)
   {
    start = null;
    break;
   }

   // A following line without leading whitespace is joined with no separator at all.
   if(lineEnd.Value == ' ' || lineEnd.Value == '\t')
   {
    lineEnd++;
    output.AppendString(" ");
   }

   if(lineEnd.IsEnd)
   {
    start = null;
    break;
   }

   while(lineEnd.Value == ' ' || lineEnd.Value == '\t') lineEnd++;

   if(lineEnd.IsEnd)
   {
    start = null;
    break;
   }

   start = lineEnd.Clone();
  }

  if(null != start)
   output.AppendRest(start);

  output.TrimEnd("\r\n");
  output.AppendString("\r\n");
  return output;
 }
 /// <summary>
 /// Collapses each run of spaces and tabs into a single space and drops a run at the end of the
 /// input or just before CR or LF; "a  \tb" becomes "a b", and empty input gives an empty buffer.
 /// </summary>
 private static ByteBuffer CompressWhitespace( byte[] value)
 {
  ByteBuffer output = new ByteBuffer();
  BytePointer start = (BytePointer)value;

  if(0 == start.Length)
   return output;

  BytePointer space = null;
  BytePointer current = start.Clone();

  while((space = current.FindAny(" \t")) != null)
  {
   output.AppendRange(current, space - current);

   // Cleared so that a whitespace run reaching the end of the input is not followed by AppendRest
   // after the loop breaks.
   current = null;
   while(space.Value == ' ' || space.Value == '\t') space++;
   if(space.IsEnd)
    break;

   if(space.Value != '\r' && space.Value != '\n')
    output.AppendString(" ");

   current = space;
  }

  if(null != current)
   output.AppendRest(current);

  return output;
 }




 /// <summary>
 /// Rewrites every CR, LF or CRLF as CRLF; "a\nb\r" becomes "a\r\nb\r\n", while "\n\r" counts as
 /// two breaks.
 /// </summary>
 private static ByteBuffer NormalizeLineBreaks( byte[] data)
 {
  ByteBuffer output = new ByteBuffer(data.Length+1024);
  BytePointer begin = (BytePointer)data;
  BytePointer lineStart = begin.Clone();
  BytePointer current = lineStart.Clone();
  BytePointer end = begin + data.Length;

  while(current < end)
  {
   if(current.Value != '\r' && current.Value != '\n')
   {
    current++;
   }
   else
   {
    output.AppendRange(lineStart , current - lineStart);
    output.AppendString("\r\n");
    lineStart = null;

    if(current.Value == '\r')
    {
     current++;
     if(current.Value == '\n')
      current++;
    }
    else
    {
     current++;
    }

    if(current >= end)
     break;

    lineStart = current.Clone();
   }
  }


  if(null != lineStart)
   output.AppendRest(lineStart);
  return output;
 }

 /// <summary>
 /// Inserts a header so that repeated names are reordered: with [from1, to] and a new from2, the
 /// first matching slot takes from2 and the displaced from1 is appended, giving [from2, to, from1].
 /// </summary>
 private static void AddHeader( ref ArrayList headers, string name, byte[] header)
 {
  string prefix;
  byte[] toAdd;
  BytePointer existing;

  int count = headers.Count;

  prefix = name;
  prefix += ":";
  toAdd = header;
  for(int i = 0; i < count; i++)
  {
   existing = (BytePointer)(headers[i] as byte[]);
   if(0 == BytePointer.Compare(existing, prefix, prefix.Length))
   {
    headers[i] = toAdd;
    toAdd = existing.Source;
   }
  }
  headers.Add(toAdd);
 }


 /// <summary>
 /// Produces the Base64 body hash and, through length, the number of canonical bytes hashed, which
 /// the caller writes as l=.
 /// </summary>
 private static string GetBodyHash( DkimHashAlgorithm algorithm, DkimCanonMethod canon, byte[] message, int limit, out int length)
 {
  string hash = "";
  BytePointer body = (BytePointer)message;
  body = body.FindBody();
  // With no body found or a header-only limit, a fixed precomputed string for the chosen algorithm
  // is returned instead of hashing.
  if(null == body || 0 == limit)
  {
   hash = (algorithm == DkimHashAlgorithm.Sha1) ? "2jmj7l5rSw0yVb/vlWAYkK/YBwk=" : "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
   length = 0;
   return hash;
  }

  ByteBuffer output = new ByteBuffer(body.Length+20);

  byte[] data;

  int dataLength;
  bool inWhitespace = false;

  BytePointer current;
  BytePointer end;
  BytePointer lineStart;
  ByteBuffer pendingLines;

  current = body.Clone();
  dataLength = body.Length;
  end = body.Clone() + dataLength;
  // Relaxed-style whitespace folding is tied to the canonicalization setting here, not to the
  // hash choice: runs of spaces and tabs become one space, and a run right before a line break is
  // dropped.
  if(canon != DkimCanonMethod.Simple)
  {
   while(current < end)
   {
    if(current.Value != '\t' && current.Value != ' ')
    {
     if(inWhitespace)
     {
      inWhitespace = false;
      if(current.Value != '\r' && current.Value != '\n')
      {
       output.AppendByte((byte)' ');
      }
     }
     output.AppendByte(current.Value);
    }
    else
     inWhitespace = true;

    current++;
   }
   // The copy is one byte longer than the data; dataLength, not the array length, bounds the
   // second pass.
   message = new byte[output.Length + 1];
   System.Buffer.BlockCopy(output.RawBuffer, 0, message, 0, output.Length);
   dataLength = output.Length;
  }
  else
   message = body.ToArray();

  current = (BytePointer)message;
  end = current.Clone() + dataLength;
  lineStart = current.Clone();
  output.Clear();
  pendingLines = new ByteBuffer();
  // Normalizes line breaks to CRLF and holds runs of breaks in pendingLines; they are flushed only
  // when text follows, so "a\r\n\r\nb" is kept but trailing empty lines vanish and "a\r\n\r\n"
  // becomes "a\r\n".
  while(current < end)
  {
   if(current.Value == '\r' || current.Value == '\n')
   {
    if(lineStart != null && current - lineStart > 0) output.AppendRange(lineStart, current - lineStart);
    pendingLines.AppendString("\r\n");

    lineStart = null;

    if(current.Value == '\r')
    {
     current++;
     if(current >= end) break;
     if(current.Value == '\n') current++;
     if(current >= end) break;
    }
    else
    {
     current++;
     if(current >= end) break;
    }

    if(current.Value != '\r' && current.Value != '\n')
    {
     output.AppendBuffer(pendingLines);
     pendingLines.Clear();
     lineStart = current.Clone();
    }
   }
   else
   {
    current++;
   }
  }
  if(lineStart != null) output.AppendRange(lineStart, current - lineStart);
  // A body that is empty after canonicalization gets the same fixed value as no body.
  if(0 == output.Length)
  {
   hash = (algorithm == DkimHashAlgorithm.Sha1) ? "2jmj7l5rSw0yVb/vlWAYkK/YBwk=" : "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
   length = 0;
   return hash;
  }
  // Any held breaks at the end collapse to one CRLF; a body ending without a break gets none
  // added.
  if(0 < pendingLines.Length)
   output.AppendString("\r\n");

  data = output.ToArray();

  if(-1 != limit)
  {
   // The hashed length is capped at the data size and extended by one when the cut would separate
   // CR from LF; for example, limit 2 on "a\r\nb" gives length 3.
   length = limit > data.Length ? data.Length : limit;

   if(data[length - 1] == 13 && length < data.Length && data[length] == 10)
    length++;
  }
  else
   length = data.Length;
  hash = ComputeHash(algorithm, data, 0, length);
  return hash;
 }

 /// <summary>
 /// Walks the header block and keeps every header whose name matches the wanted list ignoring case;
 /// it returns their canonical form and, through signedHeaders, one "name:" entry per occurrence in
 /// message order.
 /// </summary>
 private static ByteBuffer CanonicalizeHeaders( DkimCanonMethod method, BytePointer message, string[] headerNames, out string signedHeaders)
 {
  byte[] rawHeader;
  ByteBuffer output = new ByteBuffer(2048);
  ArrayList headers = new ArrayList();

  string name = "";
  string value = "";
  int headerLength = 0;
  ByteBuffer relaxedValue;
  ByteBuffer relaxedHeader;
  BytePointer valueStart;
  signedHeaders = "";

  // A clone is passed so the reader does not move message; the loop advances it by headerLength
  // itself and stops at the reader's failure or at the blank line ending the headers.
  while(MimeHeaderReader.ReadHeader( message.Clone(), out name, out value, 0, out headerLength))
  {
   for(int i = 0; i < headerNames.Length; i++)
   {
    string lowerName = headerNames[i].ToLower();
    if(0 == string.Compare(headerNames[i], name, true))
    {
     signedHeaders += headerNames[i];
     signedHeaders += ":";

     rawHeader = new byte[headerLength];
     Buffer.BlockCopy(message.Buffer, message.Offset, rawHeader, 0, headerLength);

     if(method == DkimCanonMethod.Simple)
     {
      AddHeader(ref headers, lowerName, rawHeader );
     }
     else
     {
      // Relaxed form: unfold the raw header, write the lowercase name and a colon, skip the
      // original name plus the colon and any spaces or tabs, then compress whitespace; "Subject:
      // Hello   World\r\n" becomes "subject:Hello World\r\n".
      relaxedValue = UnfoldHeader(rawHeader);

      relaxedHeader = new ByteBuffer();
      relaxedHeader.AppendString(lowerName);
      relaxedHeader.AppendString(":");

      valueStart = (BytePointer)relaxedValue.ToArray();
      // The skip uses the wanted name's length, which equals the matched header name's length
      // because the comparison succeeded.
      valueStart += lowerName.Length;

      while(valueStart.Value == ':' || valueStart.Value == ' ' || valueStart.Value == '\t')
       valueStart++;

      relaxedValue = CompressWhitespace(valueStart.ToArray());

      relaxedHeader.AppendBuffer(relaxedValue);
      AddHeader(ref headers, lowerName, relaxedHeader.ToArray());
     }
    }
   }

   message += headerLength;
   if(0 == BytePointer.Compare(message, "\r\n", 2))
    break;
  }

  int count = headers.Count;
  output.Clear();
  for(int i = 0; i < count; i++)
  {
   byte[] header = headers[i] as byte[];
   output.AppendBytes(header);
  }

  headers.Clear();

  // Line breaks are normalized and trailing breaks and whitespace trimmed, leaving exactly one
  // CRLF so the canonical signature header follows directly.
  output = NormalizeLineBreaks(output.ToArray());
  output.TrimEnd("\r\n \t");
  output.AppendString("\r\n");

  return output;
 }
}
