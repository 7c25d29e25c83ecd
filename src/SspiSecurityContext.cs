using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Marshal = System.Runtime.InteropServices.Marshal;
using Exception = System.Exception;

internal sealed class SspiSecurityContext
{
#if LEFT_OUT // repeat of the SSPI client context: the copy built is EASendMail/SspiClient.cs (auth)
	private bool contextCreated;

	private bool credentialsAcquired;

	private bool contextHandleValid;

	private NTLMApi.SecHandle credentialHandle;

	private NTLMApi.SecHandle contextHandle;

	private uint maxTokenSize;

	private NTLMApi.SecWinntAuthIdentity authIdentity;

	private IntPtr tokenBuffer = IntPtr.Zero;

	private string packageName = "";

	private IntPtr expiry = IntPtr.Zero;

	private IntPtr authIdentityPtr = IntPtr.Zero;

	private bool complete;

	public bool Completed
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

	public SspiSecurityContext()
	{
	}

	public void Initialize(string package, string user, string password)
	{
		IntPtr packageInfoPtr = IntPtr.Zero;
		int status = 0;
		packageName = package;
		status = NTLMApi.QuerySecurityPackageInfo(packageName, ref packageInfoPtr);
		if (status != NTLMApi.SEC_E_OK)
		{
			throw new Win32Exception(status);
		}
		NTLMApi.SecPkgInfo packageInfo = (NTLMApi.SecPkgInfo)Marshal.PtrToStructure(packageInfoPtr, typeof(NTLMApi.SecPkgInfo));
		// The structure was copied just above, so the native block can be freed here; reading
		// packageInfoPtr after this line is not allowed.
		NTLMApi.FreeContextBuffer(packageInfoPtr);
		uint maxToken = packageInfo.cbMaxToken;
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
		authIdentity.Flags = (uint)NTLMApi.SEC_WINNT_AUTH_IDENTITY_UNICODE;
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
		authIdentity.User = Marshal.StringToBSTR(userName);
		authIdentity.UserLength = (uint)userName.Length;
		// An empty domain is passed as a zero pointer with length zero.
		authIdentity.Domain = ((domain.Length != 0) ? Marshal.StringToBSTR(domain) : IntPtr.Zero);
		authIdentity.DomainLength = (uint)domain.Length;
		authIdentity.Password = Marshal.StringToBSTR(password);
		authIdentity.PasswordLength = (uint)password.Length;
		// This block holds only a copy of the structure; the strings it points to are freed
		// separately in Release.
		authIdentityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NTLMApi.SecWinntAuthIdentity)));
		Marshal.StructureToPtr(authIdentity, authIdentityPtr, fDeleteOld: false);
	}

	private void AcquireCredentials()
	{
		if (contextCreated)
		{
			return;
		}
		// Room for two structures, reused as the expiry output of every later call.
		expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NTLMApi.SecurityInteger)) * 2);
		int status = 0;
		status = NTLMApi.AcquireCredentialsHandle(null, packageName, NTLMApi.SECPKG_CRED_OUTBOUND, IntPtr.Zero, authIdentityPtr, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiry);
		if (status < 0)
		{
			throw new Win32Exception(status);
		}
		credentialsAcquired = true;
	}

	public byte[] NextToken(byte[] token)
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
				SspiHandler inputBuffers = new SspiHandler();
				inputBuffers.AddMultiSz(new NTLMApi.SecBuffer
				{
					cbBuffer = (uint)token.Length,
					BufferType = NTLMApi.SECBUFFER_TOKEN,
					pvBuffer = inputBuffer
				});
				inputDesc = inputBuffers.NativeMultiSz(0u);
			}
			SspiHandler outputBuffers = new SspiHandler();
			NTLMApi.SecBuffer outputBuffer = new NTLMApi.SecBuffer
			{
				cbBuffer = maxTokenSize,
				BufferType = NTLMApi.SECBUFFER_TOKEN,
				pvBuffer = tokenBuffer
			};
			outputBuffers.AddMultiSz(outputBuffer);
			outputDesc = outputBuffers.NativeMultiSz(0u);
			// The first call starts a new context and ignores the input token; every later call
			// continues contextHandle with the server's challenge.
			if (contextCreated)
			{
				status = NTLMApi.InitializeSecurityContext(ref credentialHandle, ref contextHandle, IntPtr.Zero, contextRequirements, 0u, NTLMApi.SECURITY_NATIVE_DREP, inputDesc, 0u, ref contextHandle, outputDesc, ref contextAttributes, expiry);
			}
			else
			{
				status = NTLMApi.InitializeSecurityContext(ref credentialHandle, IntPtr.Zero, IntPtr.Zero, contextRequirements, 0u, NTLMApi.SECURITY_NATIVE_DREP, IntPtr.Zero, 0u, ref contextHandle, outputDesc, ref contextAttributes, expiry);
			}
			if (status < 0)
			{
				throw new Win32Exception(status);
			}
			// Set before the status checks below, so Release releases the context even if a later
			// step throws.
			contextHandleValid = true;
			// These two statuses need one more call on the output descriptor before its token can
			// be read; any negative result there aborts the step.
			if (status == NTLMApi.SEC_I_COMPLETE_NEEDED || status == NTLMApi.SEC_I_COMPLETE_AND_CONTINUE)
			{
				int completeStatus = NTLMApi.CompleteAuthToken(ref contextHandle, outputDesc);
				if (completeStatus < 0)
				{
					throw new Win32Exception(completeStatus);
				}
			}
			NTLMApi.SecBufferDesc outputBufferDesc = (NTLMApi.SecBufferDesc)Marshal.PtrToStructure(outputDesc, typeof(NTLMApi.SecBufferDesc));
			outputBuffer = (NTLMApi.SecBuffer)Marshal.PtrToStructure(outputBufferDesc.pBuffers, typeof(NTLMApi.SecBuffer));
			contextCreated = true;
			// The exchange counts as done unless the status is SEC_I_CONTINUE_NEEDED or SEC_I_COMPLETE_AND_CONTINUE, which both
			// mean the server still has to reply.
			Completed = status != NTLMApi.SEC_I_CONTINUE_NEEDED && status != NTLMApi.SEC_I_COMPLETE_AND_CONTINUE;
			// The native call rewrites the buffer length to the bytes it produced, so only that
			// many are copied from tokenBuffer.
			byte[] result = new byte[outputBuffer.cbBuffer];
			Marshal.Copy(tokenBuffer, result, 0, result.Length);
			return result;
		}
		finally
		{
			if (inputDesc != IntPtr.Zero)
			{
				SspiHandler.FreeUnmangedData(ref inputDesc);
			}
			if (outputDesc != IntPtr.Zero)
			{
				SspiHandler.FreeUnmangedData(ref outputDesc);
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
	public void Release()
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
			NTLMApi.DeleteSecurityContext(ref contextHandle);
			contextHandleValid = false;
		}
		if (credentialsAcquired)
		{
			NTLMApi.FreeCredentialsHandle(ref credentialHandle);
			credentialsAcquired = false;
		}
		if (authIdentity.User != IntPtr.Zero)
		{
			Marshal.FreeBSTR(authIdentity.User);
			authIdentity.User = IntPtr.Zero;
		}
		if (authIdentity.Domain != IntPtr.Zero)
		{
			Marshal.FreeBSTR(authIdentity.Domain);
			authIdentity.Domain = IntPtr.Zero;
		}
		if (authIdentity.Password != IntPtr.Zero)
		{
			Marshal.FreeBSTR(authIdentity.Password);
			authIdentity.Password = IntPtr.Zero;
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
