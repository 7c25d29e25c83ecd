/*
 * Wraps a native client security context through the zbbyqmoq calls. Initialize asks the package
 * for its maximum token size, allocates a native output buffer and may build an identity block.
 * Each NextToken acquires credentials before the first successful token, calls the first or
 * continuing context function, copies the produced token out and updates IsCompleted. Release
 * frees every native buffer, handle and string.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Authentication;

namespace EASendMail 
{
 internal sealed class SspiContext {
    /// <summary>
    /// One native buffer, sized maxTokenSize + 1, receives every output token. It is reused on each
    /// call, so NextToken copies its contents out before returning.
    /// </summary>
    private IntPtr outputBuffer = IntPtr.Zero;
    private string packageName = "";
    private IntPtr expiryBuffer = IntPtr.Zero;
    private IntPtr identityPtr = IntPtr.Zero;
    private bool contextStarted = false;
    private bool credentialAcquired = false;
    private bool contextCreated = false;

    private zbbyqmoq.zgctkrji credentialHandle;
    private zbbyqmoq.zgctkrji contextHandle;
    private uint maxTokenSize;
    private zbbyqmoq.zgctkrjf identity;
    private bool completed = false;

    public SspiContext() {
    }

    /// <summary>
    /// Throws Win32Exception when the package query does not return zsgljjgt.
    /// </summary>
    public void Initialize(string package, string user, string password) {
      packageName = package;
      IntPtr phPackageInfo = IntPtr.Zero;
      int ret = zbbyqmoq.zmuelqai(packageName, ref phPackageInfo);
      if(ret != zbbyqmoq.zsgljjgt) {
        throw new Win32Exception(ret);
      }
      // The package info is copied into a managed struct before the next line frees the native
      // block, so reading znssiklc afterwards stays valid.
      zbbyqmoq.zgctkriy pPackageInfo = ((zbbyqmoq.zgctkriy)Marshal.PtrToStructure(phPackageInfo, typeof(zbbyqmoq.zgctkriy)));
			zbbyqmoq.zmuelqaj(phPackageInfo);
      uint cbMaxToken = pPackageInfo.znssiklc;
      outputBuffer = Marshal.AllocHGlobal((int)cbMaxToken + 1);
      maxTokenSize = cbMaxToken;
      SetIdentity(user, password);
    }

    /// <summary>
    /// Leaves identityPtr at zero in two cases: both values equal the reserved string
    /// (case-insensitive), or both are null or empty. The credential call then gets IntPtr.Zero as
    /// its identity.
    /// </summary>
    private void SetIdentity(string user, string password) {
      if(String.Compare(user, bbyqmos.zjpcvcwr(21670), true) == 0 && String.Compare(password, bbyqmos.zjpcvcwr(21670), true) == 0) {
        return;
      }
      if(string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password)) {
        return;
      }

      string name;
      string domain = "";

      identity.zitqboxo = (uint)zbbyqmoq.zsgljjht;
      
      int index = user.IndexOfAny(bbyqmos.zjpcvcwr(21665).ToCharArray());                     
      if(index != -1) {
        domain = user.Substring(0, index).Trim();
        name = user.Substring(index + 1).Trim();
      }
      else {
        if((index = user.IndexOf('@')) != -1) { // XPUser@XPDomain.com
          name = user.Substring(0, index).Trim();
          domain = user.Substring(index + 1).Trim();
        }
        else {
          name = user;//XPUser
        }
      }
      
      identity.zitqboxi = Marshal.StringToBSTR(name);
      // Lengths are character counts of the managed strings, not byte counts.
      identity.zitqboxj = (uint)name.Length;
      // An empty domain is passed as a null pointer rather than an empty BSTR.
      identity.zitqboxk = (domain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(domain);
      identity.zitqboxl = (uint)domain.Length;
      identity.zitqboxm = Marshal.StringToBSTR(password);
      identity.zitqboxn = (uint)password.Length;
      // The block copies the BSTR pointers. Those strings are owned by the identity fields and
      // freed in Release, not here.
      identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zbbyqmoq.zgctkrjf)));
      Marshal.StructureToPtr(identity, identityPtr, false);
    }

    /// <summary>
    /// Returns early once a context has started, because the continuing calls reuse the credential
    /// handle from the first leg. Any negative status throws.
    /// </summary>
    private void AcquireCredentials() {
	    if(contextStarted) {
        return;
      }

      expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zbbyqmoq.zgctkrjj)) * 2);
      int ret = 0;
      
      if((ret = zbbyqmoq.zmuelqak(null, packageName, zbbyqmoq.zsgljjgc, IntPtr.Zero, identityPtr, IntPtr.Zero, IntPtr.Zero,
          ref credentialHandle, expiryBuffer)) < 0) {
        throw new Win32Exception(ret);
      }
      else {
        credentialAcquired = true;
      }
    }

    public bool IsCompleted {
      get {
        return completed;
      }
      private set {
        completed = value;
      }
    }

    /// <summary>
    /// Passes serverToken, if any, as a single input buffer and gives outputBuffer as the single
    /// output buffer. It returns a copy of exactly the bytes the native call reports.
    /// </summary>
    public byte[] NextToken(byte[] serverToken) {
      AcquireCredentials();

      uint attr = 0;
      IntPtr memIn = IntPtr.Zero;
      IntPtr memOut = IntPtr.Zero;
    
      int ret;
      IntPtr pcxb = IntPtr.Zero;
      try {
        // A null or empty server token means the first leg, so no input descriptor is built.
        if(serverToken != null && serverToken.Length != 0) {
          // The extra byte is allocated but not counted in the length given to the native call.
          pcxb = Marshal.AllocHGlobal(serverToken.Length + 1);
          Marshal.Copy(serverToken, 0, pcxb, serverToken.Length);
          zbbyqmop description = new zbbyqmop();
          description.zhdgtcuq(new zbbyqmoq.zgctkrjg() {
            zcemhjbn = (uint)serverToken.Length,
            zcemhjbo = zbbyqmoq.zsgljjho,
            zcemhjbp = pcxb
          });
          memIn = description.zhdgtcus(0);
        }

        zbbyqmop xd = new zbbyqmop();
        zbbyqmoq.zgctkrjg b = new zbbyqmoq.zgctkrjg() {
          zcemhjbn = maxTokenSize,
          zcemhjbo = zbbyqmoq.zsgljjho,
          zcemhjbp = outputBuffer
        };
        xd.zhdgtcuq(b);

        memOut = xd.zhdgtcus(0);

        // After the first success, the existing context handle is passed back in with the input
        // descriptor. Before it, no context or input is given.
        if(contextStarted)
          ret = zbbyqmoq.zmuelqap(ref credentialHandle, ref contextHandle, (IntPtr)0, 0,
              0, zbbyqmoq.zsgljjhk, memIn, 0, ref contextHandle, memOut, ref attr, expiryBuffer);
        else
          ret = zbbyqmoq.zmuelqao(ref credentialHandle, IntPtr.Zero, IntPtr.Zero, 0,
            0, zbbyqmoq.zsgljjhk, IntPtr.Zero, 0, ref contextHandle, memOut, ref attr, expiryBuffer);
        
        // Only negative statuses are failures. Non-negative codes are handled below.
        if(ret < 0) {
          throw new Win32Exception(ret);
        }

        contextCreated = true;

        // For ret zsgljjgx or zsgljjgw, zmuelqaq runs on the output descriptor before the token is
        // read.
        if(ret == zbbyqmoq.zsgljjgx || ret == zbbyqmoq.zsgljjgw) {
          int completeRet;
          if((completeRet = zbbyqmoq.zmuelqaq(ref contextHandle, memOut)) < 0) {
            throw new Win32Exception(completeRet); 
          }
        }

        zbbyqmoq.zgctkrjg member;
        // The output buffer's zcemhjbn is read back from the descriptor, because the native call
        // rewrites it to the real token length. That many bytes are copied from outputBuffer.
        member = ((zbbyqmoq.zgctkrjg)Marshal.PtrToStructure(((zbbyqmoq.zgctkrjh)Marshal.PtrToStructure(memOut, typeof(zbbyqmoq.zgctkrjh))).zttmpijb, typeof(zbbyqmoq.zgctkrjg)));
        byte[] array = new byte[(int)member.zcemhjbn];
        Marshal.Copy(outputBuffer, array, 0, array.Length);
        byte[] toarray = array;
        
        if(contextStarted == false) {
          contextStarted = true;
        }

        // Completed unless ret is zsgljjgv or zsgljjgw. So zsgljjgw both triggers completion of
        // the token and keeps the exchange open.
        IsCompleted = ret != zbbyqmoq.zsgljjgv && ret != zbbyqmoq.zsgljjgw;
        
        return toarray;

      }
      finally {
        // The descriptors and the input copy are freed even when a call throws. outputBuffer is
        // kept for the next leg.
        if(memIn != IntPtr.Zero) {
          zbbyqmop.zhdgtcuv(ref memIn);
        }

        if(memOut != IntPtr.Zero) {
          zbbyqmop.zhdgtcuv(ref memOut);
        }

        if(pcxb != IntPtr.Zero) {
          Marshal.FreeHGlobal(pcxb);
        }
      }
    }

    /// <summary>
    /// Each pointer is zeroed and each handle flag cleared after freeing, so calling Release again
    /// frees nothing twice.
    /// </summary>
    public void Release() {
      if(identityPtr != IntPtr.Zero) {
        Marshal.FreeHGlobal(identityPtr);
        identityPtr = IntPtr.Zero;
      }

      if(outputBuffer != IntPtr.Zero) {
        Marshal.FreeHGlobal(outputBuffer);
        outputBuffer = IntPtr.Zero;
      }

      if(expiryBuffer != IntPtr.Zero) {
        Marshal.FreeHGlobal(expiryBuffer);
        expiryBuffer = IntPtr.Zero;
      } 

      // The context handle is deleted before the credential handle it was created from.
      if(contextCreated) {
        zbbyqmoq.zmuelqar(ref contextHandle);
        contextCreated = false;
      }

      if(credentialAcquired) {
        zbbyqmoq.zmuelqas(ref credentialHandle);
        credentialAcquired = false;
      }
      
      if(identity.zitqboxi != IntPtr.Zero) {
        Marshal.FreeBSTR(identity.zitqboxi);
        identity.zitqboxi = IntPtr.Zero;
      }
      if(identity.zitqboxk != IntPtr.Zero) {
        Marshal.FreeBSTR(identity.zitqboxk);
        identity.zitqboxk = IntPtr.Zero;
      }
      if(identity.zitqboxm != IntPtr.Zero) {
        Marshal.FreeBSTR(identity.zitqboxm);
        identity.zitqboxm = IntPtr.Zero;
      }
    }
	}
}
