/*
 * Canonicalizes mail data and computes its digests. zklankqc reduces a message body under simple
 * or relaxed rules and returns a base64 SHA-1 or SHA-256 hash of it. zklankqd picks the requested
 * headers, rewrites them with zklankpy, UnfoldHeaderValue, AddHeader and ReplaceLineBreaks, and
 * returns one combined buffer along with the list of names it matched. An instance holds native
 * handles: zklankqf opens a provider from the constructor's handle and creates hHash, zklankqg
 * feeds bytes into it, zklankqh returns its base64 result, and zklankqe releases both handles.
 * zklankqg and zklankqh rely on hHash, so zklankqf must run first.
 */
using System;

internal sealed class zjlihygd {

    /// <summary>
    /// Splits the header at each occurrence of the zraituxv(15606) string. Each piece goes into s
    /// followed by the zraituxv(12584) string. After the break, the CR and LF bytes are skipped. A
    /// single following space or tab adds the zraituxv(12553) string, and any further spaces or
    /// tabs are skipped. Text after the last break is copied as it is, and both closing strings are
    /// then appended.
    /// </summary>
    public static zjlihyfs zklankpy( byte[] pHdr ) {
        zjlihyfr p = null;
        zjlihyfs s = new zjlihyfs( pHdr.Length + 1 );
        zjlihyfr pStart = ( zjlihyfr )pHdr;
        for ( ; ( p = pStart.zufiandj( jlihyhg.zraituxv(15606) ) ) != null; pStart = p.zufiandd() ) {
            zjlihyfs sNew = new zjlihyfs();
            sNew.zqlrqxbf( pStart, p - pStart );
            sNew.zqlrqxax( jlihyhg.zraituxv(12584) );
            s.zqlrqxbi( sNew );
            // Skips every CR and LF that follows the break, so runs such as CRLFCRLF produce no
            // empty pieces.
            for ( ; p.zcypbavi == '\r' || p.zcypbavi == '\n'; p++ ) ;
            if ( p.zcypbavf ) {
                // Clearing pStart makes the check after the loop skip the tail copy, because
                // nothing is left to copy at this point.
                pStart = null;
                break;
            }
            if ( p.zcypbavi == ' ' || p.zcypbavi == '\t' ) {
                p++;
                s.zqlrqxay( jlihyhg.zraituxv(12553));
            }
            if ( p.zcypbavf ) {
                pStart = null;
                break;
            }
            while ( p.zcypbavi == ' ' || p.zcypbavi == '\t' ) p++;
            if ( p.zcypbavf ) {
                pStart = null;
                break;
            }
        }
        // This copy runs only when the search found no further break, leaving pStart at the last
        // unprocessed text.
        if ( pStart != null )
            s.zqlrqxbe( pStart );
        s.zqlrqxax( jlihyhg.zraituxv(15606));
        s.zqlrqxay( jlihyhg.zraituxv(15606));
        return s;
    }

    /// <summary>
    /// Removes folding from a header value. Text between occurrences of the zraituxv(14889) string
    /// is copied, and the spaces and tabs after each occurrence are dropped. A break followed by
    /// more text becomes the zraituxv(14732) string. An empty input returns an empty buffer at
    /// once.
    /// </summary>
    private static zjlihyfs UnfoldHeaderValue( byte[] pHdrValue ) {
        zjlihyfr pNextStart;
        zjlihyfs s = new zjlihyfs();
        zjlihyfr p = ( zjlihyfr )pHdrValue;
        if ( p.zcypbavk == 0 )
            return s;
        zjlihyfr pEnd = null;
        for ( pNextStart = p.zufiandd(); ( pEnd = pNextStart.zufiandj( jlihyhg.zraituxv(14889) ) ) != null; pNextStart = pEnd ) {
            s.zqlrqxbf( pNextStart, pEnd - pNextStart );
            // pNextStart is cleared so that if the input ends right after the folding characters,
            // the tail copy below is skipped.
            pNextStart = null;
            //skip folding chars ' ' & '\t'
            for ( ; pEnd.zcypbavi == ' ' || pEnd.zcypbavi == '\t'; pEnd++ );
            if ( pEnd.zcypbavf )
                break;
            // A second CR or LF right after the folding characters adds no separator; the next
            // iteration searches again from this byte.
            if ( pEnd.zcypbavi == '\r' || pEnd.zcypbavi == '\n' )
                continue;
            //replace 'cr/lf' + folding chars(space/tab) with space ' '
            s.zqlrqxay( jlihyhg.zraituxv(14732));
        }
        if ( pNextStart != null )
            s.zqlrqxbe( pNextStart );
        return s;
    }

    /// <summary>
    /// Replaces every line break in the data with one zraituxv(15231) string. A lone CR, a lone LF
    /// and a CR LF pair each count as one break. For example, a CR LF b LF c becomes a X b X c,
    /// where X is that string. A break at the very end leaves pNextStart null, so nothing follows
    /// the last X.
    /// </summary>
    private static zjlihyfs ReplaceLineBreaks( byte[] pData ) {
        zjlihyfr pNextStart;
        // The 1024 extra bytes of capacity leave room for the appended strings without growing the
        // buffer.
        zjlihyfs sWithoutCRLF = new zjlihyfs( pData.Length + 1024 );
        zjlihyfr p = ( zjlihyfr )pData;
        pNextStart = p.zufiandd();
        zjlihyfr pNext = pNextStart.zufiandd();
        zjlihyfr pEnd = p + pData.Length;
        while ( pNext < pEnd ) {
            if ( pNext.zcypbavi != '\r' && pNext.zcypbavi != '\n' ) {
                pNext++;
                continue;
            }
            sWithoutCRLF.zqlrqxbf( pNextStart, pNext - pNextStart );
            sWithoutCRLF.zqlrqxay( jlihyhg.zraituxv(15231));//space
            pNextStart = null;
            // A CR followed by LF is consumed as one break, so it yields one replacement rather
            // than two.
            if ( pNext.zcypbavi == '\r' ) {
                pNext++;
                if ( pNext.zcypbavi == '\n' )
                    pNext++;
            }
            else {
                pNext++;
            }
            if ( pNext >= pEnd )
                break;
            pNextStart = pNext.zufiandd();
        }
        if ( pNextStart != null )
            sWithoutCRLF.zqlrqxbe( pNextStart );
        return sWithoutCRLF;
    }

    /// <summary>
    /// Stores a header under its name. The name plus the zraituxv(9355) string is compared with the
    /// start of each entry. A matching slot takes the value being carried, and the carry becomes
    /// that slot's p.zoulgdan. The final carry is appended, so the list grows by exactly one entry
    /// on every call.
    /// </summary>
    private static void AddHeader( ref System.Collections.ArrayList haHdrs, string szHdr, byte[] pNewHdr ) {
        int i;
        byte[] pHdrValue;
        zjlihyfr p;
        string szHdrNameLocal;
        szHdrNameLocal = szHdr;
        szHdrNameLocal += jlihyhg.zraituxv(9355);
        pHdrValue = pNewHdr;
        int n = haHdrs.Count;
        for ( i = 0; i < n; i++ ) {
            p = ( zjlihyfr )( haHdrs[i] as byte[] );
            if ( zjlihyfr.zufiandv( p, szHdrNameLocal, szHdrNameLocal.Length ) != 0 )
                continue;
            haHdrs[i] = pHdrValue;
            pHdrValue = p.zoulgdan;
        }
        haHdrs.Add( pHdrValue );
    }

    /// <summary>
    /// Returns the base64 body hash and sets nHashedLength to the number of canonical bytes hashed.
    /// Relaxed is the default; Simple is used only when szCanonicalization matches the
    /// zraituxv(9486) string, ignoring case. nHashAlg equal to ziokvmkp or 0 selects SHA-1, and any
    /// other value selects SHA-256. nLengthLimit of -1 means no limit.
    /// </summary>
    public static string zklankqc( byte[] pMail, int nLengthLimit, string szCanonicalization, uint nHashAlg, ref int nHashedLength ) {
        zjlihygd.Canonicalization eHashType = zjlihygd.Canonicalization.Relaxed;
        if ( string.Compare( szCanonicalization, jlihyhg.zraituxv(9486), true )==0 )
            eHashType = zjlihygd.Canonicalization.Simple;
        string szHashStr = "";
        zjlihyfr pMailStart = ( zjlihyfr )pMail;
        pMailStart = pMailStart.zufiandn();
        // A null body or a limit of zero returns a fixed string for the chosen algorithm instead
        // of computing a hash.
        if ( pMailStart == null || nLengthLimit == 0 ) {
            if ( nHashAlg == zjlihygd.ziokvmkp || nHashAlg == 0 )
                szHashStr = jlihyhg.zraituxv(9476);
            else
                szHashStr = jlihyhg.zraituxv(9859);   
            nHashedLength = 0;
            return szHashStr;
        }
        zjlihyfs sAllData = new zjlihyfs( pMailStart.zcypbavk + 20 );
        bool bPendingSpace = false;
        zjlihyfr p = pMailStart.zufiandd();
        int nLength = pMailStart.zcypbavk;
        zjlihyfr pEnd = pMailStart.zufiandd() + nLength;
        byte[] pData;
        if ( eHashType == zjlihygd.Canonicalization.Relaxed ) {
            // Example trace: a space tab space b space CR LF yields a space b CR LF. The space
            // before b is written only when b arrives, and the pending space before CR is dropped.
            // Whitespace at the very end of the data is never written.
            while ( p < pEnd ) {
                //reduce runs of ' ' or '\t' to one space, drop them before line breaks
                if ( p.zcypbavi != '\t' && p.zcypbavi != ' ' ) {
                    if ( bPendingSpace ) {
                        bPendingSpace = false;
                        if ( p.zcypbavi != '\r' && p.zcypbavi != '\n' )
                            sAllData.zqlrqxbg( 32 );
                    }
                    sAllData.zqlrqxbg( p.zcypbavi );
                }
                else {
                    bPendingSpace = true;
                }
                p++;
            }
            // The extra byte stays zero; nLength records the real canonical length used by the
            // line pass below.
            pData = new byte[sAllData.zufaldwy + 1];
            System.Buffer.BlockCopy( sAllData.zvirclsh, 0, pData, 0, sAllData.zufaldwy );
            nLength = sAllData.zufaldwy;
        }
        else {
            pData = pMailStart.zufiancz();
        }
        p = ( zjlihyfr )pData;
        zjlihyfr pStop = p.zufiandd() + nLength;
        zjlihyfr pLineStart = p.zufiandd();
        // sAllData is reused for the line pass, so the relaxed output was copied into pData first.
        sAllData.zqlrqxaz();
        zjlihyfs sPendingCRLF = new zjlihyfs();
        while ( p < pStop ) {
            if ( p.zcypbavi != '\r' && p.zcypbavi != '\n' ) {
                p++;
                continue;
            }
            if ( pLineStart != null && p - pLineStart > 0 ) {
                sAllData.zqlrqxbf( pLineStart, p - pLineStart );
            }
            // Line breaks are only counted in sPendingCRLF and flushed when a non-break byte
            // follows. This drops empty lines at the end of the body, while empty lines between
            // text lines keep one string per break.
            sPendingCRLF.zqlrqxay(jlihyhg.zraituxv(8314));
            pLineStart = null;
            if ( p.zcypbavi == '\r' ) {
                p++;
                if ( p >= pStop )
                    break;
                if ( p.zcypbavi == '\n' ) p++;
                if ( p >= pStop ) break;
            }
            else {
                p++;
                if ( p >= pStop ) break;
            }
            if ( p.zcypbavi != '\r' && p.zcypbavi != '\n' ) {
                sAllData.zqlrqxbi( sPendingCRLF );
                sPendingCRLF.zqlrqxaz();
                pLineStart = p.zufiandd();
            }
        }
        if ( pLineStart != null )
            sAllData.zqlrqxbf( pLineStart, p - pLineStart );
        // If only line breaks remain, the body is treated as empty and the same fixed string as
        // above is returned.
        if ( sAllData.zufaldwy == 0 ) {
            if ( nHashAlg == zjlihygd.ziokvmkp || nHashAlg == 0 )
                szHashStr = jlihyhg.zraituxv(9476);
            else
                szHashStr = jlihyhg.zraituxv(9859);
            nHashedLength = 0;
            return szHashStr;
        }
        // However many trailing breaks were pending, only one zraituxv(8314) string closes the
        // body.
        if ( sPendingCRLF.zufaldwy > 0 )
            sAllData.zqlrqxay(jlihyhg.zraituxv(8314));
        byte[] pHashSource = sAllData.zqlrqxba();
        if ( nLengthLimit != -1 ) {
            // The limit is clamped to the data length. If the cut falls between a 13 and a
            // following 10, it moves forward by one so the pair stays whole. For example, source a
            // b 13 10 with limit 3 gives nHashedLength 4.
            nHashedLength = nLengthLimit > pHashSource.Length ? pHashSource.Length : nLengthLimit;
            if ( pHashSource[nHashedLength - 1] == 13 && nHashedLength < pHashSource.Length && pHashSource[nHashedLength] == 10 )
                nHashedLength++;
        }
        else {
            nHashedLength = pHashSource.Length;
        }
        if ( nHashAlg == zjlihygd.ziokvmkp || nHashAlg == 0 ) {
            System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
            szHashStr = System.Convert.ToBase64String( sha1.ComputeHash( pHashSource, 0, nHashedLength ) );
            sha1.Clear();
        }
        else {
            System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed();
            szHashStr = System.Convert.ToBase64String( sha256.ComputeHash( pHashSource, 0, nHashedLength ) );
            sha256.Clear();
        }
        return szHashStr;
    }

    /// <summary>
    /// Builds the canonical header block for the names in szSignedHdrs. Each matching header
    /// appends its requested name and the zraituxv(10675) string to szSignedHdrList. In Simple mode
    /// the raw header bytes are stored; otherwise the header gets a lowercase name and an unfolded
    /// value. Stored entries are joined, passed through ReplaceLineBreaks, and closed with two
    /// appended strings.
    /// </summary>
    public static zjlihyfs zklankqd( zjlihyfr pHeaders, string szCanonicalization, string[] szSignedHdrs, ref string szSignedHdrList ) {
        zjlihygd.Canonicalization eHashType = zjlihygd.Canonicalization.Relaxed;
        if ( string.Compare( szCanonicalization , jlihyhg.zraituxv(10749), true )==0 )
            eHashType = zjlihygd.Canonicalization.Simple;
        System.Collections.ArrayList haHdrs = new System.Collections.ArrayList();
        string szName = "";
        string szValue = "";
        int nLen = 0;
        // zedmmgjx fills szName and sets nLen to the byte length of the header at the current
        // position. pHeaders advances by nLen after each header.
        while ( zjlihyhb.zedmmgjx( pHeaders.zufiandd(), ref szName, ref szValue, 0, ref nLen ) ) {
            int nTHdrsLength = szSignedHdrs.Length;
            for ( int nTHdrIndex = 0; nTHdrIndex < nTHdrsLength; nTHdrIndex++ ) {
                string szName_l = szSignedHdrs[nTHdrIndex].ToLower();
                // Matching ignores case. A name listed twice in szSignedHdrs stores the header
                // twice and adds it to szSignedHdrList twice.
                if ( string.Compare( szSignedHdrs[nTHdrIndex], szName, true )==0 ) {
                    szSignedHdrList += szSignedHdrs[nTHdrIndex];
                    szSignedHdrList += jlihyhg.zraituxv(10675);
                    byte[] pHdrValue = new byte[nLen]; 
                    System.Buffer.BlockCopy( pHeaders.zcypbave, pHeaders.zcypbavh, pHdrValue, 0, nLen );
                    if ( eHashType == zjlihygd.Canonicalization.Simple ) {
                        AddHeader( ref haHdrs, szName_l, pHdrValue );
                        continue;
                    }
                    zjlihyfs pParsedHdr  = zklankpy(pHdrValue);
                    zjlihyfs pHdrValueData = new zjlihyfs();
                    pHdrValueData.zqlrqxay( szName_l );
                    pHdrValueData.zqlrqxay(jlihyhg.zraituxv(10675));
                    zjlihyfr pCopyDataStart = ( zjlihyfr )pParsedHdr.zqlrqxba();
                    //replace header name
                    pCopyDataStart += szName_l.Length;
                    for ( ; pCopyDataStart.zcypbavi == ':' || pCopyDataStart.zcypbavi == ' ' || pCopyDataStart.zcypbavi == '\t'; pCopyDataStart++ ) ;
                    pParsedHdr = UnfoldHeaderValue(pCopyDataStart.zufiancz());
                    pHdrValueData.zqlrqxbi( pParsedHdr );
                    AddHeader( ref haHdrs, szName_l, pHdrValueData.zqlrqxba() );
                }
            }
            pHeaders += nLen;
            // Parsing stops once the next two bytes equal the zraituxv(11006) string, because
            // zufiandv returns 0 on a match.
            if ( zjlihyfr.zufiandv( pHeaders, jlihyhg.zraituxv(11006), 2 ) == 0 )
                break;
        }
        int n = haHdrs.Count;
        zjlihyfs zAllTargetHdrs = new zjlihyfs( 2048 );
        for ( int i = 0; i < n; i++ ) {
            byte[] pHdr = haHdrs[i] as byte[];
            zAllTargetHdrs.zqlrqxbd( pHdr );
        }
        haHdrs.Clear();
        zAllTargetHdrs = ReplaceLineBreaks( zAllTargetHdrs.zqlrqxba() );
        zAllTargetHdrs.zqlrqxax( jlihyhg.zraituxv(10990) );
        zAllTargetHdrs.zqlrqxay( jlihyhg.zraituxv(11006) );
        return zAllTargetHdrs;
    }

    #region Nested Classes
    /// <summary>
    /// Relaxed is the default in both canonicalizing methods. Simple is chosen only on a
    /// case-insensitive string match.
    /// </summary>
    private enum Canonicalization {
        Simple = 0, Relaxed = 1
    }
    #endregion


    /// <summary>
    /// zklankqc hashes with SHA-1 when nHashAlg equals ziokvmkp. zklankqf goes through the key-copy
    /// path only when nHashAlg equals ziokvmkq.
    /// </summary>
    public static readonly uint ziokvmkp = 0x00008004;
    public static readonly uint ziokvmkq = 0x0000800C;

    /// <summary>
    /// Set only by the constructor. zklankqf passes it to zqksvimb to obtain hProv and nKeySpec.
    /// </summary>
    private IntPtr hCertContext = IntPtr.Zero;
    private IntPtr hProv = IntPtr.Zero;
    private IntPtr hHash = IntPtr.Zero;
    /// <summary>
    /// Starts at 2. zqksvimb can overwrite it by reference, and zklankqh passes it when reading the
    /// result.
    /// </summary>
    private uint nKeySpec = 2;

    internal zjlihygd( IntPtr pwContainer ) {
        hCertContext = pwContainer;
    }

    /// <summary>
    /// Releases hHash before hProv and zeroes both handles, so calling this again does nothing.
    /// </summary>
    public void zklankqe() {
        if ( hHash != IntPtr.Zero ) {
            zjlihyfy.zqksvimo( hHash );
            hHash = IntPtr.Zero;
        }
        if ( hProv != IntPtr.Zero ) {
            zjlihyfy.zqksvimj( hProv, 0 );
            hProv = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Reopens hProv from hCertContext. For ziokvmkq, the key is read out with a size query
    /// followed by a fill call, then imported into the zraituxv(11052) container. That container is
    /// opened with the base flags and, if that fails, again with the flags value 8 added. It then
    /// replaces hProv. Any earlier hHash is released before a new one is created.
    /// </summary>
    public void zklankqf( uint nHashAlg ) {
        if ( hProv != IntPtr.Zero ) {
            zjlihyfy.zqksvimj( hProv, 0 );
            hProv = IntPtr.Zero;
        }
        IntPtr hTempProv = IntPtr.Zero;
        if ( !zjlihyfy.zqksvimb( hCertContext, 0, IntPtr.Zero, ref hProv, ref nKeySpec, IntPtr.Zero ) ) {
            throw new System.ComponentModel.Win32Exception( zjlihyfy.zqksvilt() );
        }
        if ( nHashAlg == ziokvmkq ) {
            UIntPtr hKey = UIntPtr.Zero;
            if ( !zjlihyfy.zqksvims( hProv , nKeySpec , ref hKey ) ) {
                throw new System.ComponentModel.Win32Exception();
            }
            byte[] pKeyData = null;
            uint nKeyDataLength = 0;
            if ( !zjlihyfy.zqksvimt( hKey, UIntPtr.Zero, zjlihyfy.zckhcygk, 0, pKeyData, ref nKeyDataLength ) ) {
                throw new System.ComponentModel.Win32Exception( );
            }
            pKeyData = new byte[nKeyDataLength];
            if ( !zjlihyfy.zqksvimt( hKey, UIntPtr.Zero, zjlihyfy.zckhcygk, 0, pKeyData, ref nKeyDataLength ) ) {
                throw new System.ComponentModel.Win32Exception();
            }
            string szTempContainerName = jlihyhg.zraituxv(11052);
            uint nProvType = 24;
            uint dwFlags = 8;
            uint dwContextFlags = 0xF0000000;
            hTempProv = IntPtr.Zero;
            if ( !zjlihyfy.zqksvimu( ref hTempProv, null, szTempContainerName, nProvType, dwContextFlags ) ) {
                if ( !zjlihyfy.zqksvimu( ref hTempProv, null, szTempContainerName, nProvType, dwContextFlags | dwFlags ) ) {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            UIntPtr keyX = UIntPtr.Zero;
            if ( !zjlihyfy.zqksvimr( hTempProv, pKeyData, nKeyDataLength, UIntPtr.Zero, 0, ref keyX ) ) {
                throw new System.ComponentModel.Win32Exception();
            }
            // Both key handles are released once the import has succeeded; only the container
            // provider is kept.
            zjlihyfy.zqksvimq( keyX );
            zjlihyfy.zqksvimq( hKey );

            if ( hProv != IntPtr.Zero ) {
                zjlihyfy.zqksvimj( hProv, 0 );
                hProv = IntPtr.Zero;
            }
            hProv = hTempProv;
        }
        if ( hHash != IntPtr.Zero ) {
            zjlihyfy.zqksvimo( hHash );
            hHash = IntPtr.Zero;
        }
        if ( !zjlihyfy.zqksvimk( hProv, nHashAlg, IntPtr.Zero, 0, ref hHash ) )
            throw new System.ComponentModel.Win32Exception( zjlihyfy.zqksvilt() );
    }

    /// <summary>
    /// Copies nCount bytes starting at nOffset into unmanaged memory and passes them to zqksviml
    /// with hHash. A count of zero returns without calling it.
    /// </summary>
    public void zklankqg( byte[] pData, int nOffset, int nCount ) {
        if ( nCount == 0 ) 
            return;
        IntPtr pbPuckeyAll = System.Runtime.InteropServices.Marshal.AllocHGlobal( nCount + 1 );
        System.Runtime.InteropServices.Marshal.Copy( pData, nOffset, pbPuckeyAll, nCount );

        bool result = zjlihyfy.zqksviml( hHash, pbPuckeyAll, ( uint )nCount, 0 );
        // The error code is read before FreeHGlobal so that the memory release cannot change it
        // before the exception is built.
        int nWin32Err = zjlihyfy.zqksvilt();
        System.Runtime.InteropServices.Marshal.FreeHGlobal( pbPuckeyAll );
        pbPuckeyAll = IntPtr.Zero;
        if ( !result ) {
            throw new System.ComponentModel.Win32Exception( nWin32Err );
        }
    }

    /// <summary>
    /// Gets the result size with a null buffer, then fills an unmanaged buffer of that size. The
    /// bytes are reversed before base64 encoding, so bytes 1 2 3 are encoded as 3 2 1.
    /// </summary>
    public string zklankqh() {
        uint keyBlobLength = 0;
        if ( !zjlihyfy.zqksvimn( hHash, nKeySpec, IntPtr.Zero, 0, IntPtr.Zero, ref keyBlobLength ) ) {
            throw new System.ComponentModel.Win32Exception( zjlihyfy.zqksvilt() );
        }
        IntPtr keyBlob = System.Runtime.InteropServices.Marshal.AllocHGlobal( ( int )keyBlobLength + 1 );
        if ( ! zjlihyfy.zqksvimn( hHash, nKeySpec, IntPtr.Zero, 0, keyBlob, ref keyBlobLength ) ) {
            int nWin32CallErr = zjlihyfy.zqksvilt();
            // The unmanaged buffer is freed before the exception is thrown, so the failure path
            // releases it too.
            System.Runtime.InteropServices.Marshal.FreeHGlobal( keyBlob );
            keyBlob = IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception( nWin32CallErr );
        }

        byte[] buffer = new byte[( int )keyBlobLength];
        byte[] andBuffer = new byte[( int )keyBlobLength];
        System.Runtime.InteropServices.Marshal.Copy( keyBlob, buffer, 0, ( int )keyBlobLength );
        for ( int i = 0; i < ( long )keyBlobLength; i ++ ) {
            andBuffer[i] = buffer[( long )keyBlobLength - 1 - i];
        }
        System.Runtime.InteropServices.Marshal.FreeHGlobal( keyBlob );
        keyBlob = IntPtr.Zero;

        return System.Convert.ToBase64String( andBuffer );
    }

}
