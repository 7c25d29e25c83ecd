/*
 * Converts RSA key material between text input, the zkfkkeri field set and byte blobs. ParseKey
 * turns a string into bytes through zkfkkeqs.zacfiduu and picks one of four Parse* methods, either
 * by a scheme name that follows a fixed prefix or, without that prefix, by the byte count. Each
 * Parse* method reads a list of values through zkfkkere and copies them into zkfkkeri fields by
 * position. ToPrivateKeyBlob and ToPublicKeyBlob go the other way, packing two marshalled header
 * structs and the key values into one array; EncodeVariantA–D hand off to zkfkkerf, and DumpKey
 * prints the fields. All methods are static and the class keeps no state.
 */
using System;
using System.IO;
using System.Text;

namespace acrfkebe
{
    internal class RsaKeyConverter
    {
        /// <summary>
        /// Writes each field as its length and then its bytes, one field per line. The opening
        /// line's text depends on whether zdmjtrfe is null. The six fields from zdmjtrfe onward are
        /// printed only when zdmjtrfe is non-null and non-empty, so a key with just zdmjtrfc and
        /// zdmjtrfd set shows two fields.
        /// </summary>
        public static void DumpKey(zkfkkeri key)
        {
            Console.WriteLine(key.zdmjtrfe != null ? kfkkeru.zkqothuf(35981) : kfkkeru.zkqothuf(33644));
            // Console.Write treats the looked-up text as a composite format string with the
            // field's byte count as its argument; DumpBytes then continues on the same line before
            // the line is ended.
            Console.Write(kfkkeru.zkqothuf(36461), key.zdmjtrfc.Length);
            DumpBytes(key.zdmjtrfc);
            Console.WriteLine(kfkkeru.zkqothuf(36451));
            Console.Write(kfkkeru.zkqothuf(36556), key.zdmjtrfd.Length);
            DumpBytes(key.zdmjtrfd);
            Console.WriteLine(kfkkeru.zkqothuf(36451));
            if (key.zdmjtrfe != null && key.zdmjtrfe.Length != 0)
            {
                Console.Write(kfkkeru.zkqothuf(36476), key.zdmjtrfe.Length);
                DumpBytes(key.zdmjtrfe);
                Console.WriteLine(kfkkeru.zkqothuf(36451));
                Console.Write(kfkkeru.zkqothuf(36775), key.zdmjtrff.Length);
                DumpBytes(key.zdmjtrff);
                Console.WriteLine(kfkkeru.zkqothuf(36451));
                Console.Write(kfkkeru.zkqothuf(36818), key.zdmjtrfg.Length);
                DumpBytes(key.zdmjtrfg);
                Console.WriteLine(kfkkeru.zkqothuf(36451));
                Console.Write(kfkkeru.zkqothuf(36806), key.zdmjtrfh.Length);
                DumpBytes(key.zdmjtrfh);
                Console.WriteLine(kfkkeru.zkqothuf(36451));
                Console.Write(kfkkeru.zkqothuf(36745), key.zdmjtrfi.Length);
                DumpBytes(key.zdmjtrfi);
                Console.WriteLine(kfkkeru.zkqothuf(36451));
                Console.Write(kfkkeru.zkqothuf(36757), key.zdmjtrfj.Length);
                DumpBytes(key.zdmjtrfj);
                Console.WriteLine(kfkkeru.zkqothuf(36451));
            }
        }
        /// <summary>
        /// Prints every byte through the same format string and writes the separator text between
        /// bytes but not after the last one; an empty array prints nothing.
        /// </summary>
        private static void DumpBytes(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                Console.Write(kfkkeru.zkqothuf(36623), buffer[i]);
                if (i < buffer.Length - 1)
                {
                    Console.Write(kfkkeru.zkqothuf(36632));
                }
            }
        }
        /// <summary>
        /// Throws InvalidDataException for null or empty input, for a missing marker after the
        /// prefix, for an unknown scheme name and for a byte count outside every range below.
        /// Exceptions raised by the called parsers pass through unchanged.
        /// </summary>
        public static zkfkkeri ParseKey(string authorization)
        {
            if (string.IsNullOrEmpty(authorization))
            {
                throw new InvalidDataException();
            }

            string msgPresentation = authorization.Trim();
            // The prefix test ignores case and compares only as many characters as the prefix has;
            // input that does not start with it goes to the length-based branch.
            if (string.Compare(msgPresentation, 0, kfkkeru.zkqothuf(36636), 0, kfkkeru.zkqothuf(36636).Length, true) == 0)
            {
                msgPresentation = msgPresentation.Substring(kfkkeru.zkqothuf(36636).Length);
                // Text between the prefix and the first marker becomes the scheme name; the rest,
                // cut at any second marker, becomes the encoded body.
                int pos = msgPresentation.IndexOf(kfkkeru.zkqothuf(36648));
                if (pos == -1)
                {
                    throw new InvalidDataException();
                }
                string scheme = msgPresentation.Substring(0, pos).Trim();
                msgPresentation = msgPresentation.Substring(pos + kfkkeru.zkqothuf(36648).Length).Trim();
                pos = msgPresentation.IndexOf(kfkkeru.zkqothuf(36648));
                if (pos != -1)
                {
                    msgPresentation = msgPresentation.Substring(0, pos);
                }
                // The body's UTF-8 bytes go through zkfkkeqs.zacfiduu, and its result is what the
                // chosen Parse* method reads.
                byte[] decodedMsg = Encoding.UTF8.GetBytes(msgPresentation);
                byte[] typedMsg = zkfkkeqs.zacfiduu(decodedMsg, 0, decodedMsg.Length);
                // Each scheme test compares only the length of the known name, so a scheme that
                // begins with a known name matches it; the tests run in this order and the first
                // match wins.
                if (string.Compare(scheme, 0, kfkkeru.zkqothuf(36654), 0, kfkkeru.zkqothuf(36654).Length, true) == 0)
                {
                    return ParsePkcs8PrivateKey(typedMsg);
                }
                if (string.Compare(scheme, 0, kfkkeru.zkqothuf(34978), 0, kfkkeru.zkqothuf(34978).Length, true) == 0)
                {
                    return ParsePkcs1PrivateKey(typedMsg);
                }
                if (string.Compare(scheme, 0, kfkkeru.zkqothuf(34994), 0, kfkkeru.zkqothuf(34994).Length, true) == 0)
                {
                    return ParsePublicKeyInfo(typedMsg);
                }
                if (string.Compare(scheme, 0, kfkkeru.zkqothuf(35007), 0, kfkkeru.zkqothuf(35007).Length, true) == 0)
                {
                    return ParsePkcs1PublicKey(typedMsg);
                }
                throw new InvalidDataException();
            }
            else
            {
                byte[] decodedMsg = Encoding.UTF8.GetBytes(msgPresentation);
                byte[] typedMsg = zkfkkeqs.zacfiduu(decodedMsg, 0, decodedMsg.Length);
                // Without the prefix the format is chosen from the byte count alone. The ranges do
                // not overlap, so 1190 bytes falls only in 1187–1194 and goes to
                // ParsePkcs1PrivateKey, while 294 bytes falls in 293–294 and goes to
                // ParsePublicKeyInfo.
                int length = typedMsg.Length;
                if ((length >= 604 && length <= 611) || (length >= 1187 && length <= 1194) || (length >= 2344 && length <= 2351))
                {
                    return ParsePkcs1PrivateKey(typedMsg);
                }
                if ((length >= 139 && length <= 140) || (length >= 269 && length <= 270) || (length >= 525 && length <= 526))
                {
                    return ParsePkcs1PublicKey(typedMsg);
                }
                if ((length >= 630 && length <= 637) || (length >= 1213 && length <= 1220) || (length >= 2370 && length <= 2377))
                {
                    return ParsePkcs8PrivateKey(typedMsg);
                }
                if ((length >= 161 && length <= 162) || (length >= 293 && length <= 294) || (length >= 549 && length <= 550))
                {
                    return ParsePublicKeyInfo(typedMsg);
                }
                throw new InvalidDataException();
            }
        }
        /// <summary>
        /// Asks zkfkkere.zyvffaqk for ten values and throws InvalidDataException if fewer come
        /// back. Values 0 and 1 are skipped; values 2 through 9 fill the eight key fields in order.
        /// </summary>
        public static zkfkkeri ParsePkcs8PrivateKey(byte[] decodedMsg)
        {
            zkfkkere stack = new zkfkkere();
            int reqSize = 10;
            stack.zyvffaqk(decodedMsg, reqSize);
            if (stack.zynqmowx.Count < reqSize)
            {
                throw new InvalidDataException();
            }
            return new zkfkkeri()
            {
                zdmjtrfc = stack.zynqmowx[2],
                zdmjtrfd = stack.zynqmowx[3],
                zdmjtrfe = stack.zynqmowx[4],
                zdmjtrff = stack.zynqmowx[5],
                zdmjtrfg = stack.zynqmowx[6],
                zdmjtrfh = stack.zynqmowx[7],
                zdmjtrfi = stack.zynqmowx[8],
                zdmjtrfj = stack.zynqmowx[9]
            };
        }
        /// <summary>
        /// Needs two values and stores both, as zdmjtrfc and zdmjtrfd; the private fields are not
        /// assigned.
        /// </summary>
        public static zkfkkeri ParsePublicKeyInfo(byte[] decodedMsg)
        {
            zkfkkere stack = new zkfkkere();
            int reqSize = 2;
            stack.zyvffaqk(decodedMsg, reqSize);
            if (stack.zynqmowx.Count < reqSize)
            {
                throw new InvalidDataException();
            }
            return new zkfkkeri()
            {
                zdmjtrfc = stack.zynqmowx[0],
                zdmjtrfd = stack.zynqmowx[1]
            };
        }
        /// <summary>
        /// Same pattern with nine values: value 0 is skipped and values 1 through 8 fill the eight
        /// fields, one position earlier than in ParsePkcs8PrivateKey.
        /// </summary>
        public static zkfkkeri ParsePkcs1PrivateKey(byte[] decodedMsg)
        {
            zkfkkere stack = new zkfkkere();
            int reqSize = 9;
            stack.zyvffaqk(decodedMsg, reqSize);
            if (stack.zynqmowx.Count < reqSize)
            {
                throw new InvalidDataException();
            }
            return new zkfkkeri()
            {
                zdmjtrfc = stack.zynqmowx[1],
                zdmjtrfd = stack.zynqmowx[2],
                zdmjtrfe = stack.zynqmowx[3],
                zdmjtrff = stack.zynqmowx[4],
                zdmjtrfg = stack.zynqmowx[5],
                zdmjtrfh = stack.zynqmowx[6],
                zdmjtrfi = stack.zynqmowx[7],
                zdmjtrfj = stack.zynqmowx[8]
            };
        }
        /// <summary>
        /// Same steps as ParsePublicKeyInfo; ParseKey reaches it through a different scheme name or
        /// length range.
        /// </summary>
        public static zkfkkeri ParsePkcs1PublicKey(byte[] decodedMsg)
        {
            zkfkkere stack = new zkfkkere();
            int reqSize = 2;
            stack.zyvffaqk(decodedMsg, reqSize);
            if (stack.zynqmowx.Count < reqSize)
            {
                throw new InvalidDataException();
            }
            return new zkfkkeri()
            {
                zdmjtrfc = stack.zynqmowx[0],
                zdmjtrfd = stack.zynqmowx[1]
            };
        }
        /// <summary>
        /// EncodeVariantA–D only forward the key to zkfkkerf; B and D both call zhdftrwx, so they
        /// return the result of the same call.
        /// </summary>
        public static byte[] EncodeVariantA(zkfkkeri key)
        {
            return zkfkkerf.zhdftrwy(key);
        }
        public static byte[] EncodeVariantB(zkfkkeri key)
        {
            return zkfkkerf.zhdftrwx(key);
        }
        public static byte[] EncodeVariantC(zkfkkeri key)
        {
            return zkfkkerf.zhdftrwv(key);
        }
        public static byte[] EncodeVariantD(zkfkkeri key)
        {
            return zkfkkerf.zhdftrwx(key);
        }
        /// <summary>
        /// Builds one array: the 8-byte BlobHeader, the 12-byte RsaPubKey, the modulus, then
        /// prime1, prime2, exponent1, exponent2 and coefficient at half the modulus width each, and
        /// the private exponent at full width. For a 256-byte zdmjtrfc: BitLength 2048, halfWidth
        /// 128, total 8 + 12 + 256 + 5×128 + 256 = 1172 bytes.
        /// </summary>
        public static byte[] ToPrivateKeyBlob(zkfkkeri key)
        {
            RsaKeyConverter.BlobHeader blobHeader = new RsaKeyConverter.BlobHeader();
            blobHeader.Type = 7;
            blobHeader.Version = 2;
            blobHeader.Reserved = 0;
            blobHeader.KeyAlgorithm = 0xA400;
            RsaKeyConverter.RsaPubKey rsaHeader = new RsaKeyConverter.RsaPubKey();
            rsaHeader.Magic = 0x32415352;
            rsaHeader.BitLength = (uint)(key.zdmjtrfc.Length * 8);
            rsaHeader.PublicExponent = ToUInt32(key.zdmjtrfd);
            byte[] headerData = StructToBytes(blobHeader);
            byte[] keyHeader = StructToBytes(rsaHeader);
            // Copied because the in-place Array.Reverse below would otherwise reorder the caller's
            // zdmjtrfc.
            byte[] modulus = new byte[key.zdmjtrfc.Length];
            Buffer.BlockCopy(key.zdmjtrfc, 0, modulus, 0, modulus.Length);
            // halfWidth is half the modulus byte count; padding or trimming each value with
            // ToFixedWidth fixes every segment's offset for a given modulus size.
            int halfWidth = (int)(rsaHeader.BitLength / 16);
            byte[] prime1 = ToFixedWidth(key.zdmjtrff, halfWidth);
            byte[] prime2 = ToFixedWidth(key.zdmjtrfg, halfWidth);
            byte[] exponent1 = ToFixedWidth(key.zdmjtrfh, halfWidth);
            byte[] exponent2 = ToFixedWidth(key.zdmjtrfi, halfWidth);
            byte[] coefficient = ToFixedWidth(key.zdmjtrfj, halfWidth);
            byte[] privateExponent = ToFixedWidth(key.zdmjtrfe, (int)(rsaHeader.BitLength / 8));
            // The key arrays are treated as big-endian; on a little-endian host each copy is
            // reversed so the blob holds the least significant byte first. On a big-endian host
            // they stay as they are.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(modulus);
                Array.Reverse(prime1);
                Array.Reverse(prime2);
                Array.Reverse(exponent1);
                Array.Reverse(exponent2);
                Array.Reverse(coefficient);
                Array.Reverse(privateExponent);
            }
            // Segments are copied back to back in the same order their sizes are summed here, with
            // offset marking the next free position.
            byte[] buffer = new byte[headerData.Length + keyHeader.Length + modulus.Length + prime1.Length +
                prime2.Length + exponent1.Length + exponent2.Length + coefficient.Length + privateExponent.Length];
            int offset = 0;
            Buffer.BlockCopy(headerData, 0, buffer, offset, headerData.Length);
            offset += headerData.Length;
            Buffer.BlockCopy(keyHeader, 0, buffer, offset, keyHeader.Length);
            offset += keyHeader.Length;
            Buffer.BlockCopy(modulus, 0, buffer, offset, modulus.Length);
            offset += modulus.Length;
            Buffer.BlockCopy(prime1, 0, buffer, offset, prime1.Length);
            offset += prime1.Length;
            Buffer.BlockCopy(prime2, 0, buffer, offset, prime2.Length);
            offset += prime2.Length;
            Buffer.BlockCopy(exponent1, 0, buffer, offset, exponent1.Length);
            offset += exponent1.Length;
            Buffer.BlockCopy(exponent2, 0, buffer, offset, exponent2.Length);
            offset += exponent2.Length;
            Buffer.BlockCopy(coefficient, 0, buffer, offset, coefficient.Length);
            offset += coefficient.Length;
            Buffer.BlockCopy(privateExponent, 0, buffer, offset, privateExponent.Length);
            return buffer;
        }
        /// <summary>
        /// Same header fields with type 6 and a different magic value, followed only by the
        /// modulus; zdmjtrfd appears only as the header's PublicExponent. A 256-byte modulus gives
        /// 8 + 12 + 256 = 276 bytes.
        /// </summary>
        public static byte[] ToPublicKeyBlob(zkfkkeri key)
        {
            RsaKeyConverter.BlobHeader blobHeader = new RsaKeyConverter.BlobHeader();
            blobHeader.Type = 6;
            blobHeader.Version = 2;
            blobHeader.Reserved = 0;
            blobHeader.KeyAlgorithm = 0xA400;
            RsaKeyConverter.RsaPubKey rsaHeader = new RsaKeyConverter.RsaPubKey();
            rsaHeader.Magic = 0x31415352;
            rsaHeader.BitLength = (uint)(key.zdmjtrfc.Length * 8);
            rsaHeader.PublicExponent = ToUInt32(key.zdmjtrfd);
            byte[] headerData = StructToBytes(blobHeader);
            byte[] keyHeader = StructToBytes(rsaHeader);
            // Copied so that reversing does not reorder the caller's zdmjtrfc.
            byte[] buffer = new byte[key.zdmjtrfc.Length];
            Buffer.BlockCopy(key.zdmjtrfc, 0, buffer, 0, buffer.Length);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(buffer);
            }
            byte[] typedMsg = new byte[headerData.Length + keyHeader.Length + key.zdmjtrfc.Length];
            int offset = 0;
            Buffer.BlockCopy(headerData, 0, typedMsg, offset, headerData.Length);
            offset += headerData.Length;
            Buffer.BlockCopy(keyHeader, 0, typedMsg, offset, keyHeader.Length);
            offset += keyHeader.Length;
            Buffer.BlockCopy(buffer, 0, typedMsg, offset, buffer.Length);
            return typedMsg;
        }

        /// <summary>
        /// On a little-endian host, walks from the last byte with shifts of 0, 8, 16 and so on, so
        /// {0x01, 0x00, 0x01} gives 1 + (1 &lt;&lt; 16) = 65537. On a big-endian host it reads at
        /// most the first four bytes, with arr[0] as the lowest byte. An empty array returns 0.
        /// </summary>
        private static uint ToUInt32(byte[] arr)
        {
            int ret = 0;
            int Len = 0;
            if (BitConverter.IsLittleEndian)
            {
                for (int i = arr.Length - 1; i >= 0; i--)
                {
                    ret += arr[i] << Len;
                    Len += 8;
                }
            }
            else
            {
                for (int i = 0; (i < sizeof(uint) && i < arr.Length); i++)
                {
                    ret += arr[i] << Len;
                    Len += 8;
                }
            }
            return (uint)ret;
        }
        /// <summary>
        /// Returns a big-endian copy of value that is exactly width bytes long, padding or dropping
        /// leading bytes.
        /// </summary>
        private static byte[] ToFixedWidth(byte[] value, int width)
        {
            byte[] result = new byte[width];
            // Example: a 129-byte value with width 128 keeps its last 128 bytes; a 127-byte value
            // lands at offset 1 behind one zero byte.
            int count = Math.Min(value.Length, width);
            Buffer.BlockCopy(value, value.Length - count, result, width - count, count);
            return result;
        }
        /// <summary>
        /// Marshals the boxed struct into unmanaged memory and copies it back out, so the bytes
        /// follow the marshalled layout and host byte order. The result has Marshal.SizeOf bytes: 8
        /// for BlobHeader and 12 for RsaPubKey.
        /// </summary>
        private static byte[] StructToBytes(object anything)
        {
            int rawSize = System.Runtime.InteropServices.Marshal.SizeOf(anything);
            byte[] rawData = new byte[rawSize];
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(rawData.Length);
            System.Runtime.InteropServices.Marshal.StructureToPtr(anything, buffer, true);
            System.Runtime.InteropServices.Marshal.Copy(buffer, rawData, 0, rawData.Length);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            return rawData;
        }
        /// <summary>
        /// Field order and sizes define the first 8 bytes of every blob; reordering or resizing
        /// fields changes the output.
        /// </summary>
        private struct BlobHeader
        {
            public byte Type;

            public byte Version;

            public ushort Reserved;

            public uint KeyAlgorithm;
        }
        /// <summary>
        /// Supplies the 12 bytes written directly after BlobHeader, in this field order.
        /// </summary>
        private struct RsaPubKey
        {
            public uint Magic;

            public uint BitLength;

            public uint PublicExponent;
        }
    }
}
