/*
 * Turns a packed stream into a plain in-memory stream. Decrypt reads a length-prefixed block and
 * an XOR seed, unmasks the block to get option bits, an algorithm code and key bytes, then
 * decrypts, passes through hdrvvqq.zowyhdqw, or copies the rest of the input.
 * SelectSymmetricAlgorithm maps the code to a cipher, and CopyStream moves bytes in 4096-byte
 * chunks. The input is read strictly in order, so the header must come before the body.
 */
using System;
using System.Security.Cryptography;
using System.IO;

internal class ResourceDecryptor
{
    /// <summary>
    /// Returns a new stream rewound to position 0; the input is read up to its end.
    /// </summary>
    public static Stream Decrypt(Stream input)
    {
        BinaryReader reader = new BinaryReader(input);
        // Header layout: a 16-bit length, that many masked bytes, a one-byte seed length, then the
        // seed itself.
        ushort len = reader.ReadUInt16();
        byte[] data = new byte[len];
        reader.Read(data, 0, len);
        byte pad = reader.ReadByte();
        byte[] seed = new byte[pad];
        reader.Read(seed, 0, seed.Length);
        // The seed repeats cyclically; with a 16-byte seed, the 17th byte (i = 16) is XORed with
        // seed[0]. A zero seed length with a nonzero len throws DivideByZeroException.
        for (int i = 0; i < len; i++)
        {
            data[i] ^= seed[i % pad];
        }
        byte opt = 0;
        SymmetricAlgorithm alg = null;
        BinaryReader br = new BinaryReader(new MemoryStream(data, false));
        try
        {
            // The leading string is skipped; only the bytes after it drive the choices below.
            br.ReadString(); // version
            // Bit value 2 selects decryption; bit value 1 then adds the hdrvvqq.zowyhdqw step.
            opt = br.ReadByte();
            byte algo = br.ReadByte();
            byte first = br.ReadByte();
            byte size = br.ReadByte();
            byte[] bytes = new byte[size];
            br.Read(bytes, 0, size);
            // Key source: below 64 the key bytes come from the unmasked block; otherwise they are
            // copied from the assembly's public key starting at offset first + 12.
            if (first < 64)
            {
                br.Read(bytes, 0, size);
            }
            else
            {
                // Throws when the assembly carries no public key, since no key bytes can be taken
                // from it.
                var key = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                if (key == null)
                {
                    throw new InvalidOperationException();
                }
                System.Buffer.BlockCopy(key, first + 12, bytes, 0, size);
            }
            alg = CreateAlgorithm(algo);
            // The seed also serves as the IV, so its length must match the cipher's block size or
            // the assignment throws.
            alg.IV = seed;
            alg.Key = bytes;
        }
        finally
        {
            if (br != null)
            {
                ((IDisposable)br).Dispose();
            }
        }
        // Everything after the header is still unread in reader.BaseStream; each branch below
        // reads it from there.
        MemoryStream newStrm = new MemoryStream();
        if ((opt & 0x00000002) != 0)
        {
            Stream delegateStrm = new CryptoStream(reader.BaseStream, alg.CreateDecryptor(), CryptoStreamMode.Read);
            try
            {
                CopyStream(delegateStrm, newStrm);
            }
            finally
            {
                if (delegateStrm != null)
                {
                    ((IDisposable)delegateStrm).Dispose();
                }
            }
            if ((opt & 1) != 0)
            {
                // Rewind so hdrvvqq.zowyhdqw reads the decrypted bytes from the start.
                newStrm.Position = 0L;
                MemoryStream unpacked = new MemoryStream();
                hdrvvqq.zowyhdqw(newStrm, unpacked);
                newStrm = unpacked;
            }
        }
        else
        {
            // Exact equality: opt 1 runs hdrvvqq.zowyhdqw, while any other value without bit 2,
            // such as 0 or 5, is copied unchanged.
            if (opt == 1)
            {
                hdrvvqq.zowyhdqw(reader.BaseStream, newStrm);
            }
            else
            {
                CopyStream(reader.BaseStream, newStrm);
            }
        }
        // Rewind so callers read the result from its first byte.
        newStrm.Position = 0L;
        return newStrm;
    }

    public static SymmetricAlgorithm CreateAlgorithm(byte encType)
    {
        return SelectSymmetricAlgorithm(encType);
    }

    /// <summary>
    /// Codes 1 to 7 map to ciphers; any other code yields null.
    /// </summary>
    private static SymmetricAlgorithm SelectSymmetricAlgorithm(byte encType)
    {
        switch (encType)
        {
            case 1:
                return DES.Create();
            case 2:
                return Aes.Create();
            case 3:
                return TripleDES.Create();
            case 4:
                return Rijndael.Create();
            case 5:
                return RC2.Create();
            case 6:
                return new hdrvvqs();
            case 7:
                return new hdrvvqr();
            default:
                return null;
        }
    }

    /// <summary>
    /// Copies until Read returns zero or less, leaving the source at its end; neither stream is
    /// rewound or closed.
    /// </summary>
    public static void CopyStream(Stream source, Stream destination)
    {
        byte[] buff = new byte[4096];
        while (true)
        {
            int bytesRead = source.Read(buff, 0, buff.Length);
            if (bytesRead <= 0)
            {
                break;
            }
            destination.Write(buff, 0, bytesRead);
        }
    }
}
