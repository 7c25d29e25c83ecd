/*
 * Collects bytes in a growable buffer and implements a set of exchange steps of type zwcymdsg that
 * turn a user name and a password or token into reply lines for a server. On each step type,
 * zpoennrb stores the credentials and returns the first command, zpoennrd builds the answer to
 * each server response, and zpoennrc releases resources. The code expects zpoennrb to run before
 * zpoennrd, because zpoennrd reads state that zpoennrb sets. Two of the step types hand the work
 * to zwcymdsh, which keeps native handles and unmanaged buffers across calls until zmpkyqwt frees
 * them. Each step type counts its own calls and throws SmtpServerException once it has no more
 * answers to give.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// Append-only byte builder over one MemoryStream; every reader returns a fresh array from
    /// ToArray, so later writes never change bytes already handed out.
    /// </summary>
    internal sealed class zwcymdrz
    {
        private MemoryStream stream;

        public zwcymdrz()
        {
            stream = new MemoryStream();
        }

        public zwcymdrz(int capacity)
        {
            this.stream = new MemoryStream(capacity);
        }

        public void zxavmrcj(zwcymdry data)
        {
            // Appends only the first zmjxdiqt bytes of zmjxdiqu, so the unused tail of that array
            // is left out.
            this.zxavmrck(data.zmjxdiqu, 0, data.zmjxdiqt);
        }

        public void zxavmrck(byte[] data, int offset, int count)
        {
            this.stream.Write(data, offset, count);
        }

        public void zxavmrcl(byte[] data)
        {
            this.stream.Write(data, 0, data.Length);
        }

        public void zxavmrcm(byte value)
        {
            this.stream.WriteByte(value);
        }

        public int zirklboi
        {
            get
            {
                // Total bytes written since construction or since the last zxavmrcq, cast to int.
                return (int)stream.Length;
            }
        }

        public zwcymdry zxavmrcn()
        {
            return new zwcymdry(stream.ToArray());
        }

        public string zxavmrco(Encoding encoding)
        {
            byte[] buffer = this.stream.ToArray();
            // Decodes the whole contents with the given encoding; an empty buffer gives an empty
            // string.
            return encoding.GetString(buffer, 0, buffer.Length);
        }
        public byte[] zxavmrcp()
        {
            return stream.ToArray();
        }
        public void zxavmrcq()
        {
            // Rewinds and truncates so the next write lands at offset 0 and zirklboi reads 0.
            stream.Seek(0L, SeekOrigin.Begin);
            stream.SetLength(0L);
        }
    }

    /// <summary>
    /// One-challenge exchange: the first zpoennrd answers the server challenge, and any later call
    /// throws.
    /// </summary>
    internal class zwcymdsa : zwcymdsg
    {
        private string userName = "";
        private string password = "";
        private bool challengeAnswered;

        /// <summary>
        /// Only stores the credentials; the returned command is fixed text and carries neither of
        /// them.
        /// </summary>
        public string zpoennrb(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
            return wcymdtx.zgnkpfjh(38331);
        }

        public void zpoennrc()
        {
        }

        public string zpoennrd(string response)
        {
            byte[] buffer;
            string str;

            if (challengeAnswered)
            {
                throw new SmtpServerException(wcymdtx.zgnkpfjh(38207), wcymdtx.zgnkpfjh(38812));
            }
            // If the separator is missing, IndexOf gives -1, so index + 1 is 0 and the whole
            // trimmed response is Base64-decoded; invalid Base64 makes FromBase64String throw
            // FormatException.
            int index = response.IndexOf(wcymdtx.zgnkpfjh(38840));
            buffer = Convert.FromBase64String(response.Substring(index + 1).Trim());
            // The flag is set before the reply is computed, so a call that throws after this point
            // still counts, and the next call is refused.
            challengeAnswered = true;
            // The password bytes come from Encoding.Default, so the result for non-ASCII passwords
            // depends on the platform default encoding.
            str = zwcymdsr.zrqiauox(Encoding.Default.GetBytes(password), buffer);
            string reply = string.Format(wcymdtx.zgnkpfjh(38838), this.userName, str);
            // The user name and the computed value go into one text, which is then Base64-encoded
            // with Encoding.Default and wrapped in the reply format.
            return string.Format(wcymdtx.zgnkpfjh(38734), Convert.ToBase64String(Encoding.Default.GetBytes(reply)));
        }
    }

    /// <summary>
    /// Two-step exchange that never reads the server response: the first zpoennrd returns the user
    /// name and the second the password, each Base64-encoded with Encoding.Default, and a third
    /// call throws.
    /// </summary>
    internal class zwcymdsb : zwcymdsg
    {
        private string userName = "";
        private string password = "";
        private bool userNameSent;
        private bool passwordSent;

        public string zpoennrb(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
            return wcymdtx.zgnkpfjh(38219);
        }

        public void zpoennrc()
        {
        }

        public string zpoennrd(string response)
        {
            byte[] buffer;

            if (!userNameSent)
            {
                userNameSent = true;
                buffer = Encoding.Default.GetBytes(this.userName);
                return string.Format(wcymdtx.zgnkpfjh(38252), Convert.ToBase64String(buffer));
            }

            if (!passwordSent)
            {
                buffer = Encoding.Default.GetBytes(password);
                passwordSent = true;
                return string.Format(wcymdtx.zgnkpfjh(38252), Convert.ToBase64String(buffer));
            }

            // Reached only on a third or later call, after both values have been sent.
            throw new SmtpServerException(wcymdtx.zgnkpfjh(38246), wcymdtx.zgnkpfjh(38242));
        }
    }

    /// <summary>
    /// Token exchange through zwcymdsh under a fixed package name; zpoennrc must be called at the
    /// end to free that object's native handles and buffers.
    /// </summary>
    internal class zwcymdsc : zwcymdsg
    {
        private zwcymdsh security = new zwcymdsh();
        private bool firstTokenSent;

        public string zpoennrb(string userName, string password)
        {
            this.security.zmpkyqwp(wcymdtx.zgnkpfjh(38238), userName, password);
            return wcymdtx.zgnkpfjh(32818);
        }

        public void zpoennrc()
        {
            security.zmpkyqwt();
        }

        public string zpoennrd(string response)
        {
            byte[] buffer;
            byte[] buffer2;
            string str;
            // The first call ignores the response and asks zwcymdsh for an opening token with no
            // challenge.
            if (!firstTokenSent)
            {
                buffer = this.security.zmpkyqws(null);
                firstTokenSent = true;
                str = Convert.ToBase64String(buffer);
                return string.Format(wcymdtx.zgnkpfjh(35505), str);
            }
            // Later server data is taken only while the last zmpkyqws left zieqidbb true;
            // otherwise the exchange has ended and this throws.
            if (!this.security.zieqidbb)
            {
                throw new SmtpServerException(wcymdtx.zgnkpfjh(35403), wcymdtx.zgnkpfjh(35399));
            }
            // Same extraction as the opening token path: the text after the separator, or the
            // whole response if it is absent, is decoded and passed to zmpkyqws.
            int index = response.IndexOf(wcymdtx.zgnkpfjh(35432));
            buffer2 = Convert.FromBase64String(response.Substring(index + 1).Trim());
            buffer = this.security.zmpkyqws(buffer2);
            return string.Format(wcymdtx.zgnkpfjh(35505), Convert.ToBase64String(buffer));
        }
    }

    /// <summary>
    /// Same flow as zwcymdsc, with its own package name, reply format and separator.
    /// </summary>
    internal class zwcymdsd : zwcymdsg
    {
        private zwcymdsh security = new zwcymdsh();
        private bool firstTokenSent;

        public string zpoennrb(string userName, string password)
        {
            this.security.zmpkyqwp(wcymdtx.zgnkpfjh(38089), userName, password);

            return wcymdtx.zgnkpfjh(38110);
        }

        public void zpoennrc()
        {
            security.zmpkyqwt();
        }

        public string zpoennrd(string response)
        {
            byte[] buffer;
            byte[] buffer2;
            string str;

            if (!firstTokenSent)
            {
                buffer = this.security.zmpkyqws(null);
                firstTokenSent = true;
                str = Convert.ToBase64String(buffer);
                return string.Format(wcymdtx.zgnkpfjh(38098), str);
            }

            // Throws once zwcymdsh no longer reports that the exchange must continue.
            if (!this.security.zieqidbb)
            {
                throw new SmtpServerException(wcymdtx.zgnkpfjh(38124), wcymdtx.zgnkpfjh(38120));
            }

            int index = response.IndexOf(wcymdtx.zgnkpfjh(38024));
            buffer2 = Convert.FromBase64String(response.Substring(index + 1).Trim());
            buffer = this.security.zmpkyqws(buffer2);
            return string.Format(wcymdtx.zgnkpfjh(38098), Convert.ToBase64String(buffer));
        }
    }

    /// <summary>
    /// Single-step exchange: user name and access token all go into the first command, so any
    /// further server response is treated as failure.
    /// </summary>
    internal class zwcymdse : zwcymdsg
    {
        public string zpoennrb(string userName, string accessToken)
        {
            string a = string.Format(wcymdtx.zgnkpfjh(38020), userName, accessToken);
            // Uses UTF-8 here, while the other step types encode with Encoding.Default.
            byte[] bytes = Encoding.UTF8.GetBytes(a);
            return string.Format(wcymdtx.zgnkpfjh(38057), Convert.ToBase64String(bytes));
        }

        public void zpoennrc()
        {
        }

        public string zpoennrd(string response)
        {
            // The error text includes the trimmed response, or fixed text when the response is
            // null.
            throw new SmtpServerException(wcymdtx.zgnkpfjh(37963), string.Format(wcymdtx.zgnkpfjh(37982), (response == null) ? wcymdtx.zgnkpfjh(38012) : response.Trim()));
        }
    }

    /// <summary>
    /// Sends both credentials as one Base64 block, first in the command from zpoennrb and once
    /// more, if the server asks, from zpoennrd.
    /// </summary>
    internal class zwcymdsf : zwcymdsg
    {
        private bool responseSent = false;
        private string userName = "";
        private string password = "";
        private string encodedCredentials = "";

        public string zpoennrb(string userName, string password)
        {
            byte[] userBytes;
            byte[] bytes;
            byte[] buffer2;
            this.userName = userName;
            this.password = password;
            userBytes = Encoding.Default.GetBytes(this.userName);
            bytes = Encoding.Default.GetBytes(this.password);
            // New byte arrays start zeroed, so the layout is a zero byte, then the user bytes,
            // then a zero byte, then the password bytes; for user "ab" and password "c" that is 2
            // + 1 + 2 = 5 bytes: 0, 'a', 'b', 0, 'c'.
            buffer2 = new byte[userBytes.Length + bytes.Length + 2];
            Buffer.BlockCopy(userBytes, 0, buffer2, 1, userBytes.Length);
            Buffer.BlockCopy(bytes, 0, buffer2, 1 + userBytes.Length + 1, bytes.Length);

            encodedCredentials = Convert.ToBase64String(buffer2);
            return string.Format(wcymdtx.zgnkpfjh(38002), encodedCredentials);
        }

        public void zpoennrc()
        {
        }

        public string zpoennrd(string response)
        {
            // The stored block can be sent again only once; a second server prompt throws.
            if (this.responseSent)
            {
                throw new SmtpServerException(wcymdtx.zgnkpfjh(37916), wcymdtx.zgnkpfjh(37935));
            }

            this.responseSent = true;
            return string.Format(wcymdtx.zgnkpfjh(38862), encodedCredentials);
        }
    }

    /// <summary>
    /// Holds the native state for one token exchange: a credential handle, a context handle and
    /// unmanaged buffers, each freed by zmpkyqwt only if it was set.
    /// </summary>
    internal sealed class zwcymdsh
    {
        /// <summary>
        /// Output buffer sized maxTokenSize + 1, reused by every zmpkyqws call; its contents are
        /// copied out before being returned.
        /// </summary>
        private nint tokenBuffer;
        private bool contextStarted;
        private bool credentialsAcquired;
        private bool contextCreated;
        private zwcymdtv.zqbgyell credentialHandle;
        private zwcymdtv.zqbgyell contextHandle;
        private uint maxTokenSize;
        private string packageName;
        private nint expiryBuffer;
        private zwcymdtv.zqbgyeli identity;
        /// <summary>
        /// Unmanaged copy of identity; it stays zero when InitializeIdentity builds no identity,
        /// and zero is then passed to the credential call.
        /// </summary>
        private nint identityBuffer;
        private bool continueNeeded;

        public zwcymdsh()
        {
            tokenBuffer = IntPtr.Zero;
            packageName = "";
            expiryBuffer = IntPtr.Zero;
            identityBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Looks up the package, takes its maximum token size to size tokenBuffer, then builds the
        /// identity; it must run before zmpkyqws.
        /// </summary>
        public void zmpkyqwp(string packageName, string userName, string password)
        {
            nint buffer;
            int num;
            uint maxToken;

            this.packageName = packageName;
            buffer = IntPtr.Zero;
            num = zwcymdtv.ztpkhxpp(this.packageName, ref buffer);
            // Any result other than znvgokxt throws with that code, before any memory is
            // allocated.
            if (num != zwcymdtv.znvgokxt)
            {
                throw new Win32Exception(num);
            }

            zwcymdtv.zqbgyelb packageInfo = (zwcymdtv.zqbgyelb)Marshal.PtrToStructure(buffer, typeof(zwcymdtv.zqbgyelb));
            // The structure is copied out by PtrToStructure before the native buffer is released,
            // so maxToken stays valid.
            zwcymdtv.ztpkhxpq(buffer);
            maxToken = packageInfo.zougitpx;

            tokenBuffer = Marshal.AllocHGlobal((int)maxToken + 1);

            maxTokenSize = maxToken;
            InitializeIdentity(userName, password);
        }
        private void InitializeIdentity(string userName, string password)
        {
            string domain;
            int index;
            string user;

            // If both the user name and the password equal this fixed text, compared without
            // regard to case, no identity is built.
            if ((string.Compare(userName, wcymdtx.zgnkpfjh(37889), true) == 0) && (string.Compare(password, wcymdtx.zgnkpfjh(37889), true) == 0))
            {
                return;
            }

            // Both empty or null also builds no identity.
            if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
                return;

            identity.ztulfcmj = (uint)zwcymdtv.znvgokyt;
            user = userName;
            domain = "";
            // The user name is split at the first separator character from this set, with the
            // domain before it. Only if none is present is it split at '@', so "name@host" gives
            // user "name" and domain "host". Both parts are trimmed.
            index = userName.IndexOfAny(wcymdtx.zgnkpfjh(37906).ToCharArray());
            if (index != -1)
            {
                domain = userName.Substring(0, index).Trim();
                user = userName.Substring(index + 1).Trim();
            }
            else if ((index = userName.IndexOf('@')) != -1)
            {
                user = userName.Substring(0, index).Trim();
                domain = userName.Substring(index + 1).Trim();
            }

            identity.ztulfcmd = Marshal.StringToBSTR(user);
            // Lengths are in characters, not bytes, matching the BSTR text.
            identity.ztulfcme = (uint)user.Length;
            // An empty domain is passed as a zero pointer, not as an empty BSTR.
            identity.ztulfcmf = ((domain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(domain));
            identity.ztulfcmg = (uint)domain.Length;
            identity.ztulfcmh = Marshal.StringToBSTR(password);
            identity.ztulfcmi = (uint)password.Length;
            // The structure is copied into unmanaged memory so its address can be passed to the
            // credential call; zmpkyqwt frees this and the three BSTRs.
            identityBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdtv.zqbgyeli)));
            Marshal.StructureToPtr(identity, identityBuffer, false);
        }
        private void AcquireCredentials()
        {
            int num;

            // Once a context has started, the credentials already exist and are not acquired
            // again.
            if (contextStarted)
            {
                return;
            }

            // Room for two structures of type zqbgyelm; the same buffer is passed again to every
            // context call in zmpkyqws.
            this.expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdtv.zqbgyelm)) * 2);

            num = zwcymdtv.ztpkhxpr(null, packageName, zwcymdtv.znvgokxc, IntPtr.Zero, identityBuffer, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryBuffer);
            if (num < 0)
            {
                throw new Win32Exception(num);
            }

            // Marks the credential handle so zmpkyqwt releases it.
            credentialsAcquired = true;
        }
        public bool zieqidbb
        {
            get
            {
                return continueNeeded;
            }
            private set
            {
                continueNeeded = value;
            }
        }
        /// <summary>
        /// Runs one round of the exchange: wraps the challenge, asks the native layer for the next
        /// token in tokenBuffer, and returns a copy of the bytes it wrote.
        /// </summary>
        public byte[] zmpkyqws(byte[] challenge)
        {
            uint contextAttributes = 0;
            uint contextRequirements = 0;

            nint ptrChallenge = IntPtr.Zero;
            nint ptrResponse = IntPtr.Zero;
            nint lpBuffers = IntPtr.Zero;
            byte[] buffer;
            zwcymdtv.zqbgyelj qpofkc;
            AcquireCredentials();
            try
            {
                int num;
                // A null or empty challenge leaves ptrChallenge zero, so no input buffer is
                // passed.
                if ((challenge != null) && (challenge.Length > 0))
                {
                    lpBuffers = Marshal.AllocHGlobal(challenge.Length + 1);
                    Marshal.Copy(challenge, 0, lpBuffers, challenge.Length);
                    zwcymdtu qpofkg = new zwcymdtu();
                    zwcymdtv.zqbgyelj qpofkd3 = new zwcymdtv.zqbgyelj
                    {
                        zdaykmjr = (uint)challenge.Length,
                        zdaykmjs = zwcymdtv.znvgokyo,
                        zdaykmjt = lpBuffers
                    };
                    qpofkg.zdqplegz(qpofkd3);
                    ptrChallenge = qpofkg.zdqplehb(0);
                }
                // The output descriptor advertises maxTokenSize as capacity; the native call
                // rewrites its length with the size actually used.
                zwcymdtu qpofke = new zwcymdtu();
                qpofkc = new zwcymdtv.zqbgyelj
                {
                    zdaykmjr = maxTokenSize,
                    zdaykmjs = zwcymdtv.znvgokyo,
                    zdaykmjt = tokenBuffer
                };
                qpofke.zdqplegz(qpofkc);
                ptrResponse = qpofke.zdqplehb(0);

                if (!contextStarted)
                {
                    // The first round has no existing context and no input, and it creates
                    // contextHandle.
                    num = zwcymdtv.ztpkhxpv(ref credentialHandle, IntPtr.Zero, IntPtr.Zero, contextRequirements, 0, zwcymdtv.znvgokyk, IntPtr.Zero, 0, ref contextHandle, ptrResponse, ref contextAttributes, expiryBuffer);
                }
                else
                {
                    // Later rounds pass the same contextHandle as the old and the new context,
                    // together with the challenge.
                    num = zwcymdtv.ztpkhxpw(ref credentialHandle, ref contextHandle, IntPtr.Zero, contextRequirements, 0, zwcymdtv.znvgokyk, ptrChallenge, 0, ref contextHandle, ptrResponse, ref contextAttributes, expiryBuffer);
                }

                if (num < 0)
                {
                    throw new Win32Exception(num);
                }

                // Set before the status checks that follow, so a failure after this point still
                // lets zmpkyqwt delete the context.
                contextCreated = true;

                // For these two status values, the token must also go through ztpkhxpx before it
                // is used.
                if ((num == zwcymdtv.znvgokxx) || (num == zwcymdtv.znvgokxw))
                {
                    int completeNum = zwcymdtv.ztpkhxpx(ref contextHandle, ptrResponse);
                    if (completeNum < 0)
                    {
                        throw new Win32Exception(completeNum);
                    }
                }

                // Reads the descriptor back through the buffer list to learn how many bytes were
                // written.
                qpofkc = (zwcymdtv.zqbgyelj)Marshal.PtrToStructure(((zwcymdtv.zqbgyelk)Marshal.PtrToStructure(ptrResponse, typeof(zwcymdtv.zqbgyelk))).zafcdoee, typeof(zwcymdtv.zqbgyelj));

                if (!contextStarted)
                {
                    contextStarted = true;
                }
                // The exchange continues unless the status is znvgokxv or znvgokxw; zwcymdsc and
                // zwcymdsd check this before taking more server data.
                zieqidbb = (num != zwcymdtv.znvgokxv) && (num != zwcymdtv.znvgokxw);

                buffer = new byte[qpofkc.zdaykmjr];
                Marshal.Copy(tokenBuffer, buffer, 0, buffer.Length);
                return buffer;
            }
            finally
            {
                // The descriptor lists and the challenge copy are freed on both success and
                // exception; tokenBuffer is kept for the next round.
                if (ptrChallenge != IntPtr.Zero)
                {
                    zwcymdtu.zdqplehe(ref ptrChallenge);
                }
                if (ptrResponse != IntPtr.Zero)
                {
                    zwcymdtu.zdqplehe(ref ptrResponse);
                }
                if (lpBuffers != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lpBuffers);
                }
            }
        }

        /// <summary>
        /// Frees every native resource. Each pointer is zeroed and each flag cleared, so a second
        /// call does nothing.
        /// </summary>
        public void zmpkyqwt()
        {
            if (identityBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(identityBuffer);
                identityBuffer = IntPtr.Zero;
            }
            if (tokenBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(tokenBuffer);
                tokenBuffer = IntPtr.Zero;
            }
            if (expiryBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(expiryBuffer);
                expiryBuffer = IntPtr.Zero;
            }
            // The context and credential handles are released only if they were actually created.
            if (contextCreated)
            {
                zwcymdtv.ztpkhxpy(ref contextHandle);
                contextCreated = false;
            }
            if (credentialsAcquired)
            {
                zwcymdtv.ztpkhxpz(ref credentialHandle);
                credentialsAcquired = false;
            }

            // These BSTRs are freed and the fields zeroed, so running this block twice does not
            // free them again.
            if (identity.ztulfcmd != IntPtr.Zero)
            {
                Marshal.FreeBSTR(identity.ztulfcmd);
                identity.ztulfcmd = IntPtr.Zero;
            }

            if (identity.ztulfcmf != IntPtr.Zero)
            {
                Marshal.FreeBSTR(identity.ztulfcmf);
                identity.ztulfcmf = IntPtr.Zero;
            }

            if (identity.ztulfcmh != IntPtr.Zero)
            {
                Marshal.FreeBSTR(identity.ztulfcmh);
                identity.ztulfcmh = IntPtr.Zero;
            }
        }
    }
}
