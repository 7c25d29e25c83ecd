/*
 * Builds the unmanaged pieces for encrypting content to several X.509 recipients, with an OAEP
 * setting picked by hash. Encrypt turns certificates into native handles and passes them, with the
 * content and algorithm choices, to zyltnwnm. The helpers fill zpceytgc structures in HGlobal
 * memory. CreateOaepParameters copies one of three static byte tables. CreateRecipientEncodeInfos
 * lays out one recipient per certificate, all sharing those parameters; AcquireContext tries
 * zfsmgnoc with four flag sets, and EncodeCurrentTime encodes the current UTC time.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using EASendMail;
internal partial class OaepEnvelopeEncryptor
{
	/// <summary>
	/// Filled once by the static constructor; the three tables have the same length, and
	/// CreateOaepParameters copies one of them per call.
	/// </summary>
	private static byte[] Sha256OaepParameters;
	private static byte[] Sha384OaepParameters;
	private static byte[] Sha512OaepParameters;
	/// <summary>
	/// Returns a length and pointer pair whose pointer is a fresh HGlobal copy of the chosen table,
	/// owned by the caller. For any hash value other than the three listed, no case matches and
	/// both fields stay zero.
	/// </summary>
	private static zpceytgc.zwldhmln CreateOaepParameters(OaepHashAlgorithmType hashAlgorithm)
	{
		zpceytgc.zwldhmln parameters = default(zpceytgc.zwldhmln);
		switch (hashAlgorithm)
		{
		case OaepHashAlgorithmType.SHA256:
			parameters.zcykbrov = (uint)OaepEnvelopeEncryptor.Sha256OaepParameters.Length;
			parameters.zcykbrow = Marshal.AllocHGlobal(OaepEnvelopeEncryptor.Sha256OaepParameters.Length + 1);
			Marshal.Copy(OaepEnvelopeEncryptor.Sha256OaepParameters, 0, parameters.zcykbrow, OaepEnvelopeEncryptor.Sha256OaepParameters.Length);
			break;
		case OaepHashAlgorithmType.SHA384:
			parameters.zcykbrov = (uint)OaepEnvelopeEncryptor.Sha384OaepParameters.Length;
			parameters.zcykbrow = Marshal.AllocHGlobal(OaepEnvelopeEncryptor.Sha384OaepParameters.Length + 1);
			Marshal.Copy(OaepEnvelopeEncryptor.Sha384OaepParameters, 0, parameters.zcykbrow, OaepEnvelopeEncryptor.Sha384OaepParameters.Length);
			break;
		case OaepHashAlgorithmType.SHA512:
			parameters.zcykbrov = (uint)OaepEnvelopeEncryptor.Sha512OaepParameters.Length;
			parameters.zcykbrow = Marshal.AllocHGlobal(OaepEnvelopeEncryptor.Sha512OaepParameters.Length + 1);
			Marshal.Copy(OaepEnvelopeEncryptor.Sha512OaepParameters, 0, parameters.zcykbrow, OaepEnvelopeEncryptor.Sha512OaepParameters.Length);
			break;
		}
		return parameters;
	}
	/// <summary>
	/// Calls zfsmgnoc with each flag set in turn and returns the first handle it yields; zpmdelde
	/// is in every set. If all four calls fail, the parameterless Win32Exception picks up the last
	/// Win32 error, so it reports the final attempt.
	/// </summary>
	private static IntPtr AcquireContext(uint providerType, string providerName)
	{
		uint[] flagSets = new uint[]
		{
			zpceytgc.zpmdelde,
			zpceytgc.zpmdelde | zpceytgc.zpmdeldb,
			zpceytgc.zpmdelde | zpceytgc.zpmdeldc,
			zpceytgc.zpmdelde | zpceytgc.zpmdeldc | zpceytgc.zpmdeldb
		};
		IntPtr result = new IntPtr(0);
		for (int i = 0; i < flagSets.Length; i++)
		{
			if (zpceytgc.zfsmgnoc(ref result, null, providerName, providerType, flagSets[i]))
			{
				return result;
			}
		}
		throw new Win32Exception();
	}
	/// <summary>
	/// Writes one recipient entry per certificate into a single HGlobal block of recipientSize
	/// times n bytes and returns it. Each entry points at its own key-transport struct, so two
	/// buffers are allocated per certificate and recorded in allocations, which must hold at least
	/// 2n slots. Every entry shares the oaepParameters pointer, which must stay allocated while the
	/// returned block is in use.
	/// </summary>
	private static IntPtr CreateRecipientEncodeInfos(zpceytgc.zwldhmmg[] certificateInfos, zpceytgc.zwldhmln oaepParameters, IntPtr[] allocations)
	{
		int recipientSize = Marshal.SizeOf(typeof(zpceytgc.zwldhmmb));
		IntPtr recipients = Marshal.AllocHGlobal(recipientSize * certificateInfos.Length + 1);
		int allocationIndex = 0;
		for (int i = 0; i < certificateInfos.Length; i++)
		{
			zpceytgc.zwldhmmg certificateInfo = certificateInfos[i];
			zpceytgc.zwldhmmd structure = default(zpceytgc.zwldhmmd);
			structure.zhpomkyy = (uint)Marshal.SizeOf(typeof(zpceytgc.zwldhmmd));
			structure.zhpomkyz.zrdvftaj = zpceytgc.zpmdelel;
			structure.zhpomkyz.zrdvftak.zcykbrov = oaepParameters.zcykbrov;
			structure.zhpomkyz.zrdvftak.zcykbrow = oaepParameters.zcykbrow;
			structure.zhpomkza = IntPtr.Zero;
			structure.zhpomkzb = UIntPtr.Zero;
			structure.zhpomkzc.zusoywqs = certificateInfo.zrbldbhl.zbqdpadq.zusoywqs;
			structure.zhpomkzc.zusoywqt = certificateInfo.zrbldbhl.zbqdpadq.zusoywqt;
			structure.zhpomkzc.zusoywqu = certificateInfo.zrbldbhl.zbqdpadq.zusoywqu;
			structure.zhpomkzd.zaenifnh = zpceytgc.zpmdelev;
			structure.zhpomkzd.zaenifni.zjkxckpp.zyhrgpmh.zoudjctb = certificateInfo.zrbldbhh.zoudjctb;
			structure.zhpomkzd.zaenifni.zjkxckpp.zyhrgpmh.zoudjctc = certificateInfo.zrbldbhh.zoudjctc;
			structure.zhpomkzd.zaenifni.zjkxckpp.zyhrgpmi.zoudjctb = certificateInfo.zrbldbhf.zoudjctb;
			structure.zhpomkzd.zaenifni.zjkxckpp.zyhrgpmi.zoudjctc = certificateInfo.zrbldbhf.zoudjctc;
			IntPtr keyTransInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zpceytgc.zwldhmmd)) + 1);
			allocations[allocationIndex++] = keyTransInfo;
			Marshal.StructureToPtr<zpceytgc.zwldhmmd>(structure, keyTransInfo, false);
			zpceytgc.zwldhmmb recipient = default(zpceytgc.zwldhmmb);
			recipient.zeikfmmv = zpceytgc.zpmdeleu;
			recipient.zeikfmmw.zviibbkx = keyTransInfo;
			IntPtr recipientBuffer = Marshal.AllocHGlobal(recipientSize + 1);
			allocations[allocationIndex++] = recipientBuffer;
			// Slot i starts i recipient sizes in: if recipientSize were 24, the third certificate
			// (i = 2) lands at byte 48. The struct is marshaled into its own buffer first, then
			// copied byte for byte into this slot.
			IntPtr target = new IntPtr(recipients.ToInt64() + (long)(recipientSize * i));
			Marshal.StructureToPtr<zpceytgc.zwldhmmb>(recipient, recipientBuffer, false);
			byte[] bytes = new byte[recipientSize];
			Marshal.Copy(recipientBuffer, bytes, 0, bytes.Length);
			Marshal.Copy(bytes, 0, target, recipientSize);
		}
		return recipients;
	}
	/// <summary>
	/// Collects each certificate's native handle in input order. The handles belong to the
	/// certificates, so these must not be disposed before zyltnwnm returns.
	/// </summary>
	public static byte[] Encrypt(X509Certificate2[] certificates, byte[] content, EncryptionAlgorithmType encryptionAlgorithm, OaepHashAlgorithmType oaepHashAlgorithm)
	{
		IntPtr[] handles = new IntPtr[certificates.Length];
		for (int i = 0; i < certificates.Length; i++)
		{
			handles[i] = certificates[i].Handle;
		}
		return OaepEnvelopeEncryptor.zyltnwnm(handles, content, encryptionAlgorithm, oaepHashAlgorithm);
	}
	/// <summary>
	/// Encodes DateTime.UtcNow as a file time in two calls. The first zfsmgnnx call passes a null
	/// output to learn the size; the second fills a buffer of that size and may update it. The
	/// 8-byte input buffer is freed in finally, even on failure, while the encoded buffer passes to
	/// the caller in the returned blob.
	/// </summary>
	private static zpceytgc.zwldhmlp EncodeCurrentTime(IntPtr structType)
	{
		zpceytgc.zwldhmlp result;
		IntPtr fileTime = Marshal.AllocHGlobal(8);
		Marshal.WriteInt64(fileTime, DateTime.UtcNow.ToFileTime());
		try
		{
			uint size = 0U;
			if (!zpceytgc.zfsmgnnx(zpceytgc.zpmdeldj, structType, fileTime, IntPtr.Zero, ref size))
			{
				throw new Win32Exception();
			}
			IntPtr encoded = Marshal.AllocHGlobal((int)(size + 1U));
			if (!zpceytgc.zfsmgnnx(zpceytgc.zpmdeldj, structType, fileTime, encoded, ref size))
			{
				throw new Win32Exception();
			}
			zpceytgc.zwldhmlp blob = default(zpceytgc.zwldhmlp);
			blob.zoudjctb = (int)size;
			blob.zoudjctc = encoded;
			result = blob;
		}
		finally
		{
			Marshal.FreeHGlobal(fileTime);
		}
		return result;
	}
	/// <summary>
	/// Runs once before any static member is used, so the three tables are set before
	/// CreateOaepParameters reads them.
	/// </summary>
	static OaepEnvelopeEncryptor()
	{
		OaepEnvelopeEncryptor.Sha256OaepParameters = new byte[]
		{
			48,
			47,
			160,
			15,
			48,
			13,
			6,
			9,
			96,
			134,
			72,
			1,
			101,
			3,
			4,
			2,
			1,
			5,
			0,
			161,
			28,
			48,
			26,
			6,
			9,
			42,
			134,
			72,
			134,
			247,
			13,
			1,
			1,
			8,
			48,
			13,
			6,
			9,
			96,
			134,
			72,
			1,
			101,
			3,
			4,
			2,
			1,
			5,
			0
		};
		OaepEnvelopeEncryptor.Sha384OaepParameters = new byte[]
		{
			48,
			47,
			160,
			15,
			48,
			13,
			6,
			9,
			96,
			134,
			72,
			1,
			101,
			3,
			4,
			2,
			2,
			5,
			0,
			161,
			28,
			48,
			26,
			6,
			9,
			42,
			134,
			72,
			134,
			247,
			13,
			1,
			1,
			8,
			48,
			13,
			6,
			9,
			96,
			134,
			72,
			1,
			101,
			3,
			4,
			2,
			2,
			5,
			0
		};
		OaepEnvelopeEncryptor.Sha512OaepParameters = new byte[]
		{
			48,
			47,
			160,
			15,
			48,
			13,
			6,
			9,
			96,
			134,
			72,
			1,
			101,
			3,
			4,
			2,
			3,
			5,
			0,
			161,
			28,
			48,
			26,
			6,
			9,
			42,
			134,
			72,
			134,
			247,
			13,
			1,
			1,
			8,
			48,
			13,
			6,
			9,
			96,
			134,
			72,
			1,
			101,
			3,
			4,
			2,
			3,
			5,
			0
		};
	}
}
