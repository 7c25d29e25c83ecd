/*
 * Handle-based counterpart of SmimeSigner, with the same defaults of SHA-256 and an added signing
 * time, consumed by NativeCms and the handle overloads of SmimeCrypto.Sign.
 */
using System;

namespace EASendMail.Smime
{
	internal class SmimeSignerHandles
	{
		public EASendMail.SignatureHashEncryptionType HashEncryption;

		/// <summary>
		/// IntPtr.Zero until set; SignManaged wraps it in a new X509Certificate2.
		/// </summary>
		public IntPtr CertificateHandle = IntPtr.Zero;

		public IntPtr[] ChainHandles = new IntPtr[0];

		public bool AddSigningTime = true;

		public EASendMail.SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
	}
}
