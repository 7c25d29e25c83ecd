/*
 * Walks a BER-encoded buffer element by element and collects the content bytes of INTEGER elements
 * into zjyadbdu, in the order they appear. OCTET STRING and SEQUENCE contents are entered rather
 * than skipped, so integers nested inside them are found too. A BIT STRING's unused-bits octet is
 * passed over, and any other element is jumped over whole. ReadLength and CheckLength work on the
 * _ber field, which exists only while zwjsfhhy runs.
 */
using System;
using System.Collections.Generic;

namespace EASendMail
{
    internal class zexxurib
    {
        private System.IO.Stream _ber = null;

        public List<byte[]> zjyadbdu = new List<byte[]>();

        public void zwjsfhhy(byte[] bytes, int count)
        {
            // i counts collected integers; the loop ends once count of them are found or the
            // stream is used up.
            int i = 0;
            int length = 0;
            byte typeClass = 0;
            byte[] block = null;

            zjyadbdu.Clear();

            bool bRemoveFlag = true;

            try
            {
                _ber = new System.IO.MemoryStream(bytes);

                while ((i < count) && (_ber.Position < _ber.Length))
                {
                    typeClass = (byte)_ber.ReadByte();
                    length = ReadLength();

                    if ((typeClass == 0x04) || (typeClass == 0x30)) // [PRIMITIVE UNIVERSAL OCTETSTRING] or [CONSTRUCTED UNIVERSAL SEQUENCE]
                    {
                        // step into the content
                    }
                    else
                        if (typeClass == 0x03) // [PRIMITIVE UNIVERSAL BITSTRING]
                        {
                            // skip the unused bits octet
                            _ber.Seek(1, System.IO.SeekOrigin.Current);
                        }
                        else
                            if (typeClass == 0x02) // [PRIMITIVE UNIVERSAL INTEGER]
                            {
                                block = new byte[length];

                                // CheckLength has already ensured that length bytes remain, so the
                                // memory stream fills block.
                                _ber.Read(block, 0, block.Length);

                                if (bRemoveFlag)
                                {
                                    // A leading zero octet is dropped only when the length is odd:
                                    // a 129-byte value starting with 00 becomes 128 bytes, while
                                    // an even-length value keeps its zero.
                                    int remainder = length % 2;

                                    if (remainder != 0)
                                    {
                                        if (block[0] == 0)
                                        {
                                            length--;

                                            byte[] tmp = block;
                                            block = new byte[length];

                                            System.Buffer.BlockCopy(tmp, 1, block, 0, block.Length);
                                        }
                                    }
                                }

                                zjyadbdu.Add(block);
                                i++;
                            }
                            else // any other tag, not processed, just seek the octets
                            {
                                _ber.Seek(length, System.IO.SeekOrigin.Current);
                            }
                }
            }
            finally
            {
                if (_ber != null)
                {
                    _ber.Close();
                    _ber = null;
                }
            }
        }

        private int ReadLength()
        {
            int b = _ber.ReadByte();
            byte[] l = null;

            if (b < 0)
                throw new System.IO.InvalidDataException("Unexpected end of BER data.");

            // Short form: a first octet below 0x80 is the length itself.
            if ((b & 0x80) == 0)
            {
                return CheckLength(b);
            }

            // Long form: the low seven bits count the length octets, which are read right-aligned
            // into four bytes. For example, 82 01 00 gives {0,0,1,0}, which ToInt32 turns into 256
            // on a little-endian host. 0x80 reads no octets and yields zero.
            int len = b & 0x7f;
            if (len > 4)
                throw new System.IO.InvalidDataException("Invalid BER length.");

            l = new byte[4];
            if (_ber.Read(l, 4 - len, len) != len)
                throw new System.IO.InvalidDataException("Unexpected end of BER data.");
            b = ToInt32(l);

            return CheckLength(b);
        }

        private int CheckLength(int length)
        {
            // The length must fit in the bytes left after the length octets; a negative value from
            // a four-octet length with its top bit set is rejected as well.
            if (length < 0 || length > _ber.Length - _ber.Position)
                throw new System.IO.InvalidDataException("Invalid BER length.");

            return length;
        }

        private int ToInt32(byte[] buf)
        {
            // On a little-endian host buf[0] carries the most significant weight; the other branch
            // reverses the weights.
            if (!(BitConverter.IsLittleEndian))
                return buf[0] + (buf[1] << 8) + (buf[2] << 16) + (buf[3] << 24);
            else
                return buf[3] + (buf[2] << 8) + (buf[1] << 16) + (buf[0] << 24);
        }
    }
}
