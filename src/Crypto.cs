/*
 * Builds encrypted and signed CMS messages from raw content bytes. Encryption wraps the content in
 * an EnvelopedCms with one recipient entry per certificate, and signing wraps it in a SignedCms
 * with one signer plus optional extra certificates. Callers may pass either X509Certificate2
 * objects or native certificate handles. Handle-based encryption wraps the handles and re-enters
 * the object path, while object-based RSA-PSS signing is turned into handles by ToSignOptions.
 * RSA-OAEP with a non-SHA1 hash and RSA-PSS signing are handed to CEncryptionEx. EncryptionTools
 * maps the enum choices to the OID strings the CMS classes need.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Principal;
using System.Security.AccessControl;
using EASendMail;

/// <summary>
/// Stateless static entry points for encryption and signing; each call builds its own CMS object
/// and returns its encoded bytes.
/// </summary>
internal class CEncryption
{
    // encrypt mail with x.509 certificates
	public static byte[] EncryptMessage(
            X509Certificate2[] certificates,
            byte[] pContent,
            EncryptionAlgorithmType encryptionAlgType,
            OaepHashAlgorithmType oaepHashAlg)
    {
        // Only an OAEP type with a hash other than SHA1 goes to CEncryptionEx. For example,
        // RAES_OAEP_256 with SHA256 is delegated, while RAES_OAEP_256 with SHA1, or any non-OAEP
        // type, stays on the EnvelopedCms path below.
        if ((encryptionAlgType == EncryptionAlgorithmType.RAES_OAEP_128 ||
            encryptionAlgType == EncryptionAlgorithmType.RAES_OAEP_192 ||
            encryptionAlgType == EncryptionAlgorithmType.RAES_OAEP_256) &&
            oaepHashAlg != OaepHashAlgorithmType.SHA1)
        {
              return EncryptMessageEx(certificates, pContent, encryptionAlgType, oaepHashAlg);
        }
        return EncryptMessageInternal(certificates, pContent, encryptionAlgType, oaepHashAlg);
    }

	// encrypt mail with certificate handles
	public static byte[] EncryptMessage(
            nint[] certificates,
            byte[] pContent,
            EncryptionAlgorithmType encryptionAlgType,
            OaepHashAlgorithmType oaepHashAlg)
	{
        // Each handle becomes one certificate object at the same index, so the recipient order
        // matches the input; an empty array produces an envelope request with no recipients.
        X509Certificate2[] certs = new X509Certificate2[certificates.Length];
        for(int i = 0; i < certs.Length; i++)
        {
		   certs[i] = new X509Certificate2(certificates[i]);
        }

        return EncryptMessage(certs, pContent, encryptionAlgType, oaepHashAlg);
	}

    private static byte[] EncryptMessageInternal(
            X509Certificate2[] certificates,
            byte[] pContent,
            EncryptionAlgorithmType encryptionAlgType,
            OaepHashAlgorithmType oaepHashAlg)
    {
		var recipients = new CmsRecipientCollection();
		ContentInfo contentInfo = new ContentInfo(pContent);

		for(int i = 0; i < certificates.Length; i++)
		{
			// An OAEP type can only reach this point with SHA1 as its hash, because of the
			// dispatch in EncryptMessage, so OaepSHA1 padding matches the request. Every other
			// type uses CmsRecipient's default key transport.
			var recipient = IsOaep(encryptionAlgType)
				? new CmsRecipient(certificates[i], RSAEncryptionPadding.OaepSHA1)
				: new CmsRecipient(certificates[i]);
			recipients.Add(recipient);
		}

		// The content cipher comes from GetAlgoOid. Every RAES type maps to AES-CBC of the same
		// key size, so for example RAES_PKCS1_v15_192 and ENCRYPTION_ALGORITHM_AES192 use the same
		// content cipher.
		EnvelopedCms envelopedCms = new EnvelopedCms(
			contentInfo,
			new AlgorithmIdentifier(new Oid(EncryptionTools.GetAlgoOid(encryptionAlgType))));

        // This unprotected document-name attribute is the only thing that sets the RAES_PKCS1_v15
        // types apart from the plain AES entries of the same size on this path.
        if (IsPkcs1v15(encryptionAlgType))  // RAES_PKCS1_v15_128|192|256
        {
            envelopedCms.UnprotectedAttributes.Add(
                new Pkcs9DocumentName("EASendMail"));
        }

		// Encrypt generates the content key, encrypts the content and wraps the key for each
		// recipient; Encode is only meaningful after this step.
		envelopedCms.Encrypt(recipients);

		return envelopedCms.Encode();
    }

	/// <summary>
	/// A thin forwarder, so that the OAEP-with-SHA2 choice in EncryptMessage has one named target.
	/// </summary>
	private static byte[] EncryptMessageEx(
            X509Certificate2[] certificates,
            byte[] pContent,
            EncryptionAlgorithmType encryptionAlgType,
            OaepHashAlgorithmType oaepHashAlg)
    {
        return CEncryptionEx.EncryptMessage(certificates, pContent, encryptionAlgType, oaepHashAlg);
    }

    /// <summary>
    /// True only for the three RAES_OAEP key sizes.
    /// </summary>
    private static bool IsOaep(EncryptionAlgorithmType encAlgoType)
    {
        return encAlgoType == EncryptionAlgorithmType.RAES_OAEP_128 ||
            encAlgoType == EncryptionAlgorithmType.RAES_OAEP_192 ||
            encAlgoType == EncryptionAlgorithmType.RAES_OAEP_256;
    }

    /// <summary>
    /// Marks the RAES_PKCS1_v15 key sizes that receive the extra unprotected attribute in
    /// EncryptMessageInternal.
    /// </summary>
    private static bool IsPkcs1v15(EncryptionAlgorithmType encAlgoType)
    {
        return encAlgoType == EncryptionAlgorithmType.RAES_PKCS1_v15_128 ||
            encAlgoType == EncryptionAlgorithmType.RAES_PKCS1_v15_192 ||
            encAlgoType == EncryptionAlgorithmType.RAES_PKCS1_v15_256;
    }

    // Sign a message with certificate handles
	private static byte[] SignMessageEx(
			zSignOptions signOption,
			byte[] pContent,
			bool detached) 
	{
		// The handle-based RSA-PSS path passes the options to CEncryptionEx unchanged.
		return CEncryptionEx.SignMessage(
			signOption, 
			pContent,
			detached);
	}

    /// <summary>
    /// The object-based RSA-PSS path converts the certificate into handle-based options first, so
    /// CEncryptionEx only ever receives the handle form.
    /// </summary>
    private static byte[] SignMessageEx(
            zx509Certificate cert,
            byte[] pContent,
            bool detached)
    {
        // RFC 4056
        return CEncryptionEx.SignMessage(
            cert.ToSignOptions(),
            pContent,
            detached);
    }

    // Sign a message with x.509 certificate
    public static byte[] SignMessage(
            zx509Certificate cert,
            byte[] pContent,
            bool detached)
    {
        // RFC 4056
        if (cert.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS ||
            cert.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
        {
            // Both PSS variants are delegated; every other signature scheme is produced by
            // SignedCms in SignMessageInternal.
            return SignMessageEx(
                cert,
                pContent,
                detached);
        }

        // others
        return SignMessageInternal(
            cert,
            pContent,
            detached);
    }

    /// <summary>
    /// Signs with SignedCms using the certificate objects directly. It tries to embed the whole
    /// chain first and falls back to embedding only the signer certificate.
    /// </summary>
    private static byte[] SignMessageInternal(
            zx509Certificate cert,
            byte[] pContent,
            bool detached)
    {
        var signerInfo = new CmsSigner();
        signerInfo.Certificate = cert.cert;

        // When detached is true the signature still covers pContent, but the encoded output leaves
        // the content out, so a verifier must supply it separately.
        SignedCms signedCms = new SignedCms(new ContentInfo(pContent), detached);

        // Hash types without an explicit mapping fall back to SHA1 in GetHashOid.
        signerInfo.DigestAlgorithm = new Oid(EncryptionTools.GetHashOid(cert.HashAlgType));

        // add extra certificates before SignCms. so that these certificates can be
        // included in SignedCms.
        for (var i = 0; i < cert.Certificates.Length; i++)
        {
            // Adding the extra certificates to the signer's collection is what makes them part of
            // the encoded SignedCms.
            signerInfo.Certificates.Add(cert.Certificates[i]);
        }

        // Timestamp only adds a signed signing-time attribute taken from the local clock when the
        // signature is computed; no timestamp token is requested.
        if (cert.Timestamp)
        {
            var signingTime = new Pkcs9SigningTime();
            signerInfo.SignedAttributes.Add(signingTime);
        }

        try
        {
            // WholeChain asks SignedCms to build and embed the signer's chain, which can throw if
            // the chain cannot be built.
            signerInfo.IncludeOption = X509IncludeOption.WholeChain;
            signedCms.ComputeSignature(signerInfo);
        }
        catch
        {
            // The retry drops the extra certificates as well as the chain. If this second
            // ComputeSignature also throws, the exception reaches the caller.
            signerInfo.Certificates.Clear();

            // The certificate chain may be invalid or incomplete.
            signerInfo.Certificate = cert.cert;

            signerInfo.IncludeOption = X509IncludeOption.EndCertOnly;
            signedCms.ComputeSignature(signerInfo);
        }

        // The returned bytes are the DER encoding of the signed message, with the content embedded
        // unless detached was set.
        return signedCms.Encode();
    }

    // Sign a message with certificate handles
    public static byte[] SignMessage(
            zSignOptions signOption,
            byte[] pContent,
            bool detached)
    {
        // RFC 4056
        if (signOption.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS ||
            signOption.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
        {
            return SignMessageEx(
                signOption,
                pContent,
                detached);
        }

        // others
        return SignMessageInternal(
            signOption,
            pContent,
            detached);
    }

    private static byte[] SignMessageInternal(
            zSignOptions signOption,
            byte[] pContent,
            bool detached)
    {
        // Handles are wrapped into certificate objects so the same SignedCms steps as the
        // object-based overload can run.
        X509Certificate2 cert = new X509Certificate2(signOption.cert);
        var certs = new X509Certificate2[signOption.certs.Length];
        for (var index = 0; index < signOption.certs.Length; index++)
        {
            certs[index] = new X509Certificate2(signOption.certs[index]);
        }

        var signerInfo = new CmsSigner();
        signerInfo.Certificate = cert;

        // add extra certificates before SignCms. so that these certificates can be
        // included in SignedCms.
        for (var i = 0; i < certs.Length; i++)
        {
            signerInfo.Certificates.Add(certs[i]);
        }
        // The hash and timestamp choices come from the options object, whose defaults are SHA256
        // and signing time on.
        SignatureHashAlgorithmType hashType = signOption.hashType;
        SignedCms signedCms = new SignedCms(new ContentInfo(pContent), detached);
        signerInfo.DigestAlgorithm = new Oid(EncryptionTools.GetHashOid(hashType));

        if(signOption.timestamp)
        {
             var signingTime = new Pkcs9SigningTime();
             signerInfo.SignedAttributes.Add(signingTime);
        }

        try
        {
            signerInfo.IncludeOption = X509IncludeOption.WholeChain;
            signedCms.ComputeSignature(signerInfo);
        }
        catch
        {
            // Same fallback as the object-based overload: the extra certificates are cleared and
            // only the signer certificate is embedded, and a second failure propagates.
            signerInfo.Certificates.Clear();

            // The certificate chain may be invalid or incomplete.
            signerInfo.Certificate = cert;

            signerInfo.IncludeOption = X509IncludeOption.EndCertOnly;
            signedCms.ComputeSignature(signerInfo);
        }

        return signedCms.Encode();
    }
}

/// <summary>
/// A handle-based signing request. Its defaults are no signer handle, no extra certificates,
/// signing time on and SHA256.
/// </summary>
class zSignOptions {
    public SignatureHashEncryptionType SignatureHashEncryption;
    public IntPtr cert = IntPtr.Zero;
    public IntPtr[] certs = new IntPtr[0];
    public bool timestamp = true;
    public SignatureHashAlgorithmType hashType = SignatureHashAlgorithmType.SHA256;
}
/// <summary>
/// An object-based signing request. ToSignOptions copies it field by field into the handle form
/// used by the RSA-PSS path.
/// </summary>
class zx509Certificate {
    public X509Certificate2 cert;
    public SignatureHashEncryptionType SignatureHashEncryption;
    public zSignOptions ToSignOptions()
    {
        zSignOptions o = new zSignOptions();
        o.cert = cert.Handle;
        // The handle array has the same length and order as Certificates, so an empty Certificates
        // array yields an empty certs array.
        o.certs = new IntPtr[Certificates.Length];
        for(int i = 0; i < Certificates.Length; i++) {
            o.certs[i] = Certificates[i].Handle;
        }
        o.timestamp = Timestamp;
        o.hashType = HashAlgType;
        o.SignatureHashEncryption = SignatureHashEncryption;
        return o;
    }

    public X509Certificate2[] Certificates = new X509Certificate2[0];
    public bool Timestamp = true;
    public SignatureHashAlgorithmType HashAlgType = SignatureHashAlgorithmType.SHA256;
}

class EncryptionTools
{
	/// <summary>
	/// Maps the chosen algorithm to the content-encryption OID; any value not listed falls back to
	/// RC2-CBC.
	/// </summary>
	public static string GetAlgoOid(EncryptionAlgorithmType encAlgoType)
	{
		string oid;

		switch (encAlgoType)
		{
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC2:
				oid = CryptoOids.OID_RSA_RC2CBC;
				break;
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_RC4:
				oid = CryptoOids.OID_RSA_RC4;
				break;
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_DES:
				oid = CryptoOids.OID_OIWSEC_desCBC;
				break;
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_3DES:
				oid = CryptoOids.OID_RSA_DES_EDE3_CBC;
				break;
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128:
				oid = CryptoOids.OID_NIST_AES128_CBC;
				break;
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES192:
				oid = CryptoOids.OID_NIST_AES192_CBC;
				break;
			case EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES256:
				oid = CryptoOids.OID_NIST_AES256_CBC;
				break;
			case EncryptionAlgorithmType.RAES_PKCS1_v15_128:
				oid = CryptoOids.OID_NIST_AES128_CBC;
				break;
			case EncryptionAlgorithmType.RAES_PKCS1_v15_192:
				oid = CryptoOids.OID_NIST_AES192_CBC;
				break;
			case EncryptionAlgorithmType.RAES_PKCS1_v15_256:
				oid = CryptoOids.OID_NIST_AES256_CBC;
				break;
			case EncryptionAlgorithmType.RAES_OAEP_128:
				oid = CryptoOids.OID_NIST_AES128_CBC;
				break;
			case EncryptionAlgorithmType.RAES_OAEP_192:
				oid = CryptoOids.OID_NIST_AES192_CBC;
				break;
			case EncryptionAlgorithmType.RAES_OAEP_256:
				oid = CryptoOids.OID_NIST_AES256_CBC;
				break;
			default:
				oid = CryptoOids.OID_RSA_RC2CBC;
				break;
		}

        return (oid);
	}

	/// <summary>
	/// Maps the hash type to its digest OID; anything other than SHA256, SHA384, SHA512 or MD5
	/// yields SHA1.
	/// </summary>
	public static string GetHashOid(SignatureHashAlgorithmType hashType)
	{
		string oid;

		switch (hashType)
		{
			case SignatureHashAlgorithmType.SHA256:
				oid = CryptoOids.OID_NIST_sha256;
				break;
			case SignatureHashAlgorithmType.SHA384:
				oid = CryptoOids.OID_NIST_sha384;
				break;
			case SignatureHashAlgorithmType.SHA512:
				oid = CryptoOids.OID_NIST_sha512;
				break;
			case SignatureHashAlgorithmType.MD5:
				oid = CryptoOids.OID_RSA_MD5;
				break;
			default:
				oid = CryptoOids.OID_OIWSEC_sha1;
				break;
		}

		return oid;

	}
}
