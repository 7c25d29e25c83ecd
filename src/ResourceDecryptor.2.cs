/*
 * Turns a stream in a masked-header format into a MemoryStream positioned at zero. Decrypt reads a
 * length-prefixed header and a length-prefixed mask, and unmasks the header by XOR. It then parses
 * flags, an algorithm id and key material from the header. CreateAlgorithm maps that id to a
 * cipher, whose Key comes from the key material and whose IV comes from the mask. The remaining
 * source bytes are then decrypted, inflated, or both, with CopyStream moving data in 4096-byte
 * chunks.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

class ResourceDecryptor
{
    static public Stream Decrypt(Stream source)
    {
        BinaryReader sourceReader = new BinaryReader(source);

        // The header length is a two-byte little-endian prefix, so headers are at most 65535
        // bytes; a zero length leaves the unmask loop with nothing to do.
        ushort headerLength = sourceReader.ReadUInt16();
        byte[] header = new byte[headerLength];
        sourceReader.Read(header, 0, headerLength);

        byte maskLength = sourceReader.ReadByte();
        byte[] mask = new byte[maskLength];
        sourceReader.Read(mask, 0, mask.Length);

        // Each header byte i is XORed with mask[i % maskLength]; with a 3-byte mask, header byte 4
        // uses mask[1]. A zero-length mask with a non-empty header throws DivideByZeroException
        // here.
        for (int index = 0; index < headerLength; index++)
        {
            header[index] = (byte)(header[index] ^ mask[index % maskLength]);
        }

        byte flags = 0;
        SymmetricAlgorithm algorithm = null;
        // The header is parsed through its own reader, so the source stream stays positioned just
        // after the mask, where the payload starts.
        using (BinaryReader reader = new BinaryReader(new MemoryStream(header, false)))
        {
            // Skip name
            reader.ReadString();

            // Read flags
            flags = reader.ReadByte();

            // Read encode alg id
            byte algorithmId = reader.ReadByte();

            // Read key source
            byte keySource = reader.ReadByte();

            // Read Key Length
            int keyLength = (int)reader.ReadByte();
            byte[] key = new byte[keyLength];
            reader.Read(key, 0, keyLength);

            // Read key
            if (keySource < 64)
            {
                reader.Read(key, 0, keyLength);
            }
            else
            {
                // otherwise the key is taken from the assembly's public key
                byte[] publicKey = (Assembly.GetExecutingAssembly().GetName().GetPublicKey());
                if (publicKey == null)
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    // Key sources of 64 or more index into the assembly public key at keySource +
                    // 12; for example, keySource 64 with keyLength 16 copies bytes 76 through 91.
                    // BlockCopy throws if that range runs past the public key.
                    Buffer.BlockCopy(publicKey, keySource + 12, key, 0, keyLength);
                }
            }

            // Create Encoding SymmetricAlgorithm

            algorithm = CreateAlgorithm(algorithmId);
            algorithm.Key = key;
            // The mask also serves as the IV, so for the built-in ciphers its length must match
            // the block size or this setter throws.
            algorithm.IV = mask;
        }

        MemoryStream result = new MemoryStream();

        // Flag bit 0x2 selects decryption. The decrypted bytes are fully buffered before bit 0x1
        // triggers inflation, which is why result is rewound first.
        if ( (flags & 0x2) != 0 )
        {
            using ( CryptoStream cs = new CryptoStream(sourceReader.BaseStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                CopyStream(cs, result);
            }
            if ( ( flags & 0x1) != 0 )
            {                
                result.Position = 0;
                MemoryStream unpacked = new MemoryStream();
                DeflateDecoder.Decompress(result, unpacked);
                result = unpacked;
            }
        }
        else
        {
            // Without encryption, the payload is inflated only when flags equals exactly 1; any
            // other value copies it unchanged.
            if (flags == 1)
            {
                DeflateDecoder.Decompress(sourceReader.BaseStream, result);
            }
            else
            {
                CopyStream(sourceReader.BaseStream, result);
            }
        }
        
        // The stream is rewound so callers read from the first output byte.
        result.Position = 0;
        return result;
    }

    /// <summary>
    /// Ids 1 to 5 return platform factory instances, 6 returns a new XorCipher, and any other id
    /// throws NotSupportedException.
    /// </summary>
    static public SymmetricAlgorithm CreateAlgorithm(byte algorithmId)
    {
        switch (algorithmId)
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
                return new XorCipher();

            default:
                throw new NotSupportedException(String.Format("Not supported encryption code {0}", algorithmId));
        }
    }

    /// <summary>
    /// Copies until Read returns zero or less, leaving output positioned at its end; neither stream
    /// is closed or rewound here.
    /// </summary>
    static public void CopyStream(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        while (true)
        {
            int count = input.Read(buffer, 0, buffer.Length);
            if (count <= 0)
            {
                break;
            }
            output.Write(buffer, 0, count);
        }
    }  
}
