/*
 * Runs a client-side token exchange through the zkquxusj calls in three steps. Initialize reads
 * package information to size a reusable token buffer and prepares optional explicit credentials.
 * GetResponse is called once per round and turns the server's token into the next client token.
 * Release frees the unmanaged memory, the handles and the BSTRs. The credential handle is acquired
 * lazily by the first GetResponse, and contextStarted switches later rounds from zurrfwod to
 * zurrfwoe.
 */
using System;
using System.Net.Sockets;

using System.Runtime.InteropServices;
using System.ComponentModel;

using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;

using EASendMail;

namespace EASendMail
{
	internal sealed class SspiClientContext
	{
		private bool contextStarted = false; // First token already created
		private bool hasCredentialHandle = false; // Do we have credential handle
		private bool hasContextHandle = false; // Do we have context handle
		private zkquxusj.zngxxhoi credentialHandle = new zkquxusj.zngxxhoi(); // Credential Handle
		private zkquxusj.zngxxhoi contextHandle = new zkquxusj.zngxxhoi(); // Context Handle
		/// <summary>
		/// Allocated in Initialize with maxTokenSize plus one bytes, reused by every GetResponse,
		/// and freed only in Release.
		/// </summary>
		private IntPtr tokenBuffer = IntPtr.Zero;
		private string packageName = "";
		/// <summary>
		/// Allocated in AcquireCredential with room for two zngxxhoj values; it is the last
		/// argument of both the credential call and the context calls.
		/// </summary>
		private IntPtr expiry = IntPtr.Zero;
		/// <summary>
		/// Stays IntPtr.Zero when no explicit credential applies, and zurrfwnz then receives a zero
		/// identity pointer.
		/// </summary>
		private IntPtr authIdentityPtr = IntPtr.Zero;
		private uint maxTokenSize = 0;
		private zkquxusj.zngxxhof authIdentity = new zkquxusj.zngxxhof();
		private bool completed = false;

		public SspiClientContext()
		{
		}

		public void Initialize(string package, string account, string password)
		{
			IntPtr pHandle = IntPtr.Zero;
			packageName = package;
			// Any status other than zkquxusj.zkpqrxvx is raised as a Win32Exception before any
			// buffer is allocated.
			int errorno = zkquxusj.zurrfwnx(packageName, ref pHandle);
			if (errorno != zkquxusj.zkpqrxvx)
			{
				throw new Win32Exception(errorno);
			}

			zkquxusj.zngxxhny pkgInfo = (zkquxusj.zngxxhny)Marshal.PtrToStructure(pHandle, typeof(zkquxusj.zngxxhny));
			zkquxusj.zurrfwny(pHandle);
			// The zsbeexqc field of the package information sets the maximum token size, and with
			// it the length of the output buffer.
			uint maxSize = pkgInfo.zsbeexqc;

			// Allocate a big enough buffer for authentication
			tokenBuffer = Marshal.AllocHGlobal((int)maxSize + 1);
			maxTokenSize = maxSize;

			// Apply Credential
			this.ApplyCredential(account, password);
		}

		private void ApplyCredential(string account, string password)
		{			
			// When the account and the password both equal the zteftmvp(22595) string, ignoring
			// case, explicit credentials are skipped.
			if ((string.Compare(account,kquxusl.zteftmvp(22595), true) == 0) && 
				(string.Compare(password,kquxusl.zteftmvp(22595), true) == 0))
			{
				return; 
			}

			if (String.IsNullOrEmpty(account) && String.IsNullOrEmpty(password))
			{
				// No explicit credential, the current logon credential is used
				return;
			}

			authIdentity.zydjndro = zkquxusj.zkpqrxwx;
			string user, domain;
			int pos = account.IndexOfAny(kquxusl.zteftmvp(22624).ToCharArray());
			if (pos != -1)
			{
				if (account[pos] == '\\')
				{
					domain = account.Substring(0, pos).Trim();
					user = account.Substring(pos + 1).Trim();
				}
				else
				{
					domain = "";
					user = account.Substring(pos + 1).Trim();
				}
			}
			else
			{
				// With only '@', the text before it is the user and the text after it the domain.
				// With neither character, the whole account becomes the domain and the user stays
				// empty.
				if ((pos = account.IndexOf('@')) != -1)
				{
					domain = account.Substring(pos + 1).Trim();
					user = account.Substring(0, pos).Trim();
				}
				else
				{
					domain = account;
					user = "";
				}
			}

			authIdentity.zydjndri = Marshal.StringToBSTR(domain);
			authIdentity.zydjndrj = (uint)domain.Length;
			// An empty user is stored as IntPtr.Zero instead of a BSTR. All three lengths are
			// character counts taken from string.Length.
			authIdentity.zydjndrk = (user.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(user);
			authIdentity.zydjndrl = (uint)user.Length;
			authIdentity.zydjndrm = Marshal.StringToBSTR (password);
			authIdentity.zydjndrn = (uint)password.Length;

			// The structure is copied into unmanaged memory so its address can be passed to
			// zurrfwnz. The BSTRs it points to still belong to authIdentity, and Release frees
			// them separately.
			authIdentityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkquxusj.zngxxhof)));
			Marshal.StructureToPtr (authIdentity, authIdentityPtr, false);
		}

		private void AcquireCredential()
		{
			// This runs only until the first token exists, so the credential handle is normally
			// acquired once. If an earlier GetResponse threw before contextStarted was set, the
			// next call acquires it again.
			if (!contextStarted)
			{
				expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkquxusj.zngxxhoj)) * 2);
				int retVal = zkquxusj.zurrfwnz(null,
					packageName,
					zkquxusj.zkpqrxvg,
					IntPtr.Zero,
					authIdentityPtr,
					IntPtr.Zero,
					IntPtr.Zero,
					ref credentialHandle,
					expiry
					);

				if (retVal < 0)
				{
					throw new Win32Exception(retVal);
				}

				hasCredentialHandle = true;

			}
		}

		public byte[] GetResponse(byte[] challenge)
		{
			IntPtr pInputBytes = IntPtr.Zero;
			IntPtr pOutputDesc = IntPtr.Zero;
			uint SpnLen = 0;
			uint Attrib = 0;
			int retVal;
			IntPtr pInputDesc = IntPtr.Zero;

			this.AcquireCredential();

			try
			{
				// A null or empty challenge leaves pInputDesc at IntPtr.Zero, so no input token is
				// passed.
				if (challenge != null)
				{
					if (challenge.Length > 0)
					{
						pInputBytes = Marshal.AllocHGlobal(challenge.Length + 1);
						Marshal.Copy(challenge, 0, pInputBytes, challenge.Length);
						zkquxusj.zngxxhog inputBuffer = new zkquxusj.zngxxhog();
						inputBuffer.zhcygjhq = (uint)challenge.Length;
						inputBuffer.zhcygjhr = zkquxusj.zkpqrxws;
						inputBuffer.zhcygjhs = pInputBytes;

						zkquxusi inputDesc = new zkquxusi();
						inputDesc.znqichig(inputBuffer);
						pInputDesc = inputDesc.znqichii(0);
					}
				}

				// Each round, the output descriptor points at the shared tokenBuffer with its full
				// capacity, so the previous token's bytes get overwritten.
				zkquxusj.zngxxhog pkbInfo = new zkquxusj.zngxxhog();
				pkbInfo.zhcygjhq = this.maxTokenSize;
				pkbInfo.zhcygjhr = zkquxusj.zkpqrxws;
				pkbInfo.zhcygjhs = tokenBuffer;

				zkquxusi outputDesc = new zkquxusi();
				outputDesc.znqichig(pkbInfo);
				pOutputDesc = outputDesc.znqichii(0);

				// Later rounds pass contextHandle both in and out, together with the input
				// descriptor. The first round passes IntPtr.Zero for the context and the input, so
				// a challenge given on the first call is not used.
				if (contextStarted)
				{
					retVal = zkquxusj.zurrfwoe(ref credentialHandle,
									   ref contextHandle,
									   IntPtr.Zero,
									   Attrib,
									   0, //Reserved 1
									   zkquxusj.zkpqrxwo,
									   pInputDesc,
									   0, //Reserved 2
									   ref contextHandle, // New Context Handle
									   pOutputDesc,
									   ref SpnLen,
									   expiry);
				}
				else
				{
					retVal = zkquxusj.zurrfwod(ref credentialHandle,   // Credential handle
									   IntPtr.Zero,             // Context Handle 
									   IntPtr.Zero,             // TargetName 
									   Attrib,                //ContextReq
									   0,                     //Reserved1
									   zkquxusj.zkpqrxwo,      //Data Representation
									   IntPtr.Zero,             //Input Buffer Descriptor 
									   0,                     //Reserved2
									   ref contextHandle,           // New Context
									   pOutputDesc,                      //Output Buffer
									   ref SpnLen,				//Received Attributes
									   expiry);				//Expiration time
				}

				if (retVal < 0)
				{
					throw new Win32Exception(retVal);
				}

				hasContextHandle = true;

				// For the statuses zkpqrxwb and zkpqrxwa, the output is first passed to zurrfwof
				// before it is read.
				if ((retVal == zkquxusj.zkpqrxwb) ||
					 (retVal == zkquxusj.zkpqrxwa))
				{
					int completeRetVal = zkquxusj.zurrfwof(ref contextHandle, pOutputDesc);
					if (completeRetVal < 0)
					{
						throw new Win32Exception(completeRetVal);
					}
				}

				// Follows the descriptor's zwkdlrtx pointer to the buffer entry to get the number
				// of bytes actually written, then copies that many bytes out of tokenBuffer.
				zkquxusj.zngxxhog pkrBufDesc = (zkquxusj.zngxxhog)Marshal.PtrToStructure(((zkquxusj.zngxxhoh)Marshal.PtrToStructure(pOutputDesc, typeof(zkquxusj.zngxxhoh))).zwkdlrtx, typeof(zkquxusj.zngxxhog));
				byte[] arrResponse = new byte[pkrBufDesc.zhcygjhq];
				Marshal.Copy(tokenBuffer, arrResponse, 0, arrResponse.Length);

				if (contextStarted == false)
				{
					contextStarted = true;
				}

				// This is false after zkpqrxvz or zkpqrxwa and true after any other non-negative
				// status. The authenticators reject further challenges once it is true.
				this.IsCompleted = (!(((retVal) == (zkquxusj.zkpqrxvz))) && !(retVal == zkquxusj.zkpqrxwa));
				return arrResponse;
			}
			finally
			{
				// The descriptors and the input copy belong to one call and are freed even when
				// the call throws. tokenBuffer and the handles outlive the call.
				if (pInputDesc != IntPtr.Zero)
				{
					zkquxusi.znqichil(ref pInputDesc);
				}
				if (pOutputDesc != IntPtr.Zero)
				{
					zkquxusi.znqichil(ref pOutputDesc);
				}
				if (pInputBytes != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pInputBytes);
				}
			}
		}

		public void Release()
		{
			// Each pointer and flag is reset after it is freed, so a second Release frees nothing
			// again.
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

			if (hasContextHandle)
			{
				zkquxusj.zurrfwog(ref contextHandle);
				hasContextHandle = false;
			}

			if (hasCredentialHandle)
			{
				zkquxusj.zurrfwoh(ref credentialHandle);
				hasCredentialHandle = false;
			}
			if (authIdentity.zydjndri != IntPtr.Zero)
				Marshal.FreeBSTR(authIdentity.zydjndri);
			if (authIdentity.zydjndrk != IntPtr.Zero)
				Marshal.FreeBSTR(authIdentity.zydjndrk);
			if (authIdentity.zydjndrm != IntPtr.Zero)
				Marshal.FreeBSTR(authIdentity.zydjndrm);
			authIdentity.zydjndri = authIdentity.zydjndrk = authIdentity.zydjndrm = IntPtr.Zero;
		}

		public bool IsCompleted
		{
		    private set { completed = value; }
			get { return completed; }
		}
	}
}
