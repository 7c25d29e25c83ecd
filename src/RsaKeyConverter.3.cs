/// <summary>
/// Converts RSA key components between text, byte encodings and fixed-layout binary blobs, and
/// prints them to the console. Parse trims the text and handles two forms. One has a labelled
/// header, and the label picks the parser. The other has none, and the decoded byte count picks it.
/// Each parser pulls a fixed count of integers through DerIntegerReader and maps them by position
/// into RsaKeyParameters. The To* encoders pass the parameters to RsaKeyEncoder. The two blob
/// builders marshal two header structs and append the key numbers, which are reversed on
/// little-endian hosts.
/// </summary>
internal class RsaKeyConverter {
	public static void Dump(RsaKeyParameters key) {
		// The heading depends only on whether D is null. An empty D still gets the private heading
		// but stops after the exponent.
		System.Console.WriteLine(key.D != null ? StringTable.Get(9311) : StringTable.Get(15245));
		System.Console.Write(StringTable.Get(9284), (object)key.Modulus.Length);
		DumpBytes(key.Modulus);
		System.Console.WriteLine(StringTable.Get(9241));
		System.Console.Write(StringTable.Get(9259), (object)key.Exponent.Length);
		DumpBytes(key.Exponent);
		System.Console.WriteLine(StringTable.Get(9241));
		// P, Q, DP, DQ and InverseQ are read only when D has bytes, and they must then be
		// non-null.
		if (key.D == null || key.D.Length == 0) {
			return;
		}
		System.Console.Write(StringTable.Get(9246), (object)key.D.Length);
		DumpBytes(key.D);
		System.Console.WriteLine(StringTable.Get(9241));
		System.Console.Write(StringTable.Get(8892), (object)key.P.Length);
		DumpBytes(key.P);
		System.Console.WriteLine(StringTable.Get(9241));
		System.Console.Write(StringTable.Get(9465), (object)key.Q.Length);
		DumpBytes(key.Q);
		System.Console.WriteLine(StringTable.Get(9241));
		System.Console.Write(StringTable.Get(8905), (object)key.DP.Length);
		DumpBytes(key.DP);
		System.Console.WriteLine(StringTable.Get(9241));
		System.Console.Write(StringTable.Get(8925), (object)key.DQ.Length);
		DumpBytes(key.DQ);
		System.Console.WriteLine(StringTable.Get(9241));
		System.Console.Write(StringTable.Get(9227), (object)key.InverseQ.Length);
		DumpBytes(key.InverseQ);
		System.Console.WriteLine(StringTable.Get(9241));
	}
	private static void DumpBytes(byte[] data) {
		// Writes each byte through a format string, with a separator only between bytes. {1,2,3}
		// gives three values and two separators, and an empty array writes nothing.
		for (int i = 0; i < data.Length; i++) {
			System.Console.Write(StringTable.Get(9117), (object)data[i]);
			if (i < data.Length - 1) {
				System.Console.Write(StringTable.Get(9108));
			}
		}
	}
	public static RsaKeyParameters Parse(string text) {
		if (string.IsNullOrEmpty(text)) {
			throw new System.IO.InvalidDataException();
		}
		string body = text.Trim();
		// Labelled form: the trimmed text starts with a fixed prefix, ignoring case. The label
		// runs from there to the first delimiter. The payload runs from that delimiter to the next
		// one, or to the end if there is none.
		if (string.Compare(body, 0, StringTable.Get(11355), 0, StringTable.Get(11355).Length, true) == 0) {
			body = body.Substring(StringTable.Get(11355).Length);
			int index = body.IndexOf(StringTable.Get(11272));
			if (index == -1) {
				throw new System.IO.InvalidDataException();
			}
			string label = body.Substring(0, index).Trim();
			body = body.Substring(index + StringTable.Get(11272).Length).Trim();
			index = body.IndexOf(StringTable.Get(11272));
			if (index != -1) {
				body = body.Substring(0, index);
			}
			byte[] encoded = System.Text.Encoding.UTF8.GetBytes(body);
			byte[] der = Base64Codec.Decode(encoded, 0, encoded.Length);
			// Each check asks whether the label starts, ignoring case, with a known constant. The
			// first match decides the parser, and a label matching none throws.
			if (string.Compare(label, 0, StringTable.Get(11474), 0, StringTable.Get(11474).Length, true) == 0) {
				return ParsePrivateKeyInfo(der);
			}
			if (string.Compare(label, 0, StringTable.Get(11643), 0, StringTable.Get(11643).Length, true) == 0) {
				return ParseRsaPrivateKey(der);
			}
			if (string.Compare(label, 0, StringTable.Get(11709), 0, StringTable.Get(11709).Length, true) == 0) {
				return ParsePublicKeyInfo(der);
			}
			if (string.Compare(label, 0, StringTable.Get(11648), 0, StringTable.Get(11648).Length, true) == 0) {
				return ParseRsaPublicKey(der);
			}
			throw new System.IO.InvalidDataException();
		}
		// Unlabelled form: the whole trimmed text is decoded, and only the decoded byte count
		// within narrow windows chooses the parser. For example, 140 bytes goes to
		// ParseRsaPublicKey and 608 to ParseRsaPrivateKey. 600 matches no window and throws.
		byte[] raw = System.Text.Encoding.UTF8.GetBytes(body);
		byte[] data = Base64Codec.Decode(raw, 0, raw.Length);
		int length = data.Length;
		if (length >= 604 && length <= 611 || (length >= 1187 && length <= 1194 || length >= 2344 && length <= 2351)) {
			return ParseRsaPrivateKey(data);
		}
		if (length >= 139 && length <= 140 || (length >= 269 && length <= 270 || length >= 525 && length <= 526)) {
			return ParseRsaPublicKey(data);
		}
		if (length >= 630 && length <= 637 || (length >= 1213 && length <= 1220 || length >= 2370 && length <= 2377)) {
			return ParsePrivateKeyInfo(data);
		}
		if (length >= 161 && length <= 162 || (length >= 293 && length <= 294 || length >= 549 && length <= 550)) {
			return ParsePublicKeyInfo(data);
		}
		throw new System.IO.InvalidDataException();
	}
	public static RsaKeyParameters ParsePrivateKeyInfo(byte[] data) {
		DerIntegerReader reader = new DerIntegerReader();
		// Asks for ten integers and rejects fewer. The first two are skipped and the rest fill the
		// key by position, so the order DerIntegerReader returns them in must match these indices.
		reader.ReadIntegers(data, 10);
		if (reader.Integers.Count < 10) {
			throw new System.IO.InvalidDataException();
		}
		return new RsaKeyParameters() {Modulus = reader.Integers[2], Exponent = reader.Integers[3], D = reader.Integers[4], P = reader.Integers[5], Q = reader.Integers[6], DP = reader.Integers[7], DQ = reader.Integers[8], InverseQ = reader.Integers[9]};
	}
	public static RsaKeyParameters ParsePublicKeyInfo(byte[] data) {
		DerIntegerReader reader = new DerIntegerReader();
		// Only the first two integers are used, as Modulus and Exponent. ParseRsaPublicKey maps
		// its input the same way.
		reader.ReadIntegers(data, 2);
		if (reader.Integers.Count < 2) {
			throw new System.IO.InvalidDataException();
		}
		return new RsaKeyParameters() {Modulus = reader.Integers[0], Exponent = reader.Integers[1]};
	}
	public static RsaKeyParameters ParseRsaPrivateKey(byte[] data) {
		DerIntegerReader reader = new DerIntegerReader();
		// Works like ParsePrivateKeyInfo but with nine integers and only the first skipped, so
		// Modulus is index 1 here rather than 2.
		reader.ReadIntegers(data, 9);
		if (reader.Integers.Count < 9) {
			throw new System.IO.InvalidDataException();
		}
		return new RsaKeyParameters() {Modulus = reader.Integers[1], Exponent = reader.Integers[2], D = reader.Integers[3], P = reader.Integers[4], Q = reader.Integers[5], DP = reader.Integers[6], DQ = reader.Integers[7], InverseQ = reader.Integers[8]};
	}
	public static RsaKeyParameters ParseRsaPublicKey(byte[] data) {
		DerIntegerReader reader = new DerIntegerReader();
		reader.ReadIntegers(data, 2);
		if (reader.Integers.Count < 2) {
			throw new System.IO.InvalidDataException();
		}
		return new RsaKeyParameters() {Modulus = reader.Integers[0], Exponent = reader.Integers[1]};
	}
	public static byte[] ToPrivateKeyInfo(RsaKeyParameters key) {
		return RsaKeyEncoder.EncodePrivateKeyInfo(key);
	}
	public static byte[] ToPublicKeyInfo(RsaKeyParameters key) {
		return RsaKeyEncoder.EncodePublicKey(key);
	}
	public static byte[] ToRsaPrivateKey(RsaKeyParameters key) {
		return RsaKeyEncoder.EncodeRsaPrivateKey(key);
	}
	public static byte[] ToRsaPublicKey(RsaKeyParameters key) {
		return RsaKeyEncoder.EncodeRsaPublicKey(key);
	}
	public static byte[] ToPrivateKeyBlob(RsaKeyParameters key) {
		RsaKeyConverter.BlobHeader header = default(RsaKeyConverter.BlobHeader);
		header.Type = 7;
		header.Version = 2;
		header.Reserved = 0;
		header.KeyAlgorithm = 41984u;
		RsaKeyConverter.RsaPublicKeyHeader rsaHeader = default(RsaKeyConverter.RsaPublicKeyHeader);
		rsaHeader.Magic = 843141970u;
		// BitLength counts every modulus byte, including any leading zero byte. A 128-byte modulus
		// gives 1024.
		rsaHeader.BitLength = (uint)(key.Modulus.Length * 8);
		rsaHeader.PublicExponent = ToUInt32(key.Exponent);
		byte[] headerBytes = StructToBytes(header);
		byte[] rsaHeaderBytes = StructToBytes(rsaHeader);
		// The modulus copy and the ToFixedWidth results are fresh arrays, so the in-place reversal
		// below leaves the caller's key unchanged.
		byte[] modulus = new byte[key.Modulus.Length];
		System.Buffer.BlockCopy(key.Modulus, 0, modulus, 0, modulus.Length);
		// P, Q, DP, DQ and InverseQ are padded or cut to half the modulus width, and D to the full
		// width. A 128-byte modulus gives 8 + 12 + 128 + 5 × 64 + 128 = 596 bytes in total.
		byte[] p = ToFixedWidth(key.P, modulus.Length / 2);
		byte[] q = ToFixedWidth(key.Q, modulus.Length / 2);
		byte[] dp = ToFixedWidth(key.DP, modulus.Length / 2);
		byte[] dq = ToFixedWidth(key.DQ, modulus.Length / 2);
		byte[] inverseQ = ToFixedWidth(key.InverseQ, modulus.Length / 2);
		byte[] d = ToFixedWidth(key.D, modulus.Length);
		int total = headerBytes.Length + rsaHeaderBytes.Length + modulus.Length + p.Length + q.Length + dp.Length + dq.Length + inverseQ.Length + d.Length;
		// The values are held big-endian. A little-endian host reverses each one so the blob
		// stores the least significant byte first, while a big-endian host copies them unchanged.
		if (System.BitConverter.IsLittleEndian) {
			System.Array.Reverse(modulus);
			System.Array.Reverse(p);
			System.Array.Reverse(q);
			System.Array.Reverse(dp);
			System.Array.Reverse(dq);
			System.Array.Reverse(inverseQ);
			System.Array.Reverse(d);
		}
		byte[] blob = new byte[total];
		// Parts are laid end to end with no padding: header, RSA header, modulus, P, Q, DP, DQ,
		// InverseQ, D.
		int offset = 0;
		System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
		offset += headerBytes.Length;
		System.Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset, rsaHeaderBytes.Length);
		offset += rsaHeaderBytes.Length;
		System.Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
		offset += modulus.Length;
		System.Buffer.BlockCopy(p, 0, blob, offset, p.Length);
		offset += p.Length;
		System.Buffer.BlockCopy(q, 0, blob, offset, q.Length);
		offset += q.Length;
		System.Buffer.BlockCopy(dp, 0, blob, offset, dp.Length);
		offset += dp.Length;
		System.Buffer.BlockCopy(dq, 0, blob, offset, dq.Length);
		offset += dq.Length;
		System.Buffer.BlockCopy(inverseQ, 0, blob, offset, inverseQ.Length);
		offset += inverseQ.Length;
		System.Buffer.BlockCopy(d, 0, blob, offset, d.Length);
		return blob;
	}
	public static byte[] ToPublicKeyBlob(RsaKeyParameters key) {
		RsaKeyConverter.BlobHeader header = default(RsaKeyConverter.BlobHeader);
		// Same layout as ToPrivateKeyBlob without the private parts, but with a different Type and
		// Magic. A 256-byte modulus gives 8 + 12 + 256 = 276 bytes.
		header.Type = 6;
		header.Version = 2;
		header.Reserved = 0;
		header.KeyAlgorithm = 41984u;
		RsaKeyConverter.RsaPublicKeyHeader rsaHeader = default(RsaKeyConverter.RsaPublicKeyHeader);
		rsaHeader.Magic = 826364754u;
		rsaHeader.BitLength = (uint)(key.Modulus.Length * 8);
		rsaHeader.PublicExponent = ToUInt32(key.Exponent);
		byte[] headerBytes = StructToBytes(header);
		byte[] rsaHeaderBytes = StructToBytes(rsaHeader);
		// The copy keeps the caller's Modulus from being reversed in place.
		byte[] modulus = new byte[key.Modulus.Length];
		System.Buffer.BlockCopy(key.Modulus, 0, modulus, 0, modulus.Length);
		if (System.BitConverter.IsLittleEndian) {
			System.Array.Reverse(modulus);
		}
		byte[] blob = new byte[headerBytes.Length + rsaHeaderBytes.Length + key.Modulus.Length];
		int offset = 0;
		System.Buffer.BlockCopy(headerBytes, 0, blob, offset, headerBytes.Length);
		offset += headerBytes.Length;
		System.Buffer.BlockCopy(rsaHeaderBytes, 0, blob, offset, rsaHeaderBytes.Length);
		offset += rsaHeaderBytes.Length;
		System.Buffer.BlockCopy(modulus, 0, blob, offset, modulus.Length);
		return blob;
	}
	/// <summary>
	/// Right-aligns big-endian bytes in a zero-filled array of the given width, keeping the low bytes.
	/// </summary>
	private static byte[] ToFixedWidth(byte[] data, int width) {
		// With width 5, a 3-byte input becomes [0, 0, b0, b1, b2], and a 6-byte input loses its
		// first byte.
		byte[] result = new byte[width];
		int count = System.Math.Min(data.Length, width);
		System.Buffer.BlockCopy(data, data.Length - count, result, width - count, count);
		return result;
	}

	/// <summary>
	/// On a little-endian host every byte is summed, each shifted eight bits more than the byte
	/// after it, so the last byte is least significant. For example, {0x01, 0x00, 0x01} gives
	/// 0x010001 (65537). On a big-endian host the first byte is least significant, and at most four
	/// bytes are read.
	/// </summary>
	private static uint ToUInt32(byte[] data) {
		int shift = 0;
		int value = 0;
		if (System.BitConverter.IsLittleEndian) {
			for (int i = data.Length - 1; i >= 0; i--) {
				value += data[i] << shift;
				shift += 8;
			}
		} else {
			for (int i = 0; i < 4 && i < data.Length; i++) {
				value += data[i] << shift;
				shift += 8;
			}
		}
		return (uint)value;
	}
	private static byte[] StructToBytes(object value) {
		// Marshals the struct's fields in declaration order, with native alignment and byte order,
		// through unmanaged memory. BlobHeader becomes 8 bytes and RsaPublicKeyHeader 12.
		byte[] bytes = new byte[System.Runtime.InteropServices.Marshal.SizeOf(value)];
		System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
		System.Runtime.InteropServices.Marshal.StructureToPtr(value, buffer, true);
		System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes.Length);
		System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
		return bytes;
	}
	/// <summary>
	/// Leading eight-byte header of each blob. The blob builders set Type, Version and KeyAlgorithm
	/// to constants and Reserved to zero.
	/// </summary>
	private struct BlobHeader {
		public byte Type;
		public byte Version;
		public ushort Reserved;
		public uint KeyAlgorithm;
	}
	/// <summary>
	/// Follows BlobHeader in each blob. Magic differs between the private and public variants, and
	/// PublicExponent comes from ToUInt32.
	/// </summary>
	private struct RsaPublicKeyHeader {
		public uint Magic;
		public uint BitLength;
		public uint PublicExponent;
	}
}
