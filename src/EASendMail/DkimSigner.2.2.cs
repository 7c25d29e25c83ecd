/*
 * Produces the pieces of a DKIM-style message signature: canonicalized header bytes, a Base64 body
 * hash, and a Base64 signature made with a certificate's private key through zxwdietv native
 * calls. The static methods form a text pipeline: CanonicalizeHeaders picks the listed headers
 * and, in relaxed mode, passes each through UnfoldHeader and CompressWhitespace, then orders them
 * with AddHeader and joins them through NormalizeLineBreaks. ComputeBodyHash separately trims and
 * hashes the body. An instance is used in a fixed order: CreateHash first, then any number of
 * HashData calls, then SignHash, then Close to release the native handles it holds.
 */
namespace EASendMail {
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

internal sealed class DkimSigner
{
    /// <summary>
    /// Only the certificate context is stored here; no native work happens until CreateHash.
    /// </summary>
    internal DkimSigner( IntPtr certContext)
    {
        m_certContext = certContext;
    }

    /// <summary>
    /// Releases the hash before the provider it was created from, and zeroes each handle so a
    /// second Close does nothing. m_certContext is never released here.
    /// </summary>
    public  void  Close()
    {
        if(m_hash != IntPtr.Zero)
        {
            zxwdietv.zcjpbkxh(m_hash);
            m_hash = IntPtr.Zero;
        }
        if(m_cryptProvider != IntPtr.Zero)
        {
            zxwdietv.zcjpbkxc(m_cryptProvider, 0);
            m_cryptProvider = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Obtains a provider and key spec for the certificate, and for AlgSha256 moves the key into a
    /// second provider before creating the hash object. Calling it again drops the previous
    /// provider and hash first, so the instance can be reused.
    /// </summary>
    public  void  CreateHash(uint algId)
    {
        if(m_cryptProvider != IntPtr.Zero)
        {
            zxwdietv.zcjpbkxc(m_cryptProvider, 0);
            m_cryptProvider = IntPtr.Zero;
        }
        // This fills both m_cryptProvider and m_keySpec; SignHash later signs with that same
        // m_keySpec.
        if(zxwdietv.zcjpbkwu(m_certContext, 0, IntPtr.Zero, ref m_cryptProvider, ref m_keySpec, IntPtr.Zero) == false)
        {
            throw new System.ComponentModel.Win32Exception(zxwdietv.zcjpbkwm());
        }

        if(algId == AlgSha256)
        {
            // Copy the private key into a provider that supports SHA256.
            UIntPtr hSchannelKey = UIntPtr.Zero;
            if(zxwdietv.zcjpbkxl(m_cryptProvider, m_keySpec, ref hSchannelKey) == false)
            {
                throw new System.ComponentModel.Win32Exception();
            }
            byte[] keyValue = null;
            uint valueSize = 0;
            // The first call passes a null buffer and only learns the size in valueSize; the
            // second call below fills a buffer of that size.
            if(zxwdietv.zcjpbkxm(hSchannelKey,
                    UIntPtr.Zero,
                    zxwdietv.zfjoifsp,
                    0,
                    keyValue,
                    ref valueSize) == false)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            keyValue = new byte[valueSize];
            if(zxwdietv.zcjpbkxm(hSchannelKey,
                    UIntPtr.Zero,
                    zxwdietv.zfjoifsp,
                    0,
                    keyValue,
                    ref valueSize) == false)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            string newKeyString = xwdievd.zyxyxwot(29105);
            uint createOption = 24;
            uint samDesired = 0xF0000000;
            IntPtr hKey = IntPtr.Zero;
            UIntPtr hProtocolKey = UIntPtr.Zero;
            // If opening fails with these options, one retry is made with bit 8 added to
            // samDesired before giving up.
            if(zxwdietv.zcjpbkxn(ref hKey, null, newKeyString, createOption, samDesired) == false)
            {
                if(zxwdietv.zcjpbkxn(ref hKey, null, newKeyString, createOption, samDesired | 8) == false)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            // Loads the key bytes copied out above into the newly opened hKey.
            if(zxwdietv.zcjpbkxk(hKey, keyValue, valueSize, UIntPtr.Zero, 0, ref hProtocolKey) == false)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            // Both key handles are released once the key sits in hKey; only the provider handle is
            // kept.
            zxwdietv.zcjpbkxj(hProtocolKey); // imported key
            zxwdietv.zcjpbkxj(hSchannelKey); // exported key

            // close the previous provider handle
            if(m_cryptProvider != IntPtr.Zero)
            {
                zxwdietv.zcjpbkxc(m_cryptProvider, 0);
                m_cryptProvider = IntPtr.Zero;
            }

            // From here on, m_cryptProvider is the provider holding the copied key, and the hash
            // below is created against it.
            m_cryptProvider = hKey;
        }

        if(m_hash != IntPtr.Zero)
        {
            zxwdietv.zcjpbkxh(m_hash);
            m_hash = IntPtr.Zero;
        }
        if(zxwdietv.zcjpbkxd(m_cryptProvider, algId,
                        IntPtr.Zero, 0, ref m_hash) == false)
        {
            throw new System.ComponentModel.Win32Exception(zxwdietv.zcjpbkwm());
        }
    }

    /// <summary>
    /// Copies the slice into unmanaged memory because the native hash call takes a pointer. A zero
    /// count returns at once without touching m_hash.
    /// </summary>
    public  void  HashData(byte[] buffer, int offset, int count)
    {
        if(count == 0)
        {
            return;
        }

        IntPtr ptr = Marshal.AllocHGlobal(count+1);
       
        Marshal.Copy(buffer, offset, ptr, count);
       
        bool success = zxwdietv.zcjpbkxe(m_hash, ptr, (uint)count, 0);
        // The error code is read straight after the hash call and before the buffer is freed, so
        // the code thrown belongs to that call.
        int error = zxwdietv.zcjpbkwm();

        Marshal.FreeHGlobal(ptr);
        ptr = IntPtr.Zero;
        
        if(success == false)
        {
            throw new System.ComponentModel.Win32Exception(error);
        }
    }

   
    /// <summary>
    /// Needs a hash from CreateHash that HashData has fed. Uses the same two-call pattern as key
    /// copying: first the size, then the signature itself.
    /// </summary>
    public  string  SignHash()
    {
        uint fingerprintSize = 0;
        // get the size of the signature
        if(zxwdietv.zcjpbkxg(m_hash, m_keySpec, IntPtr.Zero, 0, IntPtr.Zero, ref fingerprintSize) == false)
        {
            throw new System.ComponentModel.Win32Exception(zxwdietv.zcjpbkwm());
        }

        // allocate memory for the signature
        IntPtr fingerprintPtr = Marshal.AllocHGlobal((int)(fingerprintSize + 1));
        
        // Sign the hash.
        if(zxwdietv.zcjpbkxg(m_hash, m_keySpec, IntPtr.Zero, 0, fingerprintPtr, ref fingerprintSize) == false)
        {
            // The buffer is freed before throwing so it does not leak on failure.
            int error = zxwdietv.zcjpbkwm();
            Marshal.FreeHGlobal(fingerprintPtr);
            fingerprintPtr = IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception(error);
        }

        byte[] fp1 = new byte[fingerprintSize];
        Marshal.Copy(fingerprintPtr, fp1, 0, (int)(fingerprintSize));

        byte[] fp = new byte[fingerprintSize];
                
        // The signature bytes are reversed before encoding; for example 01 02 03 becomes 03 02 01.
        for(int i=0; i < fingerprintSize; i++)
        {
            fp[i] = fp1[fingerprintSize - i - 1];
        }

        string ss = Convert.ToBase64String(fp);

        Marshal.FreeHGlobal(fingerprintPtr);
        fingerprintPtr = IntPtr.Zero;

        return ss;
    }

    /// <summary>
    /// Walks the message headers one at a time. For each header named in HeaderFields (compared
    /// case-insensitively), it appends that name and a separator to fingerprint and stores a
    /// canonical copy in bhList. Matching is per listed name, so a name listed twice is stored
    /// twice.
    /// </summary>
    public static  zxwdietp  CanonicalizeHeaders(zxwdieto input, string canonicalization, string[] HeaderFields, ref string fingerprint)
    {
        const int BUFFERSIZE = 2048;
        zxwdietp outbuf = new zxwdietp(BUFFERSIZE);
        CanonicalizationMode MessageSecurity = CanonicalizationMode.Relaxed;
        // Simple mode is chosen only when canonicalization matches this string case-insensitively;
        // any other value gives Relaxed.
        if(string.Compare(canonicalization, xwdievd.zyxyxwot(29155), true) == 0)
        {
            MessageSecurity = CanonicalizationMode.Simple;
        }

        ArrayList bhList = new ArrayList();

        string key = "";
        string value = "";

        int biCount = 0;
        // zttsajbd fills key and value and sets biCount to the byte length of the current header,
        // which is then used to copy it and to step past it.
        while( zxwdieuy.zttsajbd(input.zynnooij(), ref key, ref value, 0, ref biCount))
        {
            int HeaderFieldsCount = HeaderFields.Length;

            for(int i = 0; i < HeaderFieldsCount; i++)
            {
                string headerKey = HeaderFields[i].ToLower();
                if(string.Compare(HeaderFields[i], key, true) != 0)
                {
                    continue;
                }

                fingerprint += HeaderFields[i];
                fingerprint += xwdievd.zyxyxwot(29146);

                byte[] VarValue = new byte[biCount];
                System.Buffer.BlockCopy(input.zkjjufny, input.zkjjufob, VarValue, 0, biCount);
                
                // Simple mode keeps the header bytes unchanged, apart from the reordering done in
                // AddHeader.
                if(MessageSecurity == CanonicalizationMode.Simple)
                {
                    AddHeader(ref bhList, headerKey, VarValue);
                    continue;
                }

                zxwdietp inbuf = UnfoldHeader(VarValue);   
                zxwdietp outline = new zxwdietp();
                outline.zvkwcrte(headerKey);
                outline.zvkwcrte(xwdievd.zyxyxwot(29146));
                zxwdieto pBeginHeader = (zxwdieto)inbuf.zvkwcrtg();        

                // Skips the name, then any colons, spaces and tabs, so the value that follows
                // starts at its first visible character.
                pBeginHeader+=headerKey.Length;
                while(pBeginHeader.zkjjufoc == ':' || pBeginHeader.zkjjufoc == ' ' || pBeginHeader.zkjjufoc == '\t')
                {
                    pBeginHeader++;
                }

                inbuf = CompressWhitespace(pBeginHeader.zynnooif());
                outline.zvkwcrto(inbuf);

                AddHeader(ref bhList, headerKey, outline.zvkwcrtg());
            }

            input+=biCount;
            // The walk ends when the next two bytes match this string, even if more input follows.
            if(zxwdieto.zynnoojb(input, xwdievd.zyxyxwot(29148), 2) == 0)
            {
                break;
            }
        }

        int uCount = bhList.Count;

        outbuf.zvkwcrtf();
        for(int i=0; i < uCount; i++)
        {
            byte[] headerBin = (byte[])bhList[i];
            outbuf.zvkwcrtj(headerBin);
        }
        bhList.Clear();

        // Line breaks are normalized only after every stored header has been joined, so
        // simple-mode headers are rewritten here too.
        outbuf = NormalizeLineBreaks(outbuf.zvkwcrtg());
        outbuf.zvkwcrtd(xwdievd.zyxyxwot(29141));
        outbuf.zvkwcrte(xwdievd.zyxyxwot(29148));
        return outbuf;
    }

    /// <summary>
    /// Joins continuation lines. At each match of the search string, the text before it is trimmed
    /// and copied; the following CR/LF bytes are skipped; and if the next line starts with a space
    /// or tab, one separator string is written and the remaining leading blanks are dropped.
    /// </summary>
    public static  zxwdietp  UnfoldHeader(byte[] input)
    {
        zxwdietp outbuf = new zxwdietp(input.Length +1);
        
        zxwdieto pBeginHeader = null;
        zxwdieto pEndHeader = (zxwdieto)input;

        for(; (pBeginHeader = pEndHeader.zynnooip(xwdievd.zyxyxwot(29419))) != null; pEndHeader = pBeginHeader.zynnooij())
        {
            zxwdietp line = new zxwdietp();
            line.zvkwcrtl(pEndHeader, pBeginHeader - pEndHeader);
            line.zvkwcrtd(xwdievd.zyxyxwot(32011));

            outbuf.zvkwcrto(line);

            while (pBeginHeader.zkjjufoc == '\r' || pBeginHeader.zkjjufoc == '\n')
                pBeginHeader++;

            // When zkjjufnz holds, there is nothing left to copy, so pEndHeader is cleared and the
            // tail copy after the loop is skipped.
            if (pBeginHeader.zkjjufnz)
            {
                pEndHeader = null;
                break;
            }

            if (pBeginHeader.zkjjufoc == ' ' || pBeginHeader.zkjjufoc == '\t')
            {
                pBeginHeader++;
                outbuf.zvkwcrte(xwdievd.zyxyxwot(32005));
            }

            if (pBeginHeader.zkjjufnz)
            {
                pEndHeader = null;
                break;
            }

            while (pBeginHeader.zkjjufoc == ' ' || pBeginHeader.zkjjufoc == '\t')
                pBeginHeader++;

            if (pBeginHeader.zkjjufnz)
            {
                pEndHeader = null;
                break;
            }
        }

        // Copies whatever follows the last match, which for a single-line header is the whole
        // input.
        if(pEndHeader != null)
            outbuf.zvkwcrtk(pEndHeader);

        outbuf.zvkwcrtd(xwdievd.zyxyxwot(29419));
        outbuf.zvkwcrte(xwdievd.zyxyxwot(29419));

        return outbuf;
    }

    /// <summary>
    /// Replaces each run of matches of the search string, plus any spaces and tabs after it, with
    /// one separator string. A run followed by CR, LF or the end of the input is dropped, so blanks
    /// before a line break or at the end disappear.
    /// </summary>
    private static  zxwdietp  CompressWhitespace(byte[] input)
    {
        // remove double whitespace
        zxwdietp outbuf = new zxwdietp();
        zxwdieto pInputeader = (zxwdieto)input;

        // An input with zkjjufoe of zero gives an empty buffer.
        if(pInputeader.zkjjufoe == 0)
        {
            return outbuf;
        }

        zxwdieto pBeginHeader = null;
        zxwdieto pEndHeader = pInputeader.zynnooij();

        for(; (pBeginHeader = pEndHeader.zynnooip(xwdievd.zyxyxwot(29355))) != null; pEndHeader = pBeginHeader)
        {
            outbuf.zvkwcrtl(pEndHeader, pBeginHeader - pEndHeader);

            // Clearing this means a loop that stops at a break drops the trailing blanks instead
            // of copying them after the loop; each iteration that continues sets it again.
            pEndHeader = null;
            while (pBeginHeader.zkjjufoc == ' ' || pBeginHeader.zkjjufoc == '\t')
                pBeginHeader++;

            if (pBeginHeader.zkjjufnz)
            {
                break;
            }

            if (pBeginHeader.zkjjufoc == '\r')
            {
                continue;
            }

            if (pBeginHeader.zkjjufoc == '\n')
            {
                continue;
            }

            outbuf.zvkwcrte(xwdievd.zyxyxwot(29361));
        }

        if(pEndHeader != null)
            outbuf.zvkwcrtk(pEndHeader);

        return outbuf;
    }

    /// <summary>
    /// Treats CR, LF and CRLF as one break each. For example, "a\rb\nc\r\nd" becomes four lines,
    /// each of the first three ending in the separator string.
    /// </summary>
    private static  zxwdietp  NormalizeLineBreaks(byte[] input)
    {
        // replace every line break (CR, LF or CRLF)
        const int BUFFERSIZE = 1024;
        zxwdietp outbuf = new zxwdietp(input.Length + BUFFERSIZE);
        zxwdieto pInputeader = (zxwdieto)input;
        zxwdieto pHeader =  pInputeader.zynnooij();
        zxwdieto pLine =  pHeader.zynnooij();
        zxwdieto pEndHeader = pInputeader + input.Length;

        while (pLine < pEndHeader)
        {
            if (pLine.zkjjufoc != '\r' && pLine.zkjjufoc != '\n')
            {
                pLine++;
            }
            else
            {
                outbuf.zvkwcrtl(pHeader, pLine - pHeader);
                outbuf.zvkwcrte(xwdievd.zyxyxwot(29322));
                pHeader = null;

                if (pLine.zkjjufoc == '\r')
                {
                    pLine++;
                    if (pLine.zkjjufoc == '\n')
                    {
                        pLine++;
                    }
                }
                else
                {
                    pLine++;
                }

                // A break at the very end leaves pHeader null, so nothing more is appended after
                // the loop.
                if(pLine >= pEndHeader)
                {
                    break;
                }

                pHeader = pLine.zynnooij();
            }
        }

        if (pHeader != null)
            outbuf.zvkwcrtk(pHeader);

        return outbuf;
    }

    /// <summary>
    /// Puts a header so that later headers with the same name come before earlier ones. Each entry
    /// starting with the name plus the separator receives the incoming value, and the value it held
    /// moves on to the next match or to the end. For example, adding X3 to [X2, X1] gives [X3, X2,
    /// X1].
    /// </summary>
    private static  void  AddHeader(ref ArrayList intList, string varName, byte[] varValue)
    {
        int _cnt = intList.Count;
        string hVariable = varName + xwdievd.zyxyxwot(29310);
        byte[] hValue = varValue;
        for(int i = 0; i < _cnt; i++)
        {
            zxwdieto pVar = (zxwdieto)(intList[i] as byte[]);

            if(zxwdieto.zynnoojb(pVar, hVariable, hVariable.Length) == 0)
            {
                intList[i] = hValue;
                hValue = pVar.zkxsviiz;   
            }           
        }
       
        intList.Add(hValue);
    }

    /// <summary>
    /// Canonicalizes the body in two passes and hashes the result, using SHA-1 for AlgSha1 or 0 and
    /// SHA-256 for any other value. pInLineLength returns how many canonical bytes were hashed.
    /// </summary>
    public static  string  ComputeBodyHash(byte[] input, int length, string canonicalization, uint algorithm, ref int pInLineLength)
    {
        // Uses the algorithm (SHA1 or SHA256) to generate the Base64 hash of the canonicalized body.
        CanonicalizationMode MessageSecurity = CanonicalizationMode.Relaxed;
        if(String.Compare(canonicalization, xwdievd.zyxyxwot(29242), true) == 0)
        {
            MessageSecurity = CanonicalizationMode.Simple;
        }

        string output = "";
        zxwdieto pInputeader = (zxwdieto)input;

        pInputeader = pInputeader.zynnooit();
        // A null body or a zero length returns a fixed string for the chosen algorithm, with
        // nothing hashed.
        if(pInputeader == null || length == 0)
        {
            if(algorithm == AlgSha1 || algorithm == 0)
            {
                output = xwdievd.zyxyxwot(29186);
            }
            else
            {
                output = xwdievd.zyxyxwot(29644);
            }
         
            pInLineLength = 0;
            return output;
        }

        // line buffer
        zxwdietp lineBuf = new zxwdietp(pInputeader.zkjjufoe + 20);

        bool isIgnoring = false;
        zxwdieto pLine1 = pInputeader.zynnooij();
        int InLineLength = pInputeader.zkjjufoe;
        zxwdieto pLine2 = pInputeader.zynnooij() + InLineLength;

        // For example, "a \t b  \r\n" becomes "a b\r\n". A run of blanks before the first visible
        // character still leaves one space, while a run at the very end is dropped.
        if(MessageSecurity == CanonicalizationMode.Relaxed)
        {
            // Relaxed canonicalization
            // ---------------------
            // reduces every run of whitespace to a single space
            // and drops the whitespace before a line break.
            while(pLine1 < pLine2)
            {
                if(pLine1.zkjjufoc != '\t' && pLine1.zkjjufoc != ' ')
                {
                    if(isIgnoring)
                    {
                        isIgnoring = false;
                        
                        if(pLine1.zkjjufoc != '\r' && pLine1.zkjjufoc != '\n')
                        {
                            lineBuf.zvkwcrtm((int)(' '));
                        }
                    }
                    
                    lineBuf.zvkwcrtm(pLine1.zkjjufoc);
                }
                else
                {
                    isIgnoring = true;
                }

                pLine1++;
            }

            // The relaxed result replaces input and InLineLength, so the second pass reads the
            // compressed text.
            input = new byte[lineBuf.zrkholpc + 1];
            
            System.Buffer.BlockCopy(lineBuf.zddrcytx, 0, input, 0, lineBuf.zrkholpc);

            InLineLength = lineBuf.zrkholpc;
        }
        else
        {
            input = pInputeader.zynnooif();
        }

        zxwdieto pLine = (zxwdieto)input;
        zxwdieto pEnd = pLine.zynnooij() + InLineLength;
        zxwdieto pStart = pLine.zynnooij();
        lineBuf.zvkwcrtf();
        zxwdietp emptyLines = new zxwdietp();

        // empty lines are kept only when more content follows them
        while(pLine < pEnd)
        {
            if(pLine.zkjjufoc == '\r' || pLine.zkjjufoc == '\n')
            {
                if(pStart != null && pLine - pStart > 0)
                {
                    lineBuf.zvkwcrtl(pStart, pLine - pStart);
                }
                emptyLines.zvkwcrte(xwdievd.zyxyxwot(29558));
                pStart = null;

                if(pLine.zkjjufoc == '\r')
                {
                    pLine++;
                    // A CR at the very end stops the scan before the LF check can read past pEnd.
                    if(pLine >= pEnd)
                    {
                        break;
                    }
                    if(pLine.zkjjufoc == '\n')
                    {
                        pLine++;
                    }
                    if(pLine >= pEnd)
                    {
                        break;
                    }
                }
                else
                {
                    pLine++;
                    if(pLine >= pEnd)
                    {
                        break;
                    }
                }

                if(pLine.zkjjufoc != '\r' && pLine.zkjjufoc != '\n')
                {
                    lineBuf.zvkwcrto(emptyLines);
                    emptyLines.zvkwcrtf();
                    pStart = pLine.zynnooij();
                }
            }
            else
            {
                pLine++;
            }
        }

        if(pStart != null)
        {
            lineBuf.zvkwcrtl(pStart, pLine - pStart);
        }

        // A body made only of blanks and line breaks gives the same fixed string as an empty body.
        if(lineBuf.zrkholpc == 0)
        {
            if(algorithm == AlgSha1 || algorithm == 0)
            {
                output = xwdievd.zyxyxwot(29186);
            }
            else
            {
                output = xwdievd.zyxyxwot(29644);
            }

            pInLineLength = 0;
            return output;
        }

        // If held breaks are left over, one break string is appended. A body that does not end in
        // a break gets none.
        if(emptyLines.zrkholpc > 0)
        {
            lineBuf.zvkwcrte(xwdievd.zyxyxwot(29558));
        }

        byte[] dataDigest = lineBuf.zvkwcrtg();   
        
        if(length != -1)
        {
            // The requested length is capped at the canonical size and is not allowed to split a
            // CRLF. For example, with "ab\r\ncd" and length 3, byte 2 is CR and byte 3 is LF, so 4
            // bytes are hashed.
            pInLineLength = length > dataDigest.Length ? dataDigest.Length : length;
            if(dataDigest[pInLineLength-1]=='\r')
                if(pInLineLength<dataDigest.Length)
                    if(dataDigest[pInLineLength]=='\n')
                        pInLineLength++;
        }
        else
        {
            pInLineLength = dataDigest.Length;
        }

        if(algorithm == AlgSha1 || algorithm == 0)
        {
            System.Security.Cryptography.SHA1Managed hashValue = new System.Security.Cryptography.SHA1Managed();
            output = Convert.ToBase64String(hashValue.ComputeHash(dataDigest, 0, pInLineLength));
            hashValue.Clear();
        }
        else
        {
            System.Security.Cryptography.SHA256Managed hashValue = new System.Security.Cryptography.SHA256Managed();
            output = Convert.ToBase64String(hashValue.ComputeHash(dataDigest, 0, pInLineLength));
            hashValue.Clear();
        }

        return output;
    }

    private IntPtr m_certContext = IntPtr.Zero;
    private IntPtr m_cryptProvider = IntPtr.Zero;
    private IntPtr m_hash = IntPtr.Zero;
    /// <summary>
    /// This starting value is replaced by the key spec returned in CreateHash.
    /// </summary>
    private UInt32 m_keySpec = 2;

    public static readonly uint AlgSha1 = 32772;
    public static readonly uint AlgSha256 = 32780;

    /// <summary>
    /// Selects the header and body canonicalization rules. Simple keeps header bytes as they are,
    /// and Relaxed unfolds headers and compresses their whitespace.
    /// </summary>
    private enum CanonicalizationMode
    {
        Simple = 0,
        Relaxed = 1
    }
}
}
