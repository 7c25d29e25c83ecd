using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Marshal = System.Runtime.InteropServices.Marshal;
using Exception = System.Exception;

internal sealed class zkfkkeqe
{
#if LEFT_OUT // repeat of the SSPI client context: the copy built is EASendMail/SspiClient.cs (auth)
	private bool contextCreated;

	private bool credentialsAcquired;

	private bool contextHandleValid;

	private zkfkkers.zkolbbhq credentialHandle;

	private zkfkkers.zkolbbhq contextHandle;

	private uint maxTokenSize;

	private zkfkkers.zkolbbhn authIdentity;

	private IntPtr tokenBuffer = IntPtr.Zero;

	private string packageName = "";

	private IntPtr expiry = IntPtr.Zero;

	private IntPtr authIdentityPtr = IntPtr.Zero;

	private bool complete;

	public bool zajadejw
	{
		get
		{
			return complete;
		}
		private set
		{
			complete = value;
		}
	}

	public zkfkkeqe()
	{
	}

	public void zrowohng(string package, string user, string password)
	{
		IntPtr packageInfoPtr = IntPtr.Zero;
		int status = 0;
		packageName = package;
		status = zkfkkers.znbrgxhm(packageName, ref packageInfoPtr);
		if (status != zkfkkers.zbbrdctf)
		{
			throw new Win32Exception(status);
		}
		zkfkkers.zkolbbhg packageInfo = (zkfkkers.zkolbbhg)Marshal.PtrToStructure(packageInfoPtr, typeof(zkfkkers.zkolbbhg));
		// The structure was copied just above, so the native block can be freed here; reading
		// packageInfoPtr after this line is not allowed.
		zkfkkers.znbrgxhn(packageInfoPtr);
		uint maxToken = packageInfo.zxluobbm;
		// One byte larger than the package's maximum token, though the output buffer only declares
		// maxTokenSize of it.
		tokenBuffer = Marshal.AllocHGlobal((int)maxToken + 1);
		maxTokenSize = maxToken;
		SetAuthIdentity(user, password);
	}

	private void SetAuthIdentity(string user, string password)
	{
		// When both match this marker, or both are empty below, authIdentityPtr stays zero and the
		// credentials call gets no explicit identity.
		if (string.Compare(user, zkfkkeru.zkqothuf(38429), ignoreCase: true) == 0 && string.Compare(password, zkfkkeru.zkqothuf(38429), ignoreCase: true) == 0)
		{
			return;
		}
		if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password))
		{
			return;
		}
		authIdentity.zvrabpal = (uint)zkfkkers.zbbrdcuf;
		string userName = user;
		string domain = "";
		// A separator from this set takes precedence, with the domain before it; "user@domain" is
		// split only when none is found, with the user before '@' and the domain after it.
		int separatorIndex = user.IndexOfAny(zkfkkeru.zkqothuf(38439).ToCharArray());
		if (separatorIndex != -1)
		{
			domain = user.Substring(0, separatorIndex).Trim();
			userName = user.Substring(separatorIndex + 1).Trim();
		}
		else if ((separatorIndex = user.IndexOf('@')) != -1)
		{
			userName = user.Substring(0, separatorIndex).Trim();
			domain = user.Substring(separatorIndex + 1).Trim();
		}
		authIdentity.zvrabpaf = Marshal.StringToBSTR(userName);
		authIdentity.zvrabpag = (uint)userName.Length;
		// An empty domain is passed as a zero pointer with length zero.
		authIdentity.zvrabpah = ((domain.Length != 0) ? Marshal.StringToBSTR(domain) : IntPtr.Zero);
		authIdentity.zvrabpai = (uint)domain.Length;
		authIdentity.zvrabpaj = Marshal.StringToBSTR(password);
		authIdentity.zvrabpak = (uint)password.Length;
		// This block holds only a copy of the structure; the strings it points to are freed
		// separately in zrowohnk.
		authIdentityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkfkkers.zkolbbhn)));
		Marshal.StructureToPtr(authIdentity, authIdentityPtr, fDeleteOld: false);
	}

	private void AcquireCredentials()
	{
		if (contextCreated)
		{
			return;
		}
		// Room for two structures, reused as the expiry output of every later call.
		expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkfkkers.zkolbbhr)) * 2);
		int status = 0;
		status = zkfkkers.znbrgxho(null, packageName, zkfkkers.zbbrdcso, IntPtr.Zero, authIdentityPtr, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiry);
		if (status < 0)
		{
			throw new Win32Exception(status);
		}
		credentialsAcquired = true;
	}

	public byte[] zrowohnj(byte[] token)
	{
		uint contextAttributes = 0u;
		uint contextRequirements = 0u;
		IntPtr inputDesc = IntPtr.Zero;
		IntPtr outputDesc = IntPtr.Zero;
		AcquireCredentials();
		int status = 0;
		IntPtr inputBuffer = IntPtr.Zero;
		try
		{
			// A null or empty token sends no input descriptor.
			if (token != null && token.Length != 0)
			{
				inputBuffer = Marshal.AllocHGlobal(token.Length + 1);
				Marshal.Copy(token, 0, inputBuffer, token.Length);
				zkfkkerr inputBuffers = new zkfkkerr();
				inputBuffers.zjirwval(new zkfkkers.zkolbbho
				{
					zfivudup = (uint)token.Length,
					zfivuduq = zkfkkers.zbbrdcua,
					zfivudur = inputBuffer
				});
				inputDesc = inputBuffers.zjirwvan(0u);
			}
			zkfkkerr outputBuffers = new zkfkkerr();
			zkfkkers.zkolbbho outputBuffer = new zkfkkers.zkolbbho
			{
				zfivudup = maxTokenSize,
				zfivuduq = zkfkkers.zbbrdcua,
				zfivudur = tokenBuffer
			};
			outputBuffers.zjirwval(outputBuffer);
			outputDesc = outputBuffers.zjirwvan(0u);
			// The first call starts a new context and ignores the input token; every later call
			// continues contextHandle with the server's challenge.
			if (contextCreated)
			{
				status = zkfkkers.znbrgxht(ref credentialHandle, ref contextHandle, IntPtr.Zero, contextRequirements, 0u, zkfkkers.zbbrdctw, inputDesc, 0u, ref contextHandle, outputDesc, ref contextAttributes, expiry);
			}
			else
			{
				status = zkfkkers.znbrgxhs(ref credentialHandle, IntPtr.Zero, IntPtr.Zero, contextRequirements, 0u, zkfkkers.zbbrdctw, IntPtr.Zero, 0u, ref contextHandle, outputDesc, ref contextAttributes, expiry);
			}
			if (status < 0)
			{
				throw new Win32Exception(status);
			}
			// Set before the status checks below, so zrowohnk releases the context even if a later
			// step throws.
			contextHandleValid = true;
			// These two statuses need one more call on the output descriptor before its token can
			// be read; any negative result there aborts the step.
			if (status == zkfkkers.zbbrdctj || status == zkfkkers.zbbrdcti)
			{
				int completeStatus = zkfkkers.znbrgxhu(ref contextHandle, outputDesc);
				if (completeStatus < 0)
				{
					throw new Win32Exception(completeStatus);
				}
			}
			zkfkkers.zkolbbhp outputBufferDesc = (zkfkkers.zkolbbhp)Marshal.PtrToStructure(outputDesc, typeof(zkfkkers.zkolbbhp));
			outputBuffer = (zkfkkers.zkolbbho)Marshal.PtrToStructure(outputBufferDesc.zxhrloat, typeof(zkfkkers.zkolbbho));
			contextCreated = true;
			// The exchange counts as done unless the status is zbbrdcth or zbbrdcti, which both
			// mean the server still has to reply.
			zajadejw = status != zkfkkers.zbbrdcth && status != zkfkkers.zbbrdcti;
			// The native call rewrites the buffer length to the bytes it produced, so only that
			// many are copied from tokenBuffer.
			byte[] result = new byte[outputBuffer.zfivudup];
			Marshal.Copy(tokenBuffer, result, 0, result.Length);
			return result;
		}
		finally
		{
			if (inputDesc != IntPtr.Zero)
			{
				zkfkkerr.zjirwvaq(ref inputDesc);
			}
			if (outputDesc != IntPtr.Zero)
			{
				zkfkkerr.zjirwvaq(ref outputDesc);
			}
			if (inputBuffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputBuffer);
			}
		}
	}

	/// <summary>
	/// Frees native memory and handles; each pointer or flag is reset, so a second call skips them,
	/// except the three identity strings.
	/// </summary>
	public void zrowohnk()
	{
		if (authIdentityPtr != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(authIdentityPtr);
			authIdentityPtr = IntPtr.Zero;
		}
		if (tokenBuffer != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(tokenBuffer);
			tokenBuffer = IntPtr.Zero;
		}
		if (expiry != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(expiry);
			expiry = IntPtr.Zero;
		}
		if (contextHandleValid)
		{
			zkfkkers.znbrgxhv(ref contextHandle);
			contextHandleValid = false;
		}
		if (credentialsAcquired)
		{
			zkfkkers.znbrgxhw(ref credentialHandle);
			credentialsAcquired = false;
		}
		if (authIdentity.zvrabpaf != IntPtr.Zero)
		{
			Marshal.FreeBSTR(authIdentity.zvrabpaf);
			authIdentity.zvrabpaf = IntPtr.Zero;
		}
		if (authIdentity.zvrabpah != IntPtr.Zero)
		{
			Marshal.FreeBSTR(authIdentity.zvrabpah);
			authIdentity.zvrabpah = IntPtr.Zero;
		}
		if (authIdentity.zvrabpaj != IntPtr.Zero)
		{
			Marshal.FreeBSTR(authIdentity.zvrabpaj);
			authIdentity.zvrabpaj = IntPtr.Zero;
		}
	}

#endif
	internal static int zrowohnl(int value)
	{
		// Maps value minus 147 to a fixed result; any value not listed returns -1.
		switch (value - 147)
		{
		case 5:
			return -30;
		case 1:
			return -29;
		case 4:
			return -28;
		case 8:
			return -32;
		case 0:
			return -62;
		case 7:
			return 11;
		case 6:
			return -51;
		case 12:
			return -49;
		case 2:
			return 58;
		case 18:
			return -60;
		default:
			return -1;
		}
	}
}
