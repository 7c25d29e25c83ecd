/*
 * Holds the settings SmimeCrypto.Sign needs: the signer certificate, an optional chain, the hash
 * and signature scheme, and whether to add a signing time. ToHandles turns it into the
 * handle-based form used by the native signing path.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail.Smime
{
	internal class SmimeSigner
	{
		public X509Certificate2 Certificate;

		public EASendMail.SignatureHashEncryptionType HashEncryption;

		/// <summary>
		/// Copies the settings and takes each certificate's Handle, so the result refers to the
		/// same underlying certificates. Certificate must be set or the Handle access throws.
		/// </summary>
		public SmimeSignerHandles ToHandles()
		{
			SmimeSignerHandles handles = new SmimeSignerHandles();
			handles.AddSigningTime = AddSigningTime;
			handles.HashAlgorithm = HashAlgorithm;
			handles.HashEncryption = HashEncryption;
			handles.CertificateHandle = Certificate.Handle;
			handles.ChainHandles = new IntPtr[Chain.Length];
			for (int i = 0; i < Chain.Length; i++)
			{
				handles.ChainHandles[i] = Chain[i].Handle;
			}
			return handles;
		}

		/// <summary>
		/// Empty by default, so signing adds no extra certificates unless a chain is supplied.
		/// </summary>
		public X509Certificate2[] Chain = new X509Certificate2[0];

		public bool AddSigningTime = true;

		public EASendMail.SignatureHashAlgorithmType HashAlgorithm = EASendMail.SignatureHashAlgorithmType.SHA256;
	}
}
