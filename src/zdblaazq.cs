/*
 * Canonicalizes a message body and selected header fields under Simple or Relaxed rules, hashes
 * the body with SHA-1 or SHA-256, and signs data through a native provider tied to a certificate
 * context. The static method zhqrkhhz builds and hashes the canonical body. The static method
 * zhqrkhia builds the canonical header block with the help of zhqrkhhv, UnfoldHeader,
 * AddHeaderEntry and NormalizeLineBreaks. The instance methods share providerHandle, hashHandle
 * and keySpec. zhqrkhic must run first to acquire the provider and create the hash; zhqrkhid then
 * feeds data any number of times, zhqrkhie returns the Base64 signature, and zhqrkhib releases
 * both handles.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

/// <summary>
/// Each instance wraps one certificate context and owns the provider and hash handles below, which
/// zhqrkhib frees and zhqrkhic replaces.
/// </summary>
internal sealed class zdblaazq
{
    /// <summary>
    /// Scans source one key 22321 separator at a time. Each segment before a match is copied with
    /// the key 26881 string appended, and the CR/LF run after the match is skipped. A line that
    /// opens with a blank adds the key 26991 string and loses its leading blanks. Scanning then
    /// resumes at the next other character.
    /// </summary>
    public static zdblaazf zhqrkhhv( byte[] source )
    {
        zdblaaze found = null, cursor = null;
        zdblaazf result = new zdblaazf( source.Length + 1 );
        zdblaazf line;

        cursor = ( zdblaaze )source;

        while( ( found = cursor.zddojasv( dblabat.zxaaqwex( 22321 ) ) ) != null )
        {
            line = new zdblaazf();
            line.zwiaixeq( cursor, ( int )( found - cursor ) );
            line.zwiaixei( dblabat.zxaaqwex( 26881 ) );
            result.zwiaixet( line );

            // skip the line breaks
            while( found.zuujpxii == '\r' || found.zuujpxii == '\n' ) found++;
            // Input that ends right after the breaks sets cursor to null, so the tail append after
            // the loop is skipped.
            if( found.zuujpxif )
            {
                cursor = null;
                break;
            }

            // if line starts with space or tab
            if( found.zuujpxii == ' ' || found.zuujpxii == '\t' )
            {
                found++;
                result.zwiaixej( dblabat.zxaaqwex( 26991 ) );
            }

            if( found.zuujpxif )
            {
                cursor = null;
                break;
            }

            // skip leading space or tab
            while( found.zuujpxii == ' ' || found.zuujpxii == '\t' ) found++;

            if( found.zuujpxif )
            {
                cursor = null;
                break;
            }

            // The next search starts from the first non-blank character of the following line.
            cursor = found.zddojasp();
        }

        // Text after the last separator has not been copied yet. A null cursor means the input
        // ended inside a break or blank run, so there is no tail.
        if( cursor != null ) result.zwiaixep( cursor );

        // Both trailing key 22321 strings are added unconditionally, even when source held no
        // separator.
        result.zwiaixei( dblabat.zxaaqwex( 22321 ) );
        result.zwiaixej( dblabat.zxaaqwex( 22321 ) );
        return result;
    }

    /// <summary>
    /// Returns an empty buffer for empty input. Otherwise it copies each segment before a key 20758
    /// match and skips the blanks after it. The key 22353 string is inserted only when the next
    /// character is neither CR nor LF, so a break followed by another break adds nothing.
    /// </summary>
    private static zdblaazf UnfoldHeader( byte[] source )
    {
        zdblaazf result = new zdblaazf();
        zdblaaze text = ( zdblaaze )source;

        if( text.zuujpxik == 0 ) return result;

        zdblaaze found = null;
        zdblaaze cursor = text.zddojasp();

        for( ; ( found = cursor.zddojasv( dblabat.zxaaqwex( 20758 ) ) ) != null; cursor = found )
        {
            result.zwiaixeq( cursor, ( int )( found - cursor ) );
            // Clearing cursor means a break at the end leaves no tail for the final append. The
            // loop increment then sets cursor to found, which is already past the blanks.
            cursor = null;

            while( found.zuujpxii == ' ' || found.zuujpxii == '\t' ) found++;
            if( found.zuujpxif ) break;

            // another line break follows, nothing to join
            if( found.zuujpxii == '\r' || found.zuujpxii == '\n' ) continue;

            result.zwiaixej( dblabat.zxaaqwex( 22353 ) );
        }

        if( cursor != null ) result.zwiaixep( cursor );
        return result;
    }

    /// <summary>
    /// Rewrites every line ending (CR LF, a lone CR or a lone LF) as the key 24416 string. Example:
    /// a CR LF b LF c gives a, break, b, break, c, and the unterminated c is appended after the
    /// loop; LF CR counts as two endings.
    /// </summary>
    private static zdblaazf NormalizeLineBreaks( byte[] source )
    {
        zdblaazf result = new zdblaazf( source.Length + 1024 );
        zdblaaze start = ( zdblaaze )source;
        zdblaaze lineStart = start.zddojasp();
        zdblaaze current = lineStart.zddojasp();
        zdblaaze end = start + source.Length;

        while( current < end )
        {
            if( current.zuujpxii != '\r' && current.zuujpxii != '\n' )
            {
                current++;
                continue;
            }

            // line end
            result.zwiaixeq( lineStart, ( int )( current - lineStart ) );
            result.zwiaixej( dblabat.zxaaqwex( 24416 ) );
            lineStart = null;

            if( current.zuujpxii == '\r' )
            {
                current++;
                if( current.zuujpxii == '\n' ) current++;
            }
            else
            {
                current++;
            }

            // A final line ending leaves lineStart null, so nothing more is appended.
            if( current >= end ) break;
            lineStart = current.zddojasp();
        }

        // fill the remaining buffer
        if( lineStart != null ) result.zwiaixep( lineStart );
        return result;
    }

    /// <summary>
    /// An entry matches when it starts with name followed by the key 24397 string. Example: entries
    /// [x1, y, x2] plus a new x3 give [x3, y, x1, x2]. x3 takes slot 0, x1 moves to slot 2, and x2
    /// is appended.
    /// </summary>
    private static void AddHeaderEntry( ref ArrayList entries, string name, byte[] entry )
    {
        int count = entries.Count;
        string prefix = name;
        prefix += dblabat.zxaaqwex( 24397 );
        byte[] pending = entry;
        zdblaaze existing;

        for( int i = 0; i < count; i++ )
        {
            // Entries are held as byte arrays, so each one is reread through the zdblaaze cast
            // before comparing.
            existing = ( zdblaaze )( entries[i] as byte[] );
            if( zdblaaze.zddojath( existing, prefix, prefix.Length ) == 0 )
            {
                // A later header with the same name takes the slot of the earlier one and each
                // earlier value moves down to the next matching slot; after the loop the new entry
                // is added, or the last displaced one if a match was found.
                entries[i] = pending;
                pending = existing.zaeplhqq;
            }
        }

        entries.Add( pending );
    }

    /// <summary>
    /// Mode is Simple only when canonicalization equals the key 22703 string ignoring case; any
    /// other value gives Relaxed. length is the number of canonical bytes to hash, or -1 for all of
    /// them. The number actually hashed comes back through hashedLength.
    /// </summary>
    public static string zhqrkhhz( byte[] body, int length, string canonicalization, uint algorithm, ref int hashedLength )
    {
        bool inWhitespace;
        zdblaaze current;
        int size;
        zdblaaze bodyEnd, end, lineStart;
        zdblaazf pendingBreaks;
        byte[] canonical;

        Canonicalization mode = Canonicalization.Relaxed;
        if( String.Compare( canonicalization, dblabat.zxaaqwex( 22703 ), true ) == 0 )
            mode = Canonicalization.Simple;

        string hash = "";
        zdblaaze text = ( zdblaaze )body;
        text = text.zddojasz();
        // An empty body or a zero length skips canonicalization. It returns the key 22659 string
        // for the SHA-1 choice or the key 22727 string otherwise, with hashedLength 0.
        if( text == null || length == 0 )
        {
            if( algorithm == zkxmtdsm || algorithm == 0 ) hash = dblabat.zxaaqwex( 22659 );
            else hash = dblabat.zxaaqwex( 22727 );
            hashedLength = 0;
            return hash;
        }

        zdblaazf output = new zdblaazf( text.zuujpxik + 20 );
        inWhitespace = false;
        current = text.zddojasp();
        size = text.zuujpxik;
        bodyEnd = text.zddojasp() + size;

        if( mode != Canonicalization.Relaxed )
        {
            body = text.zddojasl();
        }
        else
        {
            // reduce runs of whitespace to a single space
            while( current < bodyEnd )
            {
                if( current.zuujpxii != '\t' && current.zuujpxii != ' ' )
                {
                    if( inWhitespace )
                    {
                        inWhitespace = false;
                        if( current.zuujpxii != '\r' && current.zuujpxii != '\n' )
                            output.zwiaixer( 32 );
                    }
                    output.zwiaixer( current.zuujpxii );
                }
                else
                {
                    inWhitespace = true;
                }
                current++;
            }

            // The array is one byte longer than the data, while size keeps the real length, so the
            // scan below stops at size.
            body = new byte[output.zslowmuh + 1];
            Buffer.BlockCopy( output.zbvdqupk, 0, body, 0, output.zslowmuh );
            size = output.zslowmuh;
        }

        current = ( zdblaaze )body;
        end = current.zddojasp() + size;
        lineStart = current.zddojasp();
        output.zwiaixek();
        pendingBreaks = new zdblaazf();

        // drop empty lines at the end of the body
        while( current < end )
        {
            // Each ending is recorded in pendingBreaks as the key 22555 string instead of being
            // written. The pending breaks are flushed only when a non-break byte follows, so
            // endings at the very end never reach output.
            if( current.zuujpxii == '\r' || current.zuujpxii == '\n' )
            {
                if( lineStart != null && current - lineStart > 0 )
                    output.zwiaixeq( lineStart, ( int )( current - lineStart ) );

                pendingBreaks.zwiaixej( dblabat.zxaaqwex( 22555 ) );
                lineStart = null;

                if( current.zuujpxii == '\r' )
                {
                    current++;
                    // Reaching the end right after a break leaves lineStart null and the break
                    // still pending.
                    if( current >= end ) break;

                    if( current.zuujpxii == '\n' )
                        current++;

                    if( current >= end ) break;
                }
                else
                {
                    current++;
                    if( current >= end ) break;
                }

                // content follows, keep the collected line breaks
                if( current.zuujpxii != '\r' && current.zuujpxii != '\n' )
                {
                    output.zwiaixet( pendingBreaks );
                    pendingBreaks.zwiaixek();
                    lineStart = current.zddojasp();
                }
            }
            else
            {
                current++;
            }
        }

        // A last line without an ending is copied here; after a final break, lineStart is null.
        if( lineStart != null ) output.zwiaixeq( lineStart, ( int )( current - lineStart ) );

        // A body of only line endings, or in Relaxed mode only blanks and endings, canonicalizes
        // to nothing and is treated like an empty body.
        if( output.zslowmuh == 0 )
        {
            if( algorithm == zkxmtdsm || algorithm == 0 ) hash = dblabat.zxaaqwex( 22659 );
            else hash = dblabat.zxaaqwex( 22727 );
            hashedLength = 0;
            return hash;
        }

        // A single break is restored if any endings followed the last line. Example: a CR LF CR LF
        // leaves two pending breaks but outputs a plus one key 22555 string.
        if( pendingBreaks.zslowmuh > 0 ) output.zwiaixej( dblabat.zxaaqwex( 22555 ) );
        canonical = output.zwiaixel();

        // A given length is capped at the canonical size, and a cut between CR and LF takes the LF
        // as well. Example: a, b, CR, LF with length 3 ends at CR, so hashedLength becomes 4.
        if( length != -1 )
        {
            hashedLength = length > canonical.Length ? canonical.Length : length;
            if( canonical[hashedLength - 1] == '\r' &&
                hashedLength < canonical.Length && canonical[hashedLength] == '\n' )
                hashedLength++;
        }
        else hashedLength = canonical.Length;

        // zkxmtdsm or 0 selects SHA-1 and every other value selects SHA-256; either way, only the
        // first hashedLength bytes are hashed.
        if( algorithm == zkxmtdsm || algorithm == 0 )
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
    /// Walks the header fields through zdblabao.zuesdpeb and keeps each field whose name matches an
    /// entry of names, ignoring case. Every match appends that entry and the key 23362 string to
    /// signedNames, so the order follows the header, and a name listed twice is added twice.
    /// </summary>
    public static zdblaazf zhqrkhia( zdblaaze header, string canonicalization, string[] names, ref string signedNames )
    {
        byte[] raw = null;
        zdblaazf entry = null;
        zdblaaze value = null;
        zdblaazf unfolded;
        zdblaazf result = new zdblaazf( 2048 );

        Canonicalization mode = Canonicalization.Relaxed;
        if( String.Compare( canonicalization, dblabat.zxaaqwex( 23298 ), true ) == 0 )
            mode = Canonicalization.Simple;

        ArrayList entries = new ArrayList();

        string name = "";
        string content = "";
        int size = 0;
        int i, n;

        while( zdblabao.zuesdpeb( header.zddojasp(), ref name, ref content, 0, ref size ) )
        {
            // only collect needed headers
            for( i = 0; i < names.Length; i++ )
            {
                string lowerName = names[i].ToLower();

                if( String.Compare( names[i], name, true ) == 0 )
                {
                    signedNames = signedNames + names[i];
                    signedNames = signedNames + dblabat.zxaaqwex( 23362 );

                    raw = new byte[size];
                    Buffer.BlockCopy( header.zuujpxie, header.zuujpxih, raw, 0, size );

                    if( mode == Canonicalization.Simple )
                    {
                        AddHeaderEntry( ref entries, lowerName, raw );
                    }
                    else
                    {
                        // Relaxed rebuilds the field as the lowercased name, the key 23362 string,
                        // and the value. The value has the name, colon and blanks stripped, and
                        // its folding removed by zhqrkhhv and then UnfoldHeader.
                        unfolded = zhqrkhhv( raw );
                        entry = new zdblaazf();
                        entry.zwiaixej( lowerName );
                        entry.zwiaixej( dblabat.zxaaqwex( 23362 ) );
                        value = ( zdblaaze )unfolded.zwiaixel();
                        // Skipping lowerName.Length bytes works because the field matched that
                        // name ignoring case.
                        value += lowerName.Length;

                        // skip the colon and blanks after the name
                        while( value.zuujpxii == ':' || value.zuujpxii == ' ' || value.zuujpxii == '\t' ) value++;

                        // decode folding
                        unfolded = UnfoldHeader( value.zddojasl() );
                        entry.zwiaixet( unfolded );
                        AddHeaderEntry( ref entries, lowerName, entry.zwiaixel() );
                    }
                }
            }

            // point to the next entry
            header += size;

            // end of the header?
            if( zdblaaze.zddojath( header, dblabat.zxaaqwex( 17558 ), 2 ) == 0 )
                break;
        }

        /* append in order */
        n = entries.Count;
        // Entries are joined in the order AddHeaderEntry left them. Every ending is then
        // normalized, and the key 17561 and 17558 strings are appended.
        result.zwiaixek();
        for( i = 0; i < n; i++ )
        {
            raw = entries[i] as byte[];
            result.zwiaixeo( raw );
        }
        entries.Clear();

        result = NormalizeLineBreaks( result.zwiaixel() );
        result.zwiaixei( dblabat.zxaaqwex( 17561 ) );
        result.zwiaixej( dblabat.zxaaqwex( 17558 ) );

        return result;
    }
    
    /// <summary>
    /// Only stores the context; no provider is acquired until zhqrkhic runs.
    /// </summary>
    internal zdblaazq( IntPtr context )
    {
        certificateContext = context;
    }
    
    /// <summary>
    /// Frees the hash before the provider and zeroes each handle, so calling it again does nothing.
    /// </summary>
    public void zhqrkhib()
    {
        if( hashHandle != IntPtr.Zero )
        {
            zdblaazl.zuylkqqf( hashHandle );
            hashHandle = IntPtr.Zero;
        }  

        if( providerHandle != IntPtr.Zero )
        {
            zdblaazl.zuylkqqa( providerHandle, 0 );
            providerHandle = IntPtr.Zero;
        } 
    }
    
    /// <summary>
    /// Releases any earlier provider and acquires the one for certificateContext, passing keySpec
    /// by reference. For zkxmtdsn, the key is exported and imported into the key 17464 container,
    /// whose provider then replaces providerHandle. Any earlier hash is destroyed and a new one is
    /// created for algorithm; each native failure throws Win32Exception.
    /// </summary>
    public void zhqrkhic( uint algorithm )
    {
        uint providerType, newKeySet, verifyContext;
        IntPtr importProvider;

        /* release resources */  
        if( providerHandle != IntPtr.Zero )
        {
            zdblaazl.zuylkqqa( providerHandle, 0 );
            providerHandle = IntPtr.Zero;
        } 

        if( zdblaazl.zuylkqps( certificateContext, 0, IntPtr.Zero, ref providerHandle, ref keySpec, IntPtr.Zero ) == false )
            throw new System.ComponentModel.Win32Exception( zdblaazl.zuylkqpk() );  

        if( algorithm == zkxmtdsn )
        {
            /* deal with PRIVATEKEYBLOB */
            UIntPtr userKey = UIntPtr.Zero;
            if( zdblaazl.zuylkqqj( providerHandle, keySpec, ref userKey ) == false )
                throw new System.ComponentModel.Win32Exception();

            byte[] keyBlob = null;
            uint blobLength = 0;
            // The first call, with a null buffer, only reports blobLength; the second call fills
            // an array of that size.
            if( zdblaazl.zuylkqqk( userKey, UIntPtr.Zero, zdblaazl.zofpbxag, 0, keyBlob, ref blobLength ) == false )
                throw new System.ComponentModel.Win32Exception();

            keyBlob = new byte[( int )blobLength]; 
            if( zdblaazl.zuylkqqk( userKey, UIntPtr.Zero, zdblaazl.zofpbxag, 0u, keyBlob, ref blobLength ) == false )
                throw new System.ComponentModel.Win32Exception();

            string container = dblabat.zxaaqwex( 17464 );

            providerType = 24;
            newKeySet = 8;
            verifyContext = 0xf0000000; 
      
            importProvider = IntPtr.Zero;
            // The container is opened first, and only if that fails is it created with newKeySet
            // added to the flags.
            if( !zdblaazl.zuylkqql( ref importProvider, null, container, providerType, verifyContext ) )
            {
                /* first time to initialize a new container */
                if( zdblaazl.zuylkqql( ref importProvider, null, container, providerType, verifyContext | newKeySet ) == false )
                { 
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            UIntPtr importedKey = UIntPtr.Zero;
            if( zdblaazl.zuylkqqi( importProvider, keyBlob, blobLength, UIntPtr.Zero, 0u, ref importedKey ) == false )
            {
                throw new System.ComponentModel.Win32Exception();
            }

            /* always free */
            zdblaazl.zuylkqqh( importedKey );
           
            /* release the resource */
            zdblaazl.zuylkqqh( userKey );
            if( providerHandle != IntPtr.Zero )
            {
                zdblaazl.zuylkqqa( providerHandle, 0 );
                providerHandle = IntPtr.Zero;
            }

            providerHandle = importProvider;
        }

        if( hashHandle != IntPtr.Zero )
        {
            zdblaazl.zuylkqqf( hashHandle );
            hashHandle = IntPtr.Zero;
        }


        if( zdblaazl.zuylkqqb( providerHandle, algorithm, IntPtr.Zero, 0, ref hashHandle ) == false )
            throw new System.ComponentModel.Win32Exception( zdblaazl.zuylkqpk() ); 
    } 

    /// <summary>
    /// Copies count bytes from data, starting at offset, into native memory and adds them to
    /// hashHandle; a count of 0 returns at once. The error code is read before the buffer is freed,
    /// so the exception reports the hash call's error.
    /// </summary>
    public void zhqrkhid( byte[] data, int offset, int count )
    {
        if( count == 0 ) return;

        IntPtr buffer = IntPtr.Zero;

        buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal( count + 1 );
        System.Runtime.InteropServices.Marshal.Copy( data, offset, buffer, count );

        bool hashed = zdblaazl.zuylkqqc( hashHandle, buffer, ( uint )count, 0 );
        int error = zdblaazl.zuylkqpk();

        System.Runtime.InteropServices.Marshal.FreeHGlobal( buffer );
        buffer = IntPtr.Zero;

        if( hashed == false )
            throw new System.ComponentModel.Win32Exception( error );
    }

    /// <summary>
    /// Asks for the signature size with a null buffer, then signs with keySpec into a native buffer
    /// of that size. The bytes are reversed before Base64 encoding; for example, 01 02 03 becomes
    /// 03 02 01.
    /// </summary>
    public string zhqrkhie()
    {
        byte[] signature = null;
        
        uint length = 0;
        if( zdblaazl.zuylkqqe( hashHandle, keySpec, IntPtr.Zero, 0, IntPtr.Zero, ref length ) == false )
        {
            throw new System.ComponentModel.Win32Exception( zdblaazl.zuylkqpk() );
        }

        IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal( ( int )length + 1 );
        if( zdblaazl.zuylkqqe( hashHandle, keySpec, IntPtr.Zero, 0, buffer, ref length ) == false )
        {
            int error = zdblaazl.zuylkqpk();
            System.Runtime.InteropServices.Marshal.FreeHGlobal( buffer );
            buffer = IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception( error );
        }

        /* CryptoAPI is littleendian */
        byte[] raw = new byte[length];
        System.Runtime.InteropServices.Marshal.Copy( buffer, raw, 0, ( int )length );

        System.Runtime.InteropServices.Marshal.FreeHGlobal( buffer );
        buffer = IntPtr.Zero;

        signature = new byte[length];
        for( int i = 0; i < length; i++ )
        {
            signature[i] = raw[length-1-i];
        }

        return Convert.ToBase64String( signature );
    }

    private IntPtr certificateContext = IntPtr.Zero;
    private IntPtr providerHandle = IntPtr.Zero;
    private IntPtr hashHandle = IntPtr.Zero; 
    /// <summary>
    /// keySpec starts at 0x2 and is passed by reference when the provider is acquired, so zhqrkhie
    /// signs with whatever value was set there.
    /// </summary>
    private uint keySpec = 0x2;
    /// <summary>
    /// In zhqrkhhz, zkxmtdsm or zero selects SHA-1. zkxmtdsn makes zhqrkhic re-import the key
    /// before creating the hash.
    /// </summary>
    public static readonly uint zkxmtdsm = 0x00008004;
    public static readonly uint zkxmtdsn = 0x0000800C;
    private enum Canonicalization {Simple, Relaxed};
}
