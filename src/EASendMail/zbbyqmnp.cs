/*
 * Canonicalizes message header and body bytes and hashes them, and also wraps a native
 * hash-and-sign sequence over a context handle given by the caller. The instance methods need a
 * set order: zxdolxcc acquires a provider and creates the hash object, zxdolxcd feeds bytes into
 * that hash, zxdolxce signs it, and zxdolxcb releases the hash and provider but never the
 * contextHandle. The static methods share no state. zxdolxbz canonicalizes a body in Raw or
 * Normalized mode and returns a Base64 SHA-1 or SHA-256 digest. zxdolxca selects the requested
 * header fields, canonicalizes them through zxdolxbv, UnfoldValue and AddHeader, and joins the
 * result with NormalizeLineBreaks.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections;
using System.Security.Cryptography;

namespace EASendMail
{
    /// <summary>
    /// An instance holds at most one provider handle and one hash handle at a time; each is
    /// released before it is replaced, so repeated zxdolxcc calls do not pile up handles.
    /// </summary>
    internal sealed class zbbyqmnp
    {
        /// <summary>
        /// Comes from the constructor; it is only the source for acquiring providerHandle and is
        /// never released in this class.
        /// </summary>
        private IntPtr contextHandle = IntPtr.Zero;
        private IntPtr providerHandle = IntPtr.Zero;
        private IntPtr hashHandle = IntPtr.Zero;
        /// <summary>
        /// zxdolxbz treats this identifier, and also 0, as a request for SHA-1.
        /// </summary>
        public readonly static uint zagdncno = 0x00008004;
        /// <summary>
        /// zxdolxcc moves the key into a second provider only for this identifier; in zxdolxbz any
        /// value other than zagdncno or 0 selects SHA-256.
        /// </summary>
        public readonly static uint zagdncnp = 0x0000800C;
        /// <summary>
        /// Passed by reference to the acquire call in zxdolxcc, which may rewrite it; the resulting
        /// value selects the key for the export and the signing calls.
        /// </summary>
        private uint keySpec = 0x0002;

        /// <summary>
        /// Both static canonicalizers start at Normalized and switch to Raw only when the
        /// canonicalization argument matches a stored string, ignoring case.
        /// </summary>
        private enum Canonicalization
        {
            Raw = 0,
            Normalized = 1
        }

        internal zbbyqmnp( IntPtr context )
        {
            contextHandle = context;
        }

        /// <summary>
        /// The hash is destroyed before the provider it was created from; both fields are zeroed,
        /// so a second call does nothing.
        /// </summary>
        public void zxdolxcb()
        {
            if (hashHandle != IntPtr.Zero)
            {
                zbbyqmnk.zqochrsn(hashHandle);
                hashHandle = IntPtr.Zero;
            }

            if( providerHandle != IntPtr.Zero )
            {
                zbbyqmnk.zqochrsi(providerHandle, 0);
                providerHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Prepares a fresh hash for the given algorithm identifier; zxdolxcd and zxdolxce work on
        /// the hashHandle that this method leaves behind.
        /// </summary>
        public void zxdolxcc( uint algorithm )
        {
            if( providerHandle != IntPtr.Zero )
            {
                zbbyqmnk.zqochrsi(providerHandle, 0);
                providerHandle = IntPtr.Zero;
            }

            // A failure here throws with the last native error, and providerHandle stays zero.
            if( !zbbyqmnk.zqochrsa(contextHandle, 0, IntPtr.Zero, ref providerHandle, ref keySpec, IntPtr.Zero) )
            {
                throw new Win32Exception( zbbyqmnk.zqochrrs() );
            }

            //SHA-256 needs the key moved into a provider that supports it
            if (algorithm == zagdncnp)
            {
                UIntPtr outputToken = UIntPtr.Zero;
                if (!zbbyqmnk.zqochrsr(providerHandle, keySpec, ref outputToken))
                {
                    throw new Win32Exception();
                }
                // The export runs twice: the first call, with a null bindKey, only writes the
                // needed size into cbbindKey, and the second call fills the array allocated to
                // that size.
                byte[] bindKey = null;
                uint cbbindKey = 0;
                if (!zbbyqmnk.zqochrss(outputToken, UIntPtr.Zero, zbbyqmnk.zndbsfoh, 0, bindKey, ref cbbindKey))
                {
                    throw new Win32Exception();
                }
                bindKey = new byte[cbbindKey];

                if (!zbbyqmnk.zqochrss(outputToken, UIntPtr.Zero, zbbyqmnk.zndbsfoh, 0, bindKey, ref cbbindKey))
                {
                    throw new Win32Exception();
                }

                string outputBindKey = bbyqmos.zjpcvcwr(17402);
                uint providerType = 24;
                uint newKeySet = 8;
                uint verifyContext = 0xF0000000;
                IntPtr priMessage = IntPtr.Zero;
                // The named second provider is opened with verifyContext first; if that fails, the
                // call is retried with newKeySet added before it gives up.
                if (!zbbyqmnk.zqochrst(ref priMessage, null, outputBindKey, providerType, verifyContext))
                {
                    if (!zbbyqmnk.zqochrst(ref priMessage, null, outputBindKey, providerType, verifyContext | newKeySet))
                        throw new Win32Exception();
                }

                UIntPtr encryptedBindKey = UIntPtr.Zero;
                // Imports the exported key bytes into the second provider so that it can sign with
                // that key.
                if (!zbbyqmnk.zqochrsq(priMessage, bindKey, cbbindKey, UIntPtr.Zero, 0, ref encryptedBindKey))
                {
                    throw new Win32Exception();
                }

                // Once the key sits in priMessage, both key handles are released and only the
                // provider handle is kept.
                zbbyqmnk.zqochrsp(encryptedBindKey);
                zbbyqmnk.zqochrsp(outputToken);

                // The original provider is released and replaced by priMessage, so the hash
                // created below belongs to the second provider.
                if (providerHandle != IntPtr.Zero)
                {
                    zbbyqmnk.zqochrsi(providerHandle, 0);
                    providerHandle = IntPtr.Zero;
                }
                providerHandle = priMessage;
            }

            if (hashHandle != IntPtr.Zero)
            {
                zbbyqmnk.zqochrsn(hashHandle);
                hashHandle = IntPtr.Zero;
            }

            // The hash is bound to whichever provider was chosen above, and zxdolxce later signs
            // through that binding.
            if( !zbbyqmnk.zqochrsj(providerHandle, algorithm, IntPtr.Zero, 0, ref hashHandle) )
            {
                throw new Win32Exception( zbbyqmnk.zqochrrs() );
            }
        }

        /// <summary>
        /// A count of zero returns without touching the hash, so zero-length data is never copied
        /// or passed to the native call.
        /// </summary>
        public void zxdolxcd( byte[] data, int offset, int count )
        {
            if( count == 0 ){
                return;
            }

            // The slice is copied into unmanaged memory because the native hash call takes a
            // pointer; the extra byte is never hashed.
            IntPtr buf = Marshal.AllocHGlobal( count + 1 );
            Marshal.Copy( data, offset, buf, count );
            bool bRet = zbbyqmnk.zqochrsk( hashHandle, buf, ( uint )count, 0 );
            // The error code is read right after the call and before FreeHGlobal, so the free
            // cannot change the code that gets reported.
            int dwErr = zbbyqmnk.zqochrrs();
            Marshal.FreeHGlobal( buf );
            buf = IntPtr.Zero;

            if( !bRet ){
                throw new Win32Exception( dwErr );
            }
        }

        /// <summary>
        /// Signs the current hash and returns the signature as Base64. As in the export, the first
        /// call only reports the blob size and the second call fills it.
        /// </summary>
        public string zxdolxce()
        {
            uint dwCBlobLen = 0;
            if( !zbbyqmnk.zqochrsm( hashHandle, keySpec, IntPtr.Zero, 0, IntPtr.Zero, ref dwCBlobLen ) )
            {
                throw new Win32Exception( zbbyqmnk.zqochrrs() );
            }

            IntPtr pBlob = Marshal.AllocHGlobal( ( int )dwCBlobLen + 1 );
            if( !zbbyqmnk.zqochrsm( hashHandle, keySpec, IntPtr.Zero, 0, pBlob, ref dwCBlobLen ) )
            {
                int dwErr = zbbyqmnk.zqochrrs();
                Marshal.FreeHGlobal( pBlob );
                pBlob = IntPtr.Zero;
                throw new Win32Exception( dwErr );
            }

            byte[] pMsg = new byte[dwCBlobLen];
            Marshal.Copy( pBlob, pMsg, 0, ( int )dwCBlobLen );
            Marshal.FreeHGlobal( pBlob );
            pBlob = IntPtr.Zero;

            // The blob is reversed end to end before encoding; for example, bytes 01 02 03 become
            // 03 02 01.
            byte[] pResult = new byte[dwCBlobLen];

            //reverse byte order
            for( uint i = 0; i < dwCBlobLen; i ++ )
            {
                pResult[i] = pMsg[ dwCBlobLen - 1 - i ];
            }

            return Convert.ToBase64String( pResult );
        }

        /// <summary>
        /// Splits the input at every match of a stored separator. Each segment is copied and
        /// followed by another stored string, the CR and LF bytes that follow are skipped, and a
        /// continuation line that starts with space or tab adds one stored string, with all further
        /// leading spaces and tabs dropped.
        /// </summary>
        public static zbbyqmne zxdolxbv( byte[] source )
        {
            zbbyqmne result = new zbbyqmne( source.Length + 1 );
            zbbyqmnd lineStart = (zbbyqmnd)source;
            zbbyqmnd lineEnd = null;

            for( ; ( lineEnd = lineStart.zbgugcsk( bbyqmos.zjpcvcwr(20880) ) ) != null; lineStart = lineEnd.zbgugcse() )
            {
                zbbyqmne line = new zbbyqmne();
                line.zrsheibs( lineStart, lineEnd - lineStart );
                line.zrsheibk( bbyqmos.zjpcvcwr(20912) );
                result.zrsheibv( line );

                //skip line breaks
                while( lineEnd.zevctntv == ( byte )13 || lineEnd.zevctntv == ( byte )10 )
                    lineEnd ++;

                // When zevctnts is true, lineStart is cleared, so no remainder is appended after
                // the loop.
                if( lineEnd.zevctnts ){
                    lineStart = null;
                    break;
                }

                // Only the first space or tab adds the stored string; the loop below discards any
                // further spaces and tabs.
                if( lineEnd.zevctntv == ( byte )32 || lineEnd.zevctntv == ( byte )9 ){
                    lineEnd ++;
                    result.zrsheibl( bbyqmos.zjpcvcwr(20904) );
                }

                if( lineEnd.zevctnts ){
                    lineStart = null;
                    break;
                }

                //skip spaces or tabs
                while( lineEnd.zevctntv == ( byte )32 || lineEnd.zevctntv == ( byte )9 )
                    lineEnd ++;

                if( lineEnd.zevctnts ){
                    lineStart = null;
                    break;
                }
            }

            // Bytes after the last separator match are appended as they are.
            if( lineStart != null )
                result.zrsheibr( lineStart );

            // The same stored string is added through two different buffer methods to end the
            // result.
            result.zrsheibk( bbyqmos.zjpcvcwr(20880) );
            result.zrsheibl( bbyqmos.zjpcvcwr(20880) );
            return result;
        }

        /// <summary>
        /// Rebuilds a header value from the segments between matches of a stored string; empty
        /// input (zevctntx 0) returns an empty buffer.
        /// </summary>
        private static zbbyqmne UnfoldValue( byte[] value )
        {
            zbbyqmne result = new zbbyqmne();
            zbbyqmnd source = (zbbyqmnd)value;
            if( source.zevctntx == 0 )
                return result;

            zbbyqmnd lineBreak = null;
            zbbyqmnd pending = source.zbgugcse();
            // The increment sets pending to the match position, so the bytes starting there become
            // the next segment once spaces and tabs are skipped.
            for( ; ( lineBreak = pending.zbgugcsk( bbyqmos.zjpcvcwr(24350) ) ) != null; pending = lineBreak )
            {
                result.zrsheibs( pending, lineBreak - pending );
                pending = null;

                while( lineBreak.zevctntv == ( byte )32 || lineBreak.zevctntv == ( byte )9 )
                    lineBreak ++;

                if( lineBreak.zevctnts )
                    break;

                // A space run followed by CR or LF gets no separator, so whitespace before a line
                // break disappears.
                if( lineBreak.zevctntv == ( byte )13 )
                    continue;

                if( lineBreak.zevctntv == ( byte )10 )
                    continue;

                // A separator is appended only when real content follows the whitespace run.
                result.zrsheibl( bbyqmos.zjpcvcwr(21476) );
            }

            // pending is null after a break caused by zevctnts, so no tail is appended in that
            // case.
            if( pending != null )
                result.zrsheibr( pending );

            return result;
        }

        /// <summary>
        /// Replaces each CR, LF or CR LF pair with one stored string; for example, a CR b LF c CR
        /// LF d becomes a, b, c and d joined by that string.
        /// </summary>
        private static zbbyqmne NormalizeLineBreaks( byte[] data )
        {
            zbbyqmne result = new zbbyqmne( data.Length + 1024 );
            zbbyqmnd start = (zbbyqmnd)data;
            zbbyqmnd lineStart = start.zbgugcse();
            zbbyqmnd current = lineStart.zbgugcse();
            zbbyqmnd end = start + data.Length;

            while( current < end )
            {
                if( current.zevctntv != ( byte )13 && current.zevctntv != ( byte )10 )
                {
                    current ++;
                    continue;
                }

                result.zrsheibs( lineStart, current - lineStart );
                result.zrsheibl( bbyqmos.zjpcvcwr(24441) );
                lineStart = null;

                // A CR directly followed by LF is consumed as one break, while a lone CR or a lone
                // LF counts as a break on its own.
                if( current.zevctntv == ( byte )13 )
                {
                    current ++;
                    if( current.zevctntv == ( byte )10 )
                        current ++;
                }
                else
                {
                    current ++;
                }

                // When the data ends with a break, lineStart stays null and nothing is appended
                // after the loop.
                if( current >= end )
                    break;

                lineStart = current.zbgugcse();
            }

            if( lineStart != null )
                result.zrsheibr( lineStart );

            return result;
        }

        //compare key and replace orig header
        private static void AddHeader( ref ArrayList headers, string name, byte[] value )
        {
            // Matching entries shift by one: the first takes the new value, each later one the
            // previous match, and the last match is appended; with no match the new value is appended. Adding
            // A2 to [A1] gives [A2, A1].
            int count = headers.Count;
            // A match compares only the first key.Length bytes of each stored entry with the name
            // followed by a stored suffix.
            string key = name + bbyqmos.zjpcvcwr(24282);
            byte[] last = value;

            for( int i = 0; i < count; i ++ ){
                zbbyqmnd item = (zbbyqmnd)( headers[i] as byte[] );
                if( zbbyqmnd.zbgugcsw( item, key, key.Length ) == 0 ){
                    headers[i] = last;
                    last = item.zwtuonrq;
                }
            }

            headers.Add( last );
        }

        /// <summary>
        /// Canonicalizes the body and hashes it, writing the number of canonical bytes hashed into
        /// hashedLength. A length of -1 hashes everything; otherwise at most length bytes are
        /// hashed.
        /// </summary>
        public static string zxdolxbz( byte[] body, int length, string canonicalization, uint algorithm, ref int hashedLength )
        {
            Canonicalization mode = Canonicalization.Normalized;
            if( String.Compare( canonicalization, bbyqmos.zjpcvcwr(24170), true ) == 0 )
                mode = Canonicalization.Raw;

            string hash = "";
            zbbyqmnd source = (zbbyqmnd)body;

            source = source.zbgugcso();
            // An empty or null body, or a length of 0, returns a stored result chosen by the
            // algorithm, without hashing, and sets hashedLength to 0.
            if( source == null || length == 0 )
            {
                if( algorithm == zagdncno || algorithm == 0 )
                {
                    hash = bbyqmos.zjpcvcwr(24147);
                }
                else
                {
                    hash = bbyqmos.zjpcvcwr(22960);
                }
                hashedLength = 0;
                return hash;
            }

            zbbyqmne output = new zbbyqmne( source.zevctntx + 20 );
            bool whitespace = false;
            zbbyqmnd current = source.zbgugcse();
            int size = source.zevctntx;
            zbbyqmnd end = source.zbgugcse() + size;

            // Each run of spaces and tabs becomes one space, dropped before CR or LF; "a \t b  "
            // followed by CR LF becomes "a b" followed by CR LF, and whitespace at the very end is
            // dropped.
            if( mode == Canonicalization.Normalized )
            {
                //reduce white spaces to a single space
                for( ; current < end; ){
                    if( current.zevctntv != ( byte )9 && current.zevctntv != ( byte )32 ){
                        if( whitespace ){
                            whitespace = false;
                            if( current.zevctntv != ( byte )13 && current.zevctntv != ( byte )10 )
                            {
                                output.zrsheibt( ( byte )32 );
                            }
                        }

                        output.zrsheibt( current.zevctntv );
                    }
                    else{
                        whitespace = true;
                    }

                    current ++;
                }

                // size is updated to the collapsed length, so the line-break pass below reads only
                // the canonical bytes.
                body = new byte[output.zduobhqn + 1];
                System.Buffer.BlockCopy( output.zedqhohs, 0, body, 0, output.zduobhqn );
                size = output.zduobhqn;
            }
            else
            {
                body = source.zbgugcsa();
            }

            current = (zbbyqmnd)body;
            zbbyqmnd limit = current.zbgugcse() + size;
            zbbyqmnd lineStart = current.zbgugcse();
            output.zrsheibm();
            // Break markers gather here and are written out only when a non-break byte follows, so
            // trailing empty lines are removed.
            zbbyqmne pendingBreaks = new zbbyqmne();

            while( current < limit )
            {
                if( current.zevctntv == ( byte )13 || current.zevctntv == ( byte )10 )
                {
                    // The guard skips copying when a break directly follows another break.
                    if( lineStart != null && current - lineStart > 0 )
                        output.zrsheibs( lineStart, current - lineStart );

                    pendingBreaks.zrsheibl( bbyqmos.zjpcvcwr(22915) );
                    lineStart = null;

                    if( current.zevctntv == ( byte )13 )
                    {
                        current ++;

                        //eof?
                        if( current >= limit )
                            break;

                        if( current.zevctntv == ( byte )10 )
                            current ++;

                        //eof?
                        if( current >= limit )
                            break;
                    }
                    else
                    {
                        current ++;

                        //eof?
                        if( current >= limit )
                            break;
                    }

                    //empty lines are kept only when followed by content
                    if( current.zevctntv != ( byte )13 && current.zevctntv != ( byte )10 )
                    {
                        // The pending breaks are flushed, and lineStart restarts at the first
                        // content byte after them.
                        output.zrsheibv( pendingBreaks );
                        pendingBreaks.zrsheibm();
                        lineStart = current.zbgugcse();
                    }
                }
                else
                {
                    current ++;
                }
            }

            if( lineStart != null )
                output.zrsheibs( lineStart, current - lineStart );

            // A body that canonicalizes to nothing gets the same stored result as an empty body.
            if( output.zduobhqn == 0 )
            {
                if( algorithm == zagdncno || algorithm == 0 )
                {
                    hash = bbyqmos.zjpcvcwr(24147);
                }
                else
                {
                    hash = bbyqmos.zjpcvcwr(22960);
                }
                hashedLength = 0;
                return hash;
            }

            // Any pending breaks at the end become exactly one marker; a body that ends without a
            // break gets none.
            if( pendingBreaks.zduobhqn > 0 )
            {
                //append an ending line
                output.zrsheibl( bbyqmos.zjpcvcwr(22915) );
            }

            byte[] canonical = output.zrsheibn();

            // A cut between CR and LF is widened by one byte; for the canonical bytes "ab" CR LF
            // with length 3, hashedLength grows from 3 to 4.
            if( length != -1 ){
                hashedLength = length > canonical.Length ? canonical.Length : length;
                //one more
                if( canonical[hashedLength - 1] == ( byte )13 && hashedLength < canonical.Length && canonical[hashedLength] == ( byte )10 )
                {
                    hashedLength = hashedLength + 1;
                }
            }
            else{
                hashedLength = canonical.Length;
            }

            // Identifier zagdncno or 0 selects SHA-1; any other value selects SHA-256.
            if( algorithm == zagdncno || algorithm == 0 )
            {
                SHA1Managed sha1 = new SHA1Managed();
                hash = Convert.ToBase64String( sha1.ComputeHash( canonical, 0, hashedLength ) );
                sha1.Clear();
            }
            else
            {
                SHA256Managed sha256 = new SHA256Managed();
                hash = Convert.ToBase64String( sha256.ComputeHash( canonical, 0, hashedLength ) );
                sha256.Clear();
            }

            return hash;
        }

        /// <summary>
        /// Walks the header fields with zbbyqmon.zqqinqrt and keeps those whose names appear in
        /// names, ignoring case. Each kept name is added to signedHeaders, and the canonical fields
        /// are joined in the order AddHeader produces.
        /// </summary>
        public static zbbyqmne zxdolxca( zbbyqmnd header, string canonicalization, string[] names, ref string signedHeaders )
        {
            zbbyqmne result = new zbbyqmne( 2048 );

            Canonicalization mode = Canonicalization.Normalized;
            if( String.Compare( canonicalization, bbyqmos.zjpcvcwr(23248), true ) == 0 )
                mode = Canonicalization.Raw;

            ArrayList headers = new ArrayList();
            string name = "", value = "";
            int size = 0;

            //begin parsing the header fields
            for( ; zbbyqmon.zqqinqrt( header.zbgugcse(), ref name, ref value, 0, ref size ); )
            {
                // Each entry of names that matches is processed separately, so a name listed twice
                // adds the same field and its signedHeaders entry twice.
                int count = names.Length;
                for( int i = 0; i < count; i ++ ){
                    string key = names[i].ToLower();
                    if( String.Compare( names[i], name, true ) != 0 )
                        continue;

                    signedHeaders = signedHeaders + names[i];
                    signedHeaders = signedHeaders + bbyqmos.zjpcvcwr(23244);

                    // size covers the whole field as measured by the parser, so the copy starts at
                    // the current header position.
                    byte[] raw = new byte[size];
                    System.Buffer.BlockCopy( header.zevctntr, header.zevctntu, raw, 0, size );

                    if( mode == Canonicalization.Raw )
                    {
                        AddHeader( ref headers, key, raw );
                    }
                    else
                    {
                        // Normalized mode unfolds the field first and then rebuilds it as the
                        // lowercased name, a stored separator and the unfolded value.
                        zbbyqmne unfolded = zxdolxbv( raw );
                        zbbyqmne line = new zbbyqmne();
                        line.zrsheibl( key );
                        line.zrsheibl( bbyqmos.zjpcvcwr(23244) );
                        zbbyqmnd position = (zbbyqmnd)unfolded.zrsheibn();
                        // Skipping key.Length bytes relies on the field name having the same
                        // length as the matched entry in names.
                        position += key.Length;

                        //skip colon and white spaces after the name
                        while( position.zevctntv == ( byte )58 || position.zevctntv == ( byte )32 || position.zevctntv == ( byte )9 )
                            position ++;

                        unfolded = UnfoldValue( position.zbgugcsa() );
                        line.zrsheibv( unfolded );
                        AddHeader( ref headers, key, line.zrsheibn() );
                    }
                }

                //bypass this header field
                header += size;

                //end of header
                if( zbbyqmnd.zbgugcsw( header, bbyqmos.zjpcvcwr(23131), 2 ) == 0 )
                    break;
            }

            //update header now
            int total = headers.Count;
            // The kept fields are concatenated in list order before the line breaks are
            // normalized.
            result.zrsheibm();
            for( int i = 0; i < total; i ++ )
                result.zrsheibq( headers[i] as byte[] );
            headers.Clear();

            // Normalizing here makes every break in the joined fields the same before the final
            // stored strings are appended.
            result = NormalizeLineBreaks( result.zrsheibn() );
            result.zrsheibk( bbyqmos.zjpcvcwr(16676) );
            result.zrsheibl( bbyqmos.zjpcvcwr(23131) );

            return result;
        }
    }
}
