/*
 * Produces S/MIME CMS payloads: Encrypt builds enveloped data for the recipient certificates, Sign
 * builds signed data, and the *WithHandles entry points take raw certificate handles instead. Each
 * public method chooses between the .NET EnvelopedCms/SignedCms classes and zdblaazg routines.
 * RSA-PSS signatures and OAEP with a non-default hash go to zdblaazg, and everything else goes to
 * the framework. OID choices come from CmsAlgorithmOids, and the encoded bytes are returned to the
 * caller.
 */
using System;

using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using EASendMail;

internal class SmimeEncoder
{
    /// <summary>
    /// Encrypt mail with X509 certificate
    /// </summary>
    /// <returns>encrypted MIME as byte array</returns>
    public static byte[] Encrypt(X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {           
        // The >= test treats every enum value numerically at or after RAES_OAEP_128 as OAEP; with
        // the default OAEP hash these types fall through to EnvelopedCms, so RAES_OAEP_256 with
        // the default hash is enveloped there under the OID that GetEncryptionOid gives AES256.
        if( algorithm >= EncryptionAlgorithmType.RAES_OAEP_128 && oaepHash != default(OaepHashAlgorithmType))
        {
            return EncryptWithOaep(certificates, data, algorithm, oaepHash);
        }

        return EncryptWithEnvelopedCms(certificates, data, algorithm, oaepHash);
    }
    public static byte[] EncryptWithHandles(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        // Wraps each handle in a new X509Certificate2 in the same order, so the recipients match
        // the handle array one for one.
        X509Certificate2[] a = new X509Certificate2[certificates.Length];
        for (int i = 0; i < a.Length; i++)
        {
            a[i] = new X509Certificate2(certificates[i]);
        }

        return Encrypt(a, data, algorithm, oaepHash);
    }

    private static byte[] EncryptWithEnvelopedCms( X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        // The raw MIME bytes become the content, and each certificate becomes one recipient
        // identified by issuer and serial number.
        ContentInfo a = new ContentInfo(data);
        CmsRecipientCollection b;
        b = new CmsRecipientCollection();
        for (int i = 0; i < certificates.Length; i++)
        {
            CmsRecipient c;
            // OAEP types reach here only with the default (SHA1) OAEP hash.
            c = algorithm >= EncryptionAlgorithmType.RAES_OAEP_128
                ? new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, certificates[i], RSAEncryptionPadding.OaepSHA1)
                : new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, certificates[i]);
            b.Add(c);
        }

        EnvelopedCms d = new EnvelopedCms(a, new AlgorithmIdentifier(new Oid(CmsAlgorithmOids.GetEncryptionOid(algorithm))));

        // Only the three RAES_PKCS1_v15 types add an unprotected document-name attribute, whose
        // text comes from dblabat.zxaaqwex; all other types leave the unprotected attributes
        // empty.
        if (IsRsaPkcs1v15(algorithm))
        {
            d.UnprotectedAttributes.Add(new Pkcs9DocumentName(dblabat.zxaaqwex(30476)));
        }

        d.Encrypt(b);

        return d.Encode();
    }

    private static byte[] EncryptHandlesWithEnvelopedCms(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        ContentInfo a = new ContentInfo(data);
        CmsRecipientCollection b;
        b = new CmsRecipientCollection();
        for (int i = 0; i < certificates.Length; i++)
        {
            CmsRecipient c;
            // Same as EncryptWithEnvelopedCms except that recipients come from handles and no
            // padding argument is passed for any algorithm.
            c = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, new X509Certificate2(certificates[i]));
            b.Add(c);
        }

        EnvelopedCms d = new EnvelopedCms(a, new AlgorithmIdentifier(new Oid(CmsAlgorithmOids.GetEncryptionOid(algorithm))));

        if (IsRsaPkcs1v15(algorithm))
        { 
            d.UnprotectedAttributes.Add(new Pkcs9DocumentName(dblabat.zxaaqwex(30478)));
        }

        d.Encrypt(b);

        return d.Encode();
    }

    private static byte[] SignPssWithHandles(SignerHandleInfo signer, byte[] data, bool detached)
    {
        // Both PSS paths end in zdblaazg.zbtncyxd with a SignerHandleInfo; SignPss converts its
        // input through ToHandleInfo first.
        return zdblaazg.zbtncyxd(signer, data, detached);
    }
    private static byte[] SignPss(SignerCertificateInfo signer, byte[] data, bool detached)
    {
        return zdblaazg.zbtncyxd(signer.ToHandleInfo(), data, detached);
    }

    private static byte[] EncryptWithOaep( X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        return zdblaazg.zbtncyxa(certificates, data, algorithm, oaepHash);
    }

    /// <summary>
    /// Sign mail with X509 certificate
    /// </summary>
    /// <returns>signed MIME as byte array</returns>
    public static byte[] Sign(SignerCertificateInfo signer, byte[] data, bool detached)
    {            
        // Both PSS variants go to the handle-based PSS routine, and any other HashEncryption value
        // is signed with SignedCms.
        if (signer.HashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS || signer.HashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
        {
            return SignPss(signer, data, detached);
        }
        else
        {
            return SignWithSignedCms(signer, data, detached);
        }
    }
    private static byte[] SignWithSignedCms(SignerCertificateInfo signer, byte[] data, bool detached)
    {
        ContentInfo a = new ContentInfo(data);
        // When detached is true the signature does not embed the content, so the caller must send
        // the data alongside it; otherwise the content is embedded in the encoded output.
        SignedCms c = new SignedCms(a, detached);
        CmsSigner b = new CmsSigner();
        b.Certificate = signer.Certificate;
        b.DigestAlgorithm = new Oid(CmsAlgorithmOids.GetDigestOid(signer.HashAlgorithm));

        // Chain certificates are added as extra certificates so they can be embedded, in the order
        // of ChainCertificates.
        for (int i = 0; i < signer.ChainCertificates.Length; i++)
        {
            b.Certificates.Add(signer.ChainCertificates[i]);
        }

        if (signer.IncludeSigningTime)
        {
            // The parameterless signing-time attribute records the current time when it is
            // constructed and is signed along with the digest.
            Pkcs9SigningTime n = new Pkcs9SigningTime();
            b.SignedAttributes.Add(n);
        }

        try
        {
            // The first attempt embeds the whole chain. If ComputeSignature throws for any reason,
            // the retry clears the extra certificates, embeds only the signer certificate and
            // reassigns it. A second failure propagates to the caller.
            b.IncludeOption = X509IncludeOption.WholeChain;
            c.ComputeSignature(b);
        }
        catch
        {
            b.Certificates.Clear();
            b.IncludeOption = X509IncludeOption.EndCertOnly;
            b.Certificate = signer.Certificate;
            c.ComputeSignature(b);
        }

        return c.Encode();
    }


    /// <summary>
    /// Sign mail with X509 certificate
    /// </summary>
    /// <returns>signed MIME as byte array</returns>
    public static byte[] SignWithHandles(SignerHandleInfo signer, byte[] data, bool detached)
    {
        if (signer.HashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS || signer.HashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
        {
            return SignPssWithHandles(signer, data, detached);
        }
        else
        {
            return SignHandlesWithSignedCms(signer, data, detached);
        }
    }
    private static byte[] SignHandlesWithSignedCms(SignerHandleInfo signer, byte[] data, bool detached)
    {
        ContentInfo contentInfo = new ContentInfo(data);

        SignedCms signedCms = new SignedCms(contentInfo, detached);

        CmsSigner cmsSigner;
        cmsSigner = new CmsSigner();
        // Fresh X509Certificate2 objects are built from the handles, so the handles must still be
        // valid when this runs.
        cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);
        cmsSigner.DigestAlgorithm = new Oid(CmsAlgorithmOids.GetDigestOid(signer.HashAlgorithm));

        for (int i = 0; i < signer.ChainHandles.Length; i++)
        {
            cmsSigner.Certificates.Add(new X509Certificate2(signer.ChainHandles[i]));
        }

        if (signer.IncludeSigningTime)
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
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            cmsSigner.Certificate = new X509Certificate2(signer.CertificateHandle);
            signedCms.ComputeSignature(cmsSigner);
        }

        byte[] byteSignedMessage = signedCms.Encode();
        return byteSignedMessage;
    }

    private static bool IsRsaPkcs1v15(EncryptionAlgorithmType algorithm)
    {
        // Only the three RAES_PKCS1_v15 members match; the plain AES and OAEP types return false.
        return algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_128 || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_192 || algorithm == EncryptionAlgorithmType.RAES_PKCS1_v15_256;
    }
}
