using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace EASendMail
{
    internal class OpenSSLRSAKey
    {
        public static void ModulePrint( RSAKeyInfo e )
        {
            Console.WriteLine( ( e.D != null ) ? "Has Private Key" : "Public Key" );

            Console.Write( "Modulus: {0}: {{", e.Modulus.Length );
            PrintBytes( e.Modulus );
            Console.WriteLine( "}\n" );

            Console.Write( "Exponent: {0}: {{", e.Exponent.Length );
            PrintBytes( e.Exponent );
            Console.WriteLine( "}\n" );

            // A public-only key stops here. A private key is assumed to have every CRT part set,
            // since each is read without a null check.
            if ( e.D == null || e.D.Length <= 0 )
                return;

            Console.Write( "D: {0}: {{", e.D.Length );
            PrintBytes( e.D );
            Console.WriteLine( "}\n" );

            Console.Write( "P: {0}: {{", e.P.Length );
            PrintBytes( e.P );
            Console.WriteLine( "}\n" );

            Console.Write( "Q: {0}: {{", e.Q.Length );
            PrintBytes( e.Q );
            Console.WriteLine( "}\n" );

            Console.Write( "DP: {0}: {{", e.DP.Length );
            PrintBytes( e.DP );
            Console.WriteLine( "}\n" );

            Console.Write( "DQ: {0}: {{", e.DQ.Length );
            PrintBytes( e.DQ );
            Console.WriteLine( "}\n" );

            Console.Write( "InverseQ: {0}: {{", e.InverseQ.Length );
            PrintBytes( e.InverseQ );
            Console.WriteLine( "}\n" );
        }

        /// <summary>
        /// Prints bytes as lowercase hex separated by single spaces, with no trailing space; an
        /// empty array prints nothing.
        /// </summary>
        private static void PrintBytes( byte[] b )
        {
            for( int i = 0; i < b.Length; i++ )
            {
                Console.Write( "0x{0:x2}", b[i] );
                if( i < ( b.Length - 1 ) )
                    Console.Write( " " );
            }
        }

        public static RSAKeyInfo PemRead( string pem )
        {
            // Null, empty input and an unrecognised label all raise InvalidDataException rather
            // than returning null.
            if ( string.IsNullOrEmpty(pem) )
                throw new InvalidDataException();
            string tmp = pem.Trim();
            // The header prefix is matched case-insensitively. The label is whatever sits between
            // "-----BEGIN " and the next "-----".
            if ( 0 == string.Compare( tmp, 0, "-----BEGIN ", 0, "-----BEGIN ".Length, true) )
            {
                tmp = tmp.Substring( "-----BEGIN ".Length );
                int index = tmp.IndexOf( "-----");
                if ( index == -1)
                    throw new InvalidDataException();
                string kind = tmp.Substring(0, index).Trim();
                tmp = tmp.Substring(index + "-----".Length).Trim();
                // Everything from the next "-----" on, normally the END line, is dropped. If no
                // END line is found, all remaining text is decoded.
                index = tmp.IndexOf( "-----");
                if ( index != -1 )
                {
                    tmp = tmp.Substring(0, index);
                }

                byte[] buf = Encoding.UTF8.GetBytes( tmp );
                byte[] decoded = Base64Codec.Decode(buf, 0, buf.Length);

                // Each label is compared as a prefix of the given length. "RSA PRIVATE KEY" does
                // not start with "PRIVATE KEY", so the two branches cannot both match.
                if ( 0 == string.Compare( kind, 0, "PRIVATE KEY", 0, "PRIVATE KEY".Length, true))
                    return ReadFromPrivateKEY( decoded );
                else if ( 0 == string.Compare( kind, 0, "RSA PRIVATE KEY", 0, "RSA PRIVATE KEY".Length, true))
                    return ReadFromRSAPrivateKey( decoded );
                else if ( 0 == string.Compare( kind, 0, "PUBLIC KEY", 0, "PUBLIC KEY".Length, true))
                    return ReadFromPublicKEY( decoded );
                else if ( 0 == string.Compare( kind, 0, "RSA PUBLIC KEY", 0, "RSA PUBLIC KEY".Length, true))
                    return ReadFromRSAPublicKEY( decoded );
                throw new InvalidDataException();
            }
            else
            {
                byte[] der;
                byte[] buf = Encoding.UTF8.GetBytes( tmp );
                der = Base64Codec.Decode(buf, 0, buf.Length);

                int der_len = der.Length;

                // Without a PEM header the format is guessed from the decoded byte count alone:
                // each set of ranges sends the data to one reader, and any length outside every
                // range throws.
                if( der_len >= 604 && der_len <= 611 ||
                    der_len >= 1187 && der_len <= 1194 ||
                    der_len >= 2344 && der_len <= 2351 )
                    return ReadFromRSAPrivateKey ( der );
                else if( der_len >= 139 && der_len <= 140 ||
                    der_len >= 269 && der_len <= 270 ||
                    der_len >= 525 && der_len <= 526 )
                    return ReadFromRSAPublicKEY ( der );
                else if( der_len >= 630 && der_len <= 637 ||
                    der_len >= 1213 && der_len <= 1220 ||
                    der_len >= 2370 && der_len <= 2377 )
                    return ReadFromPrivateKEY ( der );
                else if( der_len >= 161 && der_len <= 162 ||
                    der_len >= 293 && der_len <= 294 ||
                    der_len >= 549 && der_len <= 550 )
                    return ReadFromPublicKEY ( der );
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// The index offsets assume UnDer yields integers in document order. Here the key values
        /// start at element 2, after the leading entries. The count check makes short or malformed
        /// input throw rather than index out of range.
        /// </summary>
        public static RSAKeyInfo ReadFromPrivateKEY(byte[] in_buf)
        {
            UnDer der = new UnDer();
            der.add(in_buf, 10);
            if (der.elements.Count < 10)
                throw new InvalidDataException();
            return new RSAKeyInfo()
            {
                Modulus = der.elements[2],
                Exponent = der.elements[3],
                D = der.elements[4],
                P = der.elements[5],
                Q = der.elements[6],
                DP = der.elements[7],
                DQ = der.elements[8],
                InverseQ = der.elements[9]
            };
        }

        /// <summary>
        /// Only the first two integers are read, modulus then exponent, so D stays null and the key
        /// reports as public only.
        /// </summary>
        public static RSAKeyInfo ReadFromPublicKEY(byte[] in_buf)
        {
            UnDer der = new UnDer();
            der.add(in_buf, 2);
            if (der.elements.Count < 2)
                throw new InvalidDataException();
            return new RSAKeyInfo()
            {
                Modulus = der.elements[0],
                Exponent = der.elements[1]
            };
        }

        /// <summary>
        /// Same layout as ReadFromPrivateKEY shifted down by one: the modulus is element 1, after
        /// the version.
        /// </summary>
        public static RSAKeyInfo ReadFromRSAPrivateKey(byte[] in_buf)
        {
            UnDer der = new UnDer();
            der.add(in_buf, 9);
            if (der.elements.Count < 9)
                throw new InvalidDataException();
            return new RSAKeyInfo()
            {
                Modulus = der.elements[1],
                Exponent = der.elements[2],
                D = der.elements[3],
                P = der.elements[4],
                Q = der.elements[5],
                DP = der.elements[6],
                DQ = der.elements[7],
                InverseQ = der.elements[8]
            };
        }

        public static RSAKeyInfo ReadFromRSAPublicKEY(byte[] in_buf)
        {
            UnDer der = new UnDer();
            der.add(in_buf, 2);
            if (der.elements.Count < 2)
                throw new InvalidDataException();
            return new RSAKeyInfo()
            {
                Modulus = der.elements[0],
                Exponent = der.elements[1]
            };
        }

        public static byte[] ToPrivateKey(RSAKeyInfo key)
        {
            return RSAKeyDerEncoder.EncodePrivateKey( key );
        }

        public static byte[] ToPublicKey(RSAKeyInfo key)
        {
            return RSAKeyDerEncoder.EncodePublicKey( key );
        }

        public static byte[] ToRSAPrivateKey(RSAKeyInfo key)
        {
            return RSAKeyDerEncoder.EncodeRSAPrivateKey( key );
        }

        public static byte[] ToRSAPublicKey(RSAKeyInfo key)
        {
            return RSAKeyDerEncoder.EncodePublicKey( key );
        }

        /// <summary>
        /// Builds a private key blob from every part of the key, so P, Q, DP, DQ, InverseQ and D
        /// must all be non-null or BlockCopy throws.
        /// </summary>
        public static byte[] ToPrivateKeyBlob(RSAKeyInfo key)
        {
            BlobHeader header = new BlobHeader();
            header.bType = 7;
            header.bVersion = 2;
            header.reserved = 0;
            header.aiKeyAlg = 0xA400;

            RsaPubKey rsaPubKey = new RsaPubKey();
            rsaPubKey.magic = 0x32415352;
            // bitlen comes from the byte length of Modulus, so 128 bytes gives 1024. Any leading
            // zero byte left on Modulus is counted too.
            rsaPubKey.bitlen = ( uint )( key.Modulus.Length * 8 );
            rsaPubKey.pubexp = BignumFromArray( key.Exponent );

            byte[] headerBytes = MarshalObject( header );
            byte[] pubKeyBytes = MarshalObject( rsaPubKey );

            byte[] Modulus = new byte[ key.Modulus.Length ];
            Buffer.BlockCopy( key.Modulus, 0, Modulus, 0, Modulus.Length );
            byte[] P = ToFixedWidth( key.P, Modulus.Length / 2 );
            byte[] Q = ToFixedWidth( key.Q, Modulus.Length / 2 );
            byte[] DP = ToFixedWidth( key.DP, Modulus.Length / 2 );
            byte[] DQ = ToFixedWidth( key.DQ, Modulus.Length / 2 );
            byte[] IQ = ToFixedWidth( key.InverseQ, Modulus.Length / 2 );
            byte[] D = ToFixedWidth( key.D, Modulus.Length );

            // Key parts are held most significant byte first, and the blob stores them reversed.
            // The reversal runs on the copies above, so the caller's RSAKeyInfo arrays are left
            // unchanged.
            if( BitConverter.IsLittleEndian )
            {
                Array.Reverse( Modulus );
                Array.Reverse( P );
                Array.Reverse( Q );
                Array.Reverse( DP );
                Array.Reverse( DQ );
                Array.Reverse( IQ );
                Array.Reverse( D );
            }

            // The blob is the header, then the public key struct, then Modulus, P, Q, DP, DQ,
            // InverseQ and D in this fixed order. Readers of the blob rely on that order and on
            // each part's length, so none may be moved.
            byte[] S = new byte[ headerBytes.Length + pubKeyBytes.Length + Modulus.Length + P.Length + Q.Length + DP.Length + DQ.Length + IQ.Length + D.Length ];
            int OffSet = 0;

            Buffer.BlockCopy( headerBytes, 0, S, OffSet, headerBytes.Length );
            OffSet += headerBytes.Length;
            Buffer.BlockCopy( pubKeyBytes, 0, S, OffSet, pubKeyBytes.Length );
            OffSet += pubKeyBytes.Length;
            Buffer.BlockCopy( Modulus, 0, S, OffSet, Modulus.Length );
            OffSet += Modulus.Length;
            Buffer.BlockCopy( P, 0, S, OffSet, P.Length );
            OffSet += P.Length;
            Buffer.BlockCopy( Q, 0, S, OffSet, Q.Length );
            OffSet += Q.Length;
            Buffer.BlockCopy( DP, 0, S, OffSet, DP.Length );
            OffSet += DP.Length;
            Buffer.BlockCopy( DQ, 0, S, OffSet, DQ.Length );
            OffSet += DQ.Length;
            Buffer.BlockCopy( IQ, 0, S, OffSet, IQ.Length );
            OffSet += IQ.Length;
            Buffer.BlockCopy( D, 0, S, OffSet, D.Length );

            return S;
        }

        /// <summary>
        /// Builds a public key blob: the header, the public key struct and the modulus only.
        /// </summary>
        public static byte[] ToPublicKeyBlob(RSAKeyInfo key)
        {
            BlobHeader header = new BlobHeader();
            header.bType = 6;
            header.bVersion = 2;
            header.reserved = 0;
            header.aiKeyAlg = 0xA400;

            RsaPubKey rsaPubKey = new RsaPubKey();
            rsaPubKey.magic = 0x31415352;
            rsaPubKey.bitlen = ( uint )( key.Modulus.Length * 8 );
            rsaPubKey.pubexp = BignumFromArray( key.Exponent );

            byte[] headerBytes = MarshalObject( header );
            byte[] pubKeyBytes = MarshalObject( rsaPubKey );

            byte[] Modulus = new byte[ key.Modulus.Length ];
            Buffer.BlockCopy( key.Modulus, 0, Modulus, 0, Modulus.Length );

            if( BitConverter.IsLittleEndian )
            {
                Array.Reverse( Modulus );
            }

            // The size uses key.Modulus.Length, which equals the reversed copy's length, so the
            // modulus fills the tail exactly.
            byte[] s = new byte[ headerBytes.Length + pubKeyBytes.Length + key.Modulus.Length ];
            int OffSet = 0;

            Buffer.BlockCopy( headerBytes, 0, s, OffSet, headerBytes.Length );
            OffSet += headerBytes.Length;
            Buffer.BlockCopy( pubKeyBytes, 0, s, OffSet, pubKeyBytes.Length );
            OffSet += pubKeyBytes.Length;
            Buffer.BlockCopy( Modulus, 0, s, OffSet, Modulus.Length );

            return s;
        }

        /// <summary>
        /// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
        /// </summary>
        private static byte[] ToFixedWidth( byte[] data, int width )
        {
            byte[] result = new byte[ width ];
            int count = Math.Min( data.Length, width );
            Buffer.BlockCopy( data, data.Length - count, result, width - count, count );
            return result;
        }

        #region Function BignumFromArray

        /// <summary>
        /// Packs the exponent into a uint for the blob header. On little-endian hosts the last byte
        /// is least significant, so {0x01, 0x00, 0x01} gives 0x010001 = 65537. That loop walks
        /// every byte, while the other branch reads at most the first four.
        /// </summary>
        private static uint BignumFromArray(byte[] bin)
        {
            int multiplier = 0;
            int result = 0;
            if (BitConverter.IsLittleEndian)
            {
                for ( int ec = bin.Length - 1; ec >= 0; ec--)
                {
                    result += bin[ec] << multiplier;
                    multiplier += 8;
                }
            }
            else
            {
                for ( int pass = 0; pass < 4 && pass < bin.Length; pass++)
                {
                    result += bin[pass] << multiplier;
                    multiplier += 8;
                }
            }

            return (uint)result;
        }

        #endregion

        #region Function MarshalObject

        /// <summary>
        /// Copies the struct's unmanaged layout. Its size comes from Marshal.SizeOf and its byte
        /// order from the field order, so reordering the fields of BlobHeader or RsaPubKey changes
        /// the output.
        /// </summary>
        private static byte[] MarshalObject(object Object_Value)
        {
            byte[] S = new byte[Marshal.SizeOf(Object_Value)];
            IntPtr ptr = Marshal.AllocHGlobal(S.Length);
            Marshal.StructureToPtr(Object_Value, ptr, true);
            Marshal.Copy(ptr, S, 0, S.Length);
            Marshal.FreeHGlobal(ptr);
            return S;
        }

        #endregion

        /// <summary>
        /// The field order is the blob layout: 1 + 1 + 2 + 4 = 8 bytes.
        /// </summary>
        private struct BlobHeader
        {
            public byte bType;
            public byte bVersion;
            public ushort reserved;
            public uint aiKeyAlg;
        }

        /// <summary>
        /// Three uints in this order give the 12 bytes that follow BlobHeader.
        /// </summary>
        private struct RsaPubKey
        {
            public uint magic;
            public uint bitlen;
            public uint pubexp;
        }
    }
}
