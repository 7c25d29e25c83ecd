/*
 * Builds S/MIME CMS messages and returns their DER-encoded bytes. SmimeEncrypt wraps content in an
 * EnvelopedCms for one or more recipient certificates, and SmimeSign wraps it in a SignedCms. Each
 * entry point accepts either managed X509Certificate2 objects or native certificate handles; the
 * handle forms wrap each handle in an X509Certificate2 before use. OAEP with a non-default hash
 * and RSA-PSS signatures skip the System.Security.Cryptography.Pkcs path and go to
 * CmsMessageCrypto. SmimeOid turns the algorithm enums into OID strings for the content cipher and
 * the digest.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Resources;
using System.IO.Compression;
using Microsoft.Win32;
using EASendMail;

internal class SmimeCms
{
	/// <summary>
	/// Routing depends on enum order: any value at or above RAES_OAEP_128 counts as OAEP. Only an
	/// OAEP algorithm paired with a non-default OAEP hash goes to CmsMessageCrypto. Every other
	/// case goes to EncryptEnvelope, including OAEP with the default hash.
	/// </summary>
	public static byte[] SmimeEncrypt(X509Certificate2[] recipients, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
	{
		if(algorithm >= EncryptionAlgorithmType.RAES_OAEP_128 && oaepHash != default(OaepHashAlgorithmType))
		{
			return SmimeCms.EncryptWithOaep(recipients, content, algorithm, oaepHash);
		}

		return SmimeCms.EncryptEnvelope(recipients, content, algorithm, oaepHash);
	}

	/// <summary>
	/// Each native handle becomes a new X509Certificate2, and the managed overload then does the
	/// routing, so both forms behave alike. A null array throws at recipients.Length.
	/// </summary>
	public static byte[] SmimeEncrypt(IntPtr[] recipients, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
	{
		X509Certificate2[] certificates = new X509Certificate2[recipients.Length];
		for(int i = 0; i < certificates.Length; i++)
		{
			certificates[i] = new X509Certificate2(recipients[i]);
		}

		return SmimeCms.SmimeEncrypt(certificates, content, algorithm, oaepHash);
	}

	/// <summary>
	/// Adds one CmsRecipient per certificate, in array order. The oaepHash parameter is never read
	/// here; the padding is chosen from the algorithm alone.
	/// </summary>
	private static byte[] EncryptEnvelope(X509Certificate2[] recipients, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
	{
		ContentInfo contentInfo = new ContentInfo(content);

		CmsRecipientCollection recipientCollection = new CmsRecipientCollection();
		for(int i = 0; i < recipients.Length; i++)
		{
			// OAEP types reach here only with the default (SHA1) OAEP hash.
			CmsRecipient recipient = algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
				? new CmsRecipient(recipients[i], RSAEncryptionPadding.OaepSHA1)
				: new CmsRecipient(recipients[i]);
			recipientCollection.Add(recipient);
		}

		// The content cipher comes from the algorithm type.
		EnvelopedCms envelope = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(SmimeOid.AlgorithmOID(algorithm))));

		// Only the three PKCS#1 v1.5 key-transport types get an unprotected document-name
		// attribute. OAEP and plain cipher types leave UnprotectedAttributes empty.
		if(SmimeCms.IsRsaEncryptionType(algorithm))
		{
			envelope.UnprotectedAttributes.Add(new Pkcs9DocumentName("Encrypted Message"));
		}

		// Encode serialises the envelope produced by Encrypt, so this order must stay.
		envelope.Encrypt(recipientCollection);

		return envelope.Encode();
	}

	/// <summary>
	/// Follows the same steps as the certificate overload, except that each handle is wrapped in a
	/// new X509Certificate2 inside the loop.
	/// </summary>
	private static byte[] EncryptEnvelope(IntPtr[] recipients, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
	{
		ContentInfo contentInfo = new ContentInfo(content);

		CmsRecipientCollection recipientCollection = new CmsRecipientCollection();
		for(int i = 0; i < recipients.Length; i++)
		{
			CmsRecipient recipient = algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
				? new CmsRecipient(new X509Certificate2(recipients[i]), RSAEncryptionPadding.OaepSHA1)
				: new CmsRecipient(new X509Certificate2(recipients[i]));
			recipientCollection.Add(recipient);
		}

		EnvelopedCms envelope = new EnvelopedCms(contentInfo, new AlgorithmIdentifier(new Oid(SmimeOid.AlgorithmOID(algorithm))));

		if(SmimeCms.IsRsaEncryptionType(algorithm))
		{
			envelope.UnprotectedAttributes.Add(new Pkcs9DocumentName("Encrypted Message"));
		}

		envelope.Encrypt(recipientCollection);

		return envelope.Encode();
	}

	/// <summary>
	/// CmsMessageCrypto takes the handle form of the signer. The SmimeSigner overload converts with
	/// ToHandle first.
	/// </summary>
	private static byte[] SignWithPss(SmimeSignerHandle signer, byte[] content, bool detached)
	{
		return CmsMessageCrypto.Sign(signer, content, detached);
	}

	private static byte[] SignWithPss(SmimeSigner signer, byte[] content, bool detached)
	{
		return CmsMessageCrypto.Sign(signer.ToHandle(), content, detached);
	}

	private static byte[] EncryptWithOaep(X509Certificate2[] recipients, byte[] content, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
	{
		return CmsMessageCrypto.Encrypt(recipients, content, algorithm, oaepHash);
	}

	/// <summary>
	/// Either PSS variant takes the CmsMessageCrypto path. Every other SignatureHashEncryption
	/// value is signed through SignedCms.
	/// </summary>
	public static byte[] SmimeSign(SmimeSigner signer, byte[] content, bool detached)
	{
		if(signer.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS || signer.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
		{
			return SmimeCms.SignWithPss(signer, content, detached);
		}

		return SmimeCms.SignEnvelope(signer, content, detached);
	}

	/// <summary>
	/// detached decides whether the content is left out of the encoded SignedCms, leaving only the
	/// signature over it.
	/// </summary>
	private static byte[] SignEnvelope(SmimeSigner signer, byte[] content, bool detached)
	{
		SignedCms signedCms = new SignedCms(new ContentInfo(content), detached);

		CmsSigner cmsSigner = new CmsSigner();
		// Hash types outside DigestOID's named cases get its fallback digest OID.
		cmsSigner.DigestAlgorithm = new Oid(SmimeOid.DigestOID(signer.SignatureHashAlgorithm));

		// Extra certificates are added in array order and are embedded only if the first
		// WholeChain attempt succeeds.
		for(int i = 0; i < signer.SignatureCertificates.Length; i++)
		{
			cmsSigner.Certificates.Add(signer.SignatureCertificates[i]);
		}

		cmsSigner.Certificate = signer.Certificate;

		if(signer.IncludeSigningTime)
		{
			// With no argument, Pkcs9SigningTime takes the current time. Because it is a signed
			// attribute, the signature covers it.
			Pkcs9SigningTime signingTime = new Pkcs9SigningTime();
			cmsSigner.SignedAttributes.Add(signingTime);
		}

		try
		{
			// The first attempt embeds the whole chain. If chain building or signing throws
			// anything, the catch retries once with the signer certificate alone. An exception
			// from that retry reaches the caller.
			cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
			signedCms.ComputeSignature(cmsSigner);
		}
		catch
		{
			// Clearing drops the extra certificates added above, so the retried message carries
			// only the end certificate.
			cmsSigner.Certificates.Clear();
			cmsSigner.Certificate = signer.Certificate;
			cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
			signedCms.ComputeSignature(cmsSigner);
		}

		return signedCms.Encode();
	}

	public static byte[] SmimeSign(SmimeSignerHandle signer, byte[] content, bool detached)
	{
		if(signer.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS || signer.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
		{
			return SmimeCms.SignWithPss(signer, content, detached);
		}

		return SmimeCms.SignEnvelope(signer, content, detached);
	}

	private static byte[] SignEnvelope(SmimeSignerHandle signer, byte[] content, bool detached)
	{
		SignedCms signedCms = new SignedCms(new ContentInfo(content), detached);

		CmsSigner cmsSigner = new CmsSigner();
		// The signer certificate and each extra certificate handle are wrapped in fresh
		// X509Certificate2 objects. The handles themselves are not touched.
		cmsSigner.Certificate = new X509Certificate2(signer.Certificate);
		cmsSigner.DigestAlgorithm = new Oid(SmimeOid.DigestOID(signer.SignatureHashAlgorithm));

		for(int i = 0; i < signer.SignatureCertificates.Length; i++)
		{
			cmsSigner.Certificates.Add(new X509Certificate2(signer.SignatureCertificates[i]));
		}

		if(signer.IncludeSigningTime)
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
			// A new certificate object is made from the same handle for the retry.
			cmsSigner.Certificate = new X509Certificate2(signer.Certificate);
			cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
			signedCms.ComputeSignature(cmsSigner);
		}

		return signedCms.Encode();
	}

	/// <summary>
	/// Matches the three PKCS#1 v1.5 types by value, not by enum range. OAEP and plain cipher types
	/// return false.
	/// </summary>
	private static bool IsRsaEncryptionType(EncryptionAlgorithmType algorithm)
	{
		return (algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_128 || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_192) || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_256;
	}
}

/// <summary>
/// Signer settings expressed with native certificate handles. IntPtr.Zero and the empty array mean
/// nothing is set until the caller fills them in.
/// </summary>
internal class SmimeSignerHandle
{
	public SignatureHashEncryptionType SignatureHashEncryption;

	public IntPtr Certificate = IntPtr.Zero;

	public IntPtr[] SignatureCertificates = new IntPtr[0];

	public bool IncludeSigningTime = true;

	public SignatureHashAlgorithmType SignatureHashAlgorithm = SignatureHashAlgorithmType.SHA256;
}

/// <summary>
/// Managed signer settings. Certificate has no default and must be set before signing or calling
/// ToHandle.
/// </summary>
internal class SmimeSigner
{
	public X509Certificate2 Certificate;

	public SignatureHashEncryptionType SignatureHashEncryption;

	public X509Certificate2[] SignatureCertificates = new X509Certificate2[0];

	public bool IncludeSigningTime = true;

	public SignatureHashAlgorithmType SignatureHashAlgorithm = SignatureHashAlgorithmType.SHA256;

	/// <summary>
	/// Copies each certificate's Handle, so the result points at the same certificates rather than
	/// at copies. A null Certificate throws only at the last assignment, after the other fields are
	/// filled.
	/// </summary>
	public SmimeSignerHandle ToHandle()
	{
		SmimeSignerHandle handle = new SmimeSignerHandle();
		handle.SignatureCertificates = new IntPtr[this.SignatureCertificates.Length];
		for (int i = 0; i < this.SignatureCertificates.Length; i++)
		{
			handle.SignatureCertificates[i] = this.SignatureCertificates[i].Handle;
		}

		handle.IncludeSigningTime = this.IncludeSigningTime;
		handle.SignatureHashEncryption = this.SignatureHashEncryption;
		handle.SignatureHashAlgorithm = this.SignatureHashAlgorithm;
		handle.Certificate = this.Certificate.Handle;
		return handle;
	}
}

internal class SmimeOid
{
	/// <summary>
	/// Any value without a case keeps the initial value, which is the same one the RC2 case sets.
	/// </summary>
	public static string AlgorithmOID(EncryptionAlgorithmType algorithm)
	{
		string oid = "1.2.840.113549.3.2";
		switch(algorithm)
		{
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
			{
				oid = "1.2.840.113549.3.2";
				break;
			}
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
			{
				oid = "1.2.840.113549.3.4";
				break;
			}
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
			{
				oid = "1.3.14.3.2.7";
				break;
			}
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
			{
				oid = "1.2.840.113549.3.7";
				break;
			}
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
			{
				oid = "2.16.840.1.101.3.4.1.2";
				break;
			}
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
			{
				oid = "2.16.840.1.101.3.4.1.22";
				break;
			}
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
			{
				oid = "2.16.840.1.101.3.4.1.42";
				break;
			}
			// The RAES types reuse the AES OID of matching key size. The RSA padding that sets
			// them apart is chosen in SmimeCms, not here.
			case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
			{
				oid = "2.16.840.1.101.3.4.1.2";
				break;
			}
			case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
			{
				oid = "2.16.840.1.101.3.4.1.22";
				break;
			}
			case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
			{
				oid = "2.16.840.1.101.3.4.1.42";
				break;
			}
			case EncryptionAlgorithmType.RAES_OAEP_128:
			{
				oid = "2.16.840.1.101.3.4.1.2";
				break;
			}
			case EncryptionAlgorithmType.RAES_OAEP_192:
			{
				oid = "2.16.840.1.101.3.4.1.22";
				break;
			}
			case EncryptionAlgorithmType.RAES_OAEP_256:
			{
				oid = "2.16.840.1.101.3.4.1.42";
				break;
			}
		}

		return oid;
	}

	/// <summary>
	/// The initial value and the default case hold the same OID. Any hash type outside the four
	/// named cases therefore gets that fallback.
	/// </summary>
	public static string DigestOID(SignatureHashAlgorithmType algorithm)
	{
		string oid = "1.3.14.3.2.26";
		switch(algorithm)
		{
			case SignatureHashAlgorithmType.SHA256:
			{
				oid = "2.16.840.1.101.3.4.2.1";
				break;
			}
			case SignatureHashAlgorithmType.SHA384:
			{
				oid = "2.16.840.1.101.3.4.2.2";
				break;
			}
			case SignatureHashAlgorithmType.SHA512:
			{
				oid = "2.16.840.1.101.3.4.2.3";
				break;
			}
			case SignatureHashAlgorithmType.MD5:
			{
				oid = "1.2.840.113549.2.5";
				break;
			}
			default:
			{
				oid = "1.3.14.3.2.26";
				break;
			}
		}

		return oid;
	}
}
