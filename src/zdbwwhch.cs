using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// Client side of a Windows security package handshake: holds the credential and context handles and produces authentication tokens.
/// </summary>
internal sealed class zdbwwhch {

	private bool contextCreated;

	private bool credentialsAcquired;

	private bool contextInitialized;

	private zdbwwhdv.zoguvnxv credentialHandle =
		new zdbwwhdv.zoguvnxv();

	private zdbwwhdv.zoguvnxv contextHandle =
		new zdbwwhdv.zoguvnxv();

	private IntPtr tokenBuffer = IntPtr.Zero;

	private uint maxTokenSize;

	private string packageName = "";

	private zdbwwhdv.zoguvnxs authIdentity =
		new zdbwwhdv.zoguvnxs();

	private IntPtr expiryBuffer = IntPtr.Zero;

	private IntPtr authIdentityBuffer = IntPtr.Zero;

	private bool continueNeeded = false;

	/// <summary>
	/// Looks up the security package, reserves the token buffer and stores the optional explicit credentials.
	/// </summary>
	public void zrdlpebc(
		string pojpvrz,
		string pojpvsa,
		string pojpvsb) {

		IntPtr nptrPackageInfo =
			IntPtr.Zero;

		int errCode =
			0;

		this.packageName =
			pojpvrz;

		errCode =
			zdbwwhdv.zmikfkqh(
				this.packageName,
				ref nptrPackageInfo);

		if(errCode !=
			zdbwwhdv.zscgysbl) {
			throw new Win32Exception(
				errCode);
		}

		zdbwwhdv.zoguvnxl packageInfo =
			(zdbwwhdv.zoguvnxl)
			Marshal.PtrToStructure(
				nptrPackageInfo,
				typeof(zdbwwhdv.zoguvnxl));

		// The native package record is copied into managed memory first, so the size read below
		// stays valid after this free.
		zdbwwhdv.zmikfkqi(nptrPackageInfo);

		uint mySizeMaxToken =
			packageInfo.zlhjaeem;

		// One byte more than the package's maximum token size is reserved, but the output
		// descriptor advertises only the maximum. The buffer is reused for every step.
		this.tokenBuffer =
			Marshal.AllocHGlobal(
				(int)mySizeMaxToken + 1);

		this.maxTokenSize =
			mySizeMaxToken;

		SetIdentity(
			pojpvsa,
			pojpvsb);

	}

	private void SetIdentity(
		string userName,
		string password) {

		string myUserName;
		string myDomain;
		int oneChar;

		// If both the user name and the password match this fixed text (ignoring case), no
		// explicit identity is stored. The credential call then receives a zero identity pointer.
		if(String.Compare(
			userName,
			zdbwwhdx.zwpxxbil(24710),
			true) == 0) {
			if(String.Compare(
				password,
				zdbwwhdx.zwpxxbil(24710),
				true) == 0) {
				return;
			}
		}

		// With both values null or empty, no identity is built either. A password given with no
		// user name goes on to the split below.
		if(String.IsNullOrEmpty(userName)) {
			if(String.IsNullOrEmpty(password)) {
				return;
			}
		}

		this.authIdentity.zokdwwqh =
			(uint)
			zdbwwhdv.zscgyscl;

		myUserName =
			userName;
		myDomain =
			"";

		// The user name is split at the first character from this set, domain first, or else at
		// '@'. For example, "name@host" gives user "name" and domain "host". An empty domain is
		// passed as a zero pointer with length 0.
		if(
			(oneChar =
				userName.IndexOfAny(
					zdbwwhdx.zwpxxbil(24744).ToCharArray())) ==
						-1) {
			if((oneChar = userName.IndexOf('@')) !=
				-1) {
				myUserName =
					userName.Substring(0, oneChar).Trim();
				myDomain =
					userName.Substring(oneChar + 1).Trim();
			}
		}
		else {
			myDomain =
				userName.Substring(
					0,
					oneChar).Trim();
			myUserName =
				userName.Substring(
					oneChar + 1)
				.Trim();
		}

		this.authIdentity.zokdwwqb =
			Marshal.StringToBSTR(myUserName);
		// Lengths are character counts of the managed strings, not byte counts.
		this.authIdentity.zokdwwqc =
			(uint)
			myUserName.Length;
		this.authIdentity.zokdwwqd =
			(myDomain.Length == 0) ?
				IntPtr.Zero :
				Marshal.StringToBSTR(myDomain);
		this.authIdentity.zokdwwqe =
			(uint)
			myDomain.Length;
		this.authIdentity.zokdwwqf =
			Marshal.StringToBSTR(password);
		this.authIdentity.zokdwwqg =
			(uint)
			password.Length;

		// The identity block is filled in once here and later handed to the credential call by
		// pointer.
		this.authIdentityBuffer =
			Marshal.AllocHGlobal(
				Marshal.SizeOf(typeof(
					zdbwwhdv.zoguvnxs)));

		Marshal.StructureToPtr(
			this.authIdentity,
			this.authIdentityBuffer,
			false);

	}

	/// <summary>
	/// Acquires the outbound credential handle unless the security context already exists.
	/// </summary>
	private void AcquireCredentials() {

		// Credentials are acquired only before the first token. Later steps reuse the same handle
		// and expiry buffer.
		if(this.contextCreated) {
			return;
		}

		this.expiryBuffer =
			Marshal.AllocHGlobal(
				Marshal.SizeOf(typeof(
					zdbwwhdv.zoguvnxw)) *
					2);

		int errCode;

		errCode = 0;

		errCode =
			zdbwwhdv.zmikfkqj(
				null,
				this.packageName,
				zdbwwhdv.zscgysau,
				IntPtr.Zero,
				this.authIdentityBuffer,
				IntPtr.Zero,
				IntPtr.Zero,
				ref this.credentialHandle,
				this.expiryBuffer);

		// Only negative codes are failures. Non-negative codes are status values that are allowed
		// to pass.
		if(errCode < 0) {
			throw new Win32Exception(errCode);
		}

		this.credentialsAcquired =
			true;

	}

	/// <summary>
	/// Signals whether the server is expected to send another token.
	/// </summary>
	/// <value>True if the handshake needs to continue; otherwise, false.</value>
	public bool zlyfscns {
		get {
			return this.continueNeeded;
		}
		private set {
			this.continueNeeded =
				value;
		}
	}

	/// <summary>
	/// Produces the next authentication token from the server's token.
	/// </summary>
	/// <param name="pojpvrz">The token received from the server, or null for the first step.</param>
	/// <returns>The token to send to the server.</returns>
	public byte[]
	zrdlpebf(
		byte[] pojpvrz) {

		AcquireCredentials();

		uint contextAttrs =
			0;

		uint contextReq =
			0;

		int errCode =
			0;

		IntPtr secBuffDescInNptr =
			IntPtr.Zero;

		IntPtr secBuffDescOutNptr =
			IntPtr.Zero;

		IntPtr secBuffTokenInNptr =
			IntPtr.Zero;

		byte[] arrRet;

		try {

			// A null or empty server token sends no input descriptor, so a zero pointer is passed.
			if(pojpvrz != null &&
				pojpvrz.Length != 0) {

				secBuffTokenInNptr =
					Marshal.AllocHGlobal(
						pojpvrz.Length + 1);

				Marshal.Copy(
					pojpvrz,
					0,
					secBuffTokenInNptr,
					pojpvrz.Length);

				zdbwwhdu descIn =
					new zdbwwhdu();
				descIn.zrsafgum(
					new zdbwwhdv.zoguvnxt() {
						zywvoluz =
							(uint)
							pojpvrz.Length,
						zywvolva =
							zdbwwhdv.zscgyscg,
						zywvolvb =
							secBuffTokenInNptr,
					});
				secBuffDescInNptr =
					descIn.zrsafguo(0u);

			}

			zdbwwhdu descOut =
				new zdbwwhdu();

			zdbwwhdv.zoguvnxt outBuffer =
				new zdbwwhdv.zoguvnxt() {
					zywvoluz =
						this.maxTokenSize,
					zywvolva =
						zdbwwhdv.zscgyscg,
					zywvolvb =
						this.tokenBuffer,
				};

			descOut.zrsafgum(outBuffer);

			secBuffDescOutNptr =
				descOut.zrsafguo(0u);

			// The first step creates the context. Later steps continue it, passing the server's
			// token.
			if(this.contextCreated) {
				errCode =
					zdbwwhdv.zmikfkqo(
						ref this.credentialHandle,
						ref this.contextHandle,
						IntPtr.Zero,
						contextReq,
						0u,
						zdbwwhdv.zscgyscc,
						secBuffDescInNptr,
						0u,
						ref this.contextHandle,
						secBuffDescOutNptr,
						ref contextAttrs,
						this.expiryBuffer);
			}
			else {
				errCode =
					zdbwwhdv.zmikfkqn(
						ref this.credentialHandle,
						IntPtr.Zero,
						IntPtr.Zero,
						contextReq,
						0u,
						zdbwwhdv.zscgyscc,
						IntPtr.Zero,
						0u,
						ref this.contextHandle,
						secBuffDescOutNptr,
						ref contextAttrs,
						this.expiryBuffer);
			}

			if(errCode < 0) {
				throw new Win32Exception(errCode);
			}

			// This is set before the checks that may still throw, so the release method frees the
			// context even if a later step fails.
			this.contextInitialized =
				true;

			// For these two status codes, a further call runs on the output descriptor; its result
			// is checked on its own and does not replace the code used below.
			if(errCode == zdbwwhdv.zscgysbp || errCode == zdbwwhdv.zscgysbo) {
				int completeCode =
					zdbwwhdv.zmikfkqp(
						ref this.contextHandle, secBuffDescOutNptr);
				if(completeCode < 0) {
					throw new Win32Exception(completeCode);
				}
			}

			// The output buffer record is read back because the native call rewrites its length to
			// the size of the token actually produced.
			outBuffer =
				(zdbwwhdv.zoguvnxt)
				Marshal.PtrToStructure(
					((zdbwwhdv.zoguvnxu)
					Marshal.PtrToStructure(
						secBuffDescOutNptr,
						typeof(zdbwwhdv.zoguvnxu))).zfdfjspv,
					typeof(zdbwwhdv.zoguvnxt));

			if(!this.contextCreated) {
				this.contextCreated =
					true;
			}

			// The handshake continues unless the final code is one of these two values.
			zlyfscns =
				errCode != zdbwwhdv.zscgysbn &&
				errCode != zdbwwhdv.zscgysbo;

			// Only the bytes written are copied out. The caller gets its own array because the
			// shared buffer is overwritten on the next step.
			arrRet =
				new byte[(int)outBuffer.zywvoluz];

			Marshal.Copy(
				this.tokenBuffer,
				arrRet,
				0,
				arrRet.Length);

		}
		finally {
			// The descriptors and the input copy are freed on every path, including after an
			// exception.
			if(secBuffDescInNptr != IntPtr.Zero) {
				zdbwwhdu.zrsafgur(
					ref secBuffDescInNptr);
			}
			if(secBuffDescOutNptr != IntPtr.Zero) {
				zdbwwhdu.zrsafgur(
					ref secBuffDescOutNptr);
			}
			if(secBuffTokenInNptr != IntPtr.Zero) {
				Marshal.FreeHGlobal(
					secBuffTokenInNptr);
			}
		}

		return
			arrRet;

	}

	/// <summary>
	/// Releases the native buffers, the security context, the credential handle and the stored credential strings.
	/// </summary>
	public void zrdlpebg() {
		if(this.authIdentityBuffer != IntPtr.Zero) {
			Marshal.FreeHGlobal(
				this.authIdentityBuffer);
			this.authIdentityBuffer = IntPtr.Zero;
		}
		if(this.tokenBuffer != IntPtr.Zero) {
			Marshal.FreeHGlobal(
				this.tokenBuffer);
			this.tokenBuffer = IntPtr.Zero;
		}
		if(this.expiryBuffer != IntPtr.Zero) {
			Marshal.FreeHGlobal(
				this.expiryBuffer);
			this.expiryBuffer = IntPtr.Zero;
		}
		// The context is deleted before the credential handle it was built from. The flags make
		// repeated calls free each handle only once.
		if(this.contextInitialized) {
			zdbwwhdv.zmikfkqq(
				ref this.contextHandle);
			this.contextInitialized = false;
		}
		if(this.credentialsAcquired) {
			zdbwwhdv.zmikfkqr(
				ref this.credentialHandle);
			this.credentialsAcquired = false;
		}
		if(this.authIdentity.zokdwwqb != IntPtr.Zero) {
			Marshal.FreeBSTR(this.authIdentity.zokdwwqb);
			this.authIdentity.zokdwwqb = IntPtr.Zero;
		}
		if(this.authIdentity.zokdwwqd != IntPtr.Zero) {
			Marshal.FreeBSTR(this.authIdentity.zokdwwqd);
			this.authIdentity.zokdwwqd = IntPtr.Zero;
		}
		if(this.authIdentity.zokdwwqf != IntPtr.Zero) {
			Marshal.FreeBSTR(this.authIdentity.zokdwwqf);
			this.authIdentity.zokdwwqf = IntPtr.Zero;
		}
	}

}
