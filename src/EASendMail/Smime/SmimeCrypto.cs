/*
 * Builds S/MIME payloads as encoded CMS. Encrypt produces EnvelopedCms for a set of recipient
 * certificates, and Sign produces SignedCms. Each picks between the .NET Pkcs classes and
 * NativeCms according to the requested scheme. Encryption goes native only for RSAES algorithms
 * paired with a non-SHA1 OAEP hash, and signing goes native only for RSA-PSS; every other case
 * stays managed. The handle overloads wrap each IntPtr in a new X509Certificate2 and then follow
 * the same paths, while SmimeOids supplies the algorithm identifiers.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail.Smime
{
	internal class SmimeCrypto
	{
		public static byte[] Encrypt(X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
		{
			// Any algorithm at or after RAES_PKCS1_v15_128 in enum order, combined with an OAEP
			// hash other than SHA1, is handed to NativeCms, because the managed path below only
			// offers OAEP with SHA-1. For example, RAES_OAEP_256 with a non-SHA1 hash goes native,
			// while the same algorithm with SHA1 stays managed.
			if (algorithm >= EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128 && oaepHash != EASendMail.OaepHashAlgorithmType.OAEP_HASH_ALGORITHM_SHA1)
			{
				return EncryptRsaes(certificates, data, algorithm, oaepHash);
			}
			return EncryptManaged(certificates, data, algorithm, oaepHash);
		}

		public static byte[] EncryptWithHandles(IntPtr[] certificateHandles, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
		{
			// Each handle becomes a new certificate object at the same index, so recipients keep
			// the caller's order.
			X509Certificate2[] array = new X509Certificate2[certificateHandles.Length];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = new X509Certificate2(certificateHandles[i]);
			}
			return Encrypt(array, data, algorithm, oaepHash);
		}

		private static byte[] EncryptManaged(X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
		{
			ContentInfo contentInfo = new ContentInfo(data);
			CmsRecipientCollection cmsRecipientCollection = new CmsRecipientCollection();
			for (int i = 0; i < certificates.Length; i++)
			{
				// Algorithms at or after RAES_OAEP_128 in enum order get OAEP padding fixed to
				// SHA-1, and earlier ones use the default recipient padding.
				CmsRecipient recipient = algorithm >= EASendMail.EncryptionAlgorithmType.RAES_OAEP_128
					? new CmsRecipient(certificates[i], RSAEncryptionPadding.OaepSHA1)
					: new CmsRecipient(certificates[i]);
				cmsRecipientCollection.Add(recipient);
			}
			// The content cipher OID comes from SmimeOids, which maps each RSAES variant to the
			// AES OID of the same key size.
			EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(SmimeOids.GetEncryptionOid(algorithm))));
			if (IsRsaesPkcs1(algorithm))
			{
				// RSAES PKCS#1 v1.5 choices add a fixed Pkcs9DocumentName as an unprotected
				// attribute, which travels outside the encrypted content.
				envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName(ObfuscatedText.Decode(38665)));
			}
			// Encryption runs only after all recipients and attributes are in place; Encode then
			// returns the DER bytes.
			envelopedCms.Encrypt(cmsRecipientCollection);
			return envelopedCms.Encode();
		}

		private static byte[] EncryptManagedWithHandles(IntPtr[] certificateHandles, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
		{
			ContentInfo contentInfo = new ContentInfo(data);
			CmsRecipientCollection cmsRecipientCollection = new CmsRecipientCollection();
			for (int i = 0; i < certificateHandles.Length; i++)
			{
				// Every recipient here uses the default padding whatever the algorithm, unlike
				// EncryptManaged.
				CmsRecipient recipient = new CmsRecipient(new X509Certificate2(certificateHandles[i]));
				cmsRecipientCollection.Add(recipient);
			}
			EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(SmimeOids.GetEncryptionOid(algorithm))));
			if (IsRsaesPkcs1(algorithm))
			{
				envelopedCms.UnprotectedAttributes.Add(new Pkcs9DocumentName(ObfuscatedText.Decode(38654)));
			}
			envelopedCms.Encrypt(cmsRecipientCollection);
			return envelopedCms.Encode();
		}

		private static byte[] SignPss(SmimeSignerHandles signer, byte[] content, bool detached)
		{
			return NativeCms.Sign(signer, content, detached);
		}

		private static byte[] SignPss(SmimeSigner signer, byte[] content, bool detached)
		{
			return NativeCms.Sign(signer.ToHandles(), content, detached);
		}

		private static byte[] EncryptRsaes(X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
		{
			return NativeCms.Encrypt(certificates, data, algorithm, oaepHash);
		}

		public static byte[] Sign(SmimeSigner signer, byte[] content, bool detached)
		{
			// RSA-PSS signatures, with or without explicit parameters, are produced by NativeCms;
			// every other scheme uses SignedCms.
			if (signer.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS || signer.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
			{
				return SignPss(signer, content, detached);
			}
			return SignManaged(signer, content, detached);
		}

		private static byte[] SignManaged(SmimeSigner signer, byte[] content, bool detached)
		{
			// When detached is true, the content is left out of the encoded SignedCms and only the
			// signature data is returned.
			SignedCms signedCms = new SignedCms(new ContentInfo(content), detached);
			CmsSigner cmsSigner = new CmsSigner();
			for (int i = 0; i < signer.Chain.Length; i++)
			{
				cmsSigner.Certificates.Add(signer.Chain[i]);
			}
			cmsSigner.Certificate = signer.Certificate;
			cmsSigner.DigestAlgorithm = new Oid(SmimeOids.GetHashOid(signer.HashAlgorithm));
			if (signer.AddSigningTime)
			{
				// Pkcs9SigningTime built with no arguments records the current time as a signed
				// attribute.
				Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
				cmsSigner.SignedAttributes.Add(signingTime);
			}
			try
			{
				// The first attempt embeds the whole chain. If it throws for any reason, the catch
				// clears the extra certificates and retries with only the signer certificate. A
				// failure in the retry propagates to the caller.
				cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
				signedCms.ComputeSignature(cmsSigner);
			}
			catch
			{
				cmsSigner.Certificates.Clear();
				cmsSigner.Certificate = signer.Certificate;
				cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
				signedCms.ComputeSignature(cmsSigner);
			}
			return signedCms.Encode();
		}

		/// <summary>
		/// Mirrors the SmimeSigner overload, for callers that hold raw certificate handles.
		/// </summary>
		public static byte[] Sign(SmimeSignerHandles signer, byte[] content, bool detached)
		{
			if (signer.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS || signer.HashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
			{
				return SignPss(signer, content, detached);
			}
			return SignManaged(signer, content, detached);
		}

		private static byte[] SignManaged(SmimeSignerHandles signer, byte[] content, bool detached)
		{
			SignedCms signedCms = new SignedCms(new ContentInfo(content), detached);
			CmsSigner cmsSigner = new CmsSigner();
			for (int i = 0; i < signer.ChainHandles.Length; i++)
			{
				// Each chain handle is wrapped in a new certificate object. The signer handle is
				// wrapped again in the catch block when the fallback rebuilds the signer.
				cmsSigner.Certificates.Add(new X509Certificate2(signer.ChainHandles[i]));
			}
			cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);
			cmsSigner.DigestAlgorithm = new Oid(SmimeOids.GetHashOid(signer.HashAlgorithm));
			if (signer.AddSigningTime)
			{
				Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
				cmsSigner.SignedAttributes.Add(signingTime);
			}
			try
			{
				cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
				signedCms.ComputeSignature(cmsSigner);
			}
			catch
			{
				cmsSigner.Certificates.Clear();
				cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);
				cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
				signedCms.ComputeSignature(cmsSigner);
			}
			return signedCms.Encode();
		}

		private static bool IsRsaesPkcs1(EASendMail.EncryptionAlgorithmType algorithm)
		{
			// Only the three PKCS#1 v1.5 sizes count; the OAEP variants return false.
			if (algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_128 || algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_192 || algorithm == EASendMail.EncryptionAlgorithmType.RAES_PKCS1_v15_256)
			{
				return true;
			}
			return false;
		}
	}
}
