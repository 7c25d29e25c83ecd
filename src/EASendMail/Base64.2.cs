using System;
using System.Text;
namespace EASendMail
{
	/// <summary>
	/// Hex converter.
	/// </summary>

	// The constructor is private, so objects are only created by the static members.
	internal sealed class Base64
	{
		/// <summary>
		/// Encodes byte array to hex string
		/// </summary>
		/// <param name="buffer">source array</param>
		/// <param name="offset">index begin position of buffer</param>
		/// <param name="len">byte len in buffer</param>
		/// <param name="webSafe">use lowercase hex digits</param>
		/// <returns>hex string</returns>
		public static string b64_encode(byte[] buffer, int offset, int len, bool webSafe)
		{
			return Base64.b64_encodeB(buffer, offset, len, webSafe).ToString();
        }

        public static zexxurgs b64_encodeB(byte[] byte_buf, int offset, int len, bool webSafe)
        {
            Base64 b = new Base64(webSafe);
            // The encoder returns bytes, which the cast turns into the zexxurgs result.
            return (zexxurgs)b.encode(byte_buf, offset, len);
        }

        /// <summary>
        /// Escapes an URL as hex digits
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="lower">convert to lowercase</param>
        /// <returns>escaped url</returns>
        public static string b64_url_encode(String url, bool lower)
		{
			StringBuilder sbuilder = new StringBuilder();

			for(int i = 0; i < url.Length; i++)
			{
				char c = url[i];
				// Only ASCII letters, digits, dash and dot pass through unchanged; every other
				// character, including space, is escaped.
				if(('0' <= c && c <= '9') || ('A' <= c && c <= 'Z')
					|| ('a' <= c && c <= 'z') || c=='-' || c=='.')
				{
					sbuilder.Append(c);
				}
				else
				{
					// Characters above 255 cannot go through Convert.ToByte, so they are formatted
					// from a 16-bit value instead.
					if(c > 255)
						sbuilder.Append(Convert.ToUInt16(c).ToString(EASendMail.zexxurir.zgmntffc(4637)));
					else
						sbuilder.Append(Convert.ToByte(c).ToString(EASendMail.zexxurir.zgmntffc(4626)));
				}
			}
			
			// Case is applied to the whole result, so kept letters from the input change case too,
			// not just the hex digits.
			if(lower)
				return sbuilder.ToString().ToLower();
			else
				return sbuilder.ToString().ToUpper();
		}

        // *	Encodes a byte range to hex.
        // *
        // * @param	byte_buf The byte array.
        // * @param	iStart Starting element number.
        // * @param	iLength Size of data to convert.
        // * @return	Encoded hex bytes.

        byte[] encode(byte[] byte_buf, int iStart, int iLength)
        {
            // The output is exactly twice the input length; a zero-length range gives an empty
            // array.
            byte[] arrayout = new byte[encode_len(iLength)];
            encode_block(byte_buf, iStart, iLength, arrayout);
            // The arguments are checked above before any byte is written, so an out-of-range call
            // throws without a partial result.
            encode_triple(byte_buf, iStart, iLength, arrayout);
            return arrayout;
        }

        // *	Byte array hex encoder.
        // *
        // * @param	sBytes The byte array.
        // * @param	iStart Starting element number.
        // * @param	iLength Size of data to convert.
        // * @param	aoDest Byte array (twice the size of input).
        void encode_triple(byte[] sBytes, int iStart, int iLength, byte[] aoDest)
        {
            int iChar = 0;
            // iIndex is one past the last byte to read.
            int iIndex = iStart + iLength;

            while (iStart < iIndex)
            {
                byte jChar = sBytes[iStart++];
                if (this.url_safe)
                {
                    // Each input byte becomes two output bytes, high nibble first; e.g. 0xA7 gives
                    // '7' after 'a' with the lower table, so "a7", and "A7" with the upper table.
                    aoDest[iChar++] = s_b64_alphabetB[(jChar >> 4) & 0xF];
                    aoDest[iChar++] = s_b64_alphabetB[jChar & 0xF];
                }
                else
                {
                    aoDest[iChar++] = s_b64_alphabetA[(jChar >> 4) & 0xF];
                    aoDest[iChar++] = s_b64_alphabetA[jChar & 0xF];
                }
            }
        }

        // validates the arguments
        void encode_block(byte[] byte_buf, int iStart, int len, byte[] byte_out)
        {
            if (byte_buf == null)
                throw new ArgumentNullException(EASendMail.zexxurir.zgmntffc(4821));
            // iStart may equal the buffer length, which is valid only together with len zero.
            if (iStart < 0 || iStart > byte_buf.Length)
                throw new ArgumentOutOfRangeException(EASendMail.zexxurir.zgmntffc(2842));
            // Comparing against Length minus iStart avoids overflow that iStart plus len could
            // cause for large values.
            if (len < 0 || len > byte_buf.Length - iStart)
                throw new ArgumentOutOfRangeException(EASendMail.zexxurir.zgmntffc(3774));
            if (byte_out == null)
                throw new ArgumentNullException(EASendMail.zexxurir.zgmntffc(3729));
            if (byte_out.Length < encode_len(len))
                throw new ArgumentException(EASendMail.zexxurir.zgmntffc(1840), EASendMail.zexxurir.zgmntffc(3729));
        }

        /// <summary>
        /// Two hex digits per byte; lengths above half of int.MaxValue overflow.
        /// </summary>
        int encode_len(int iLength)
        {
            return iLength * 2;
        }

        // hex table upper
        static byte[] s_b64_alphabetA = {
        0x30,0x31,0x32,0x33,0x34,0x35,0x36,
        0x37,0x38,0x39,0x41,0x42,0x43,0x44,
        0x45,0x46
        };

        // hex table lower
        static byte[] s_b64_alphabetB = {
        0x30,0x31,0x32,0x33,0x34,0x35,0x36,
        0x37,0x38,0x39,0x61,0x62,0x63,0x64,
        0x65,0x66
        };
        /// <summary>
        /// Create hex encode object
        /// </summary>
        /// <param name="webSafe">use lowercase hex digits</param>
        Base64(bool webSafe)
        {
            this.url_safe = webSafe;
        }
        private readonly bool url_safe = false;
    }
}
