/*
 * Exchanges framed messages over a local named pipe, using the handle held in the pipe field,
 * which starts as -1 and must refer to a connected pipe before anything is sent or read. Every
 * frame begins with a 12-byte header of three big-endian ints: signature, message type and data
 * length. On the wire the data is a 4-byte big-endian payload length followed by the payload
 * bytes. SendControlMessage builds the whole frame and passes it to WritePipeString.
 * pipeGetClientMessage reads and checks the header through ReadHeader, then pulls the data through
 * ReadPipeString. SendTestMessage sends one frame and then blocks until it has read one reply.
 */
using System;
using System.Runtime.InteropServices;

internal partial class MethodsX1
{
    /// <summary>
    /// Values count up from 0 and travel as the second header int.
    /// </summary>
    public enum MsgType : int { NEW = 0, REPLY, END, ENDREPLY, TIMEDOUT, NOTERM, SHUTDOWN, UNKNOWN, FOLDESCRIP };

    /// <summary>
    /// Header fields after conversion to host byte order.
    /// </summary>
    public struct PipeMsgType
    {
        public int Signature;
        public MsgType Type;
        /// <summary>
        /// Counts the 4-byte length prefix as well as the payload, so a 5-byte payload gives 9.
        /// </summary>
        public int DataLen;
    }

    public struct PipeMessage
    {
        /// <summary>
        /// msglen is DataLen minus 4, and smsg is the text that follows the 4-byte prefix.
        /// </summary>
        public PipeMsgType info;
        public int msglen;
        public string smsg;
    }

    private static readonly string PipeName = @"\\.\pipe\ourPipe";
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
    static readonly uint OPEN_EXISTING = 3;
    static readonly uint GENERIC_READ = (0x80000000);
    static readonly uint GENERIC_WRITE = (0x40000000);
    static readonly uint ERROR_PIPE_BUSY = 231;
    static readonly uint PIPE_READMODE_MESSAGE = 0x00000002;
    static readonly uint FILE_SHARE_NONE = 0;
    /// <summary>
    /// Three 4-byte ints: signature, type and length.
    /// </summary>
    static readonly int HEADERSIZE = 12;
    /// <summary>
    /// Sent in every outgoing header and required on every incoming one, otherwise ReadHeader
    /// throws.
    /// </summary>
    static readonly int HEADER_SIGNATURE = 61185;

    [DllImport("Kernel32.dll", EntryPoint = "CreateFileA", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern IntPtr CreateFileA(
        [MarshalAs(UnmanagedType.LPStr)] string filename,
        [MarshalAs(UnmanagedType.U4)] uint access,
        [MarshalAs(UnmanagedType.U4)] uint share,
        IntPtr securityAttributes,
        [MarshalAs(UnmanagedType.U4)] uint creationDisposition,
        [MarshalAs(UnmanagedType.U4)] uint flags,
        IntPtr templateFile);
    [DllImport("Kernel32.dll", EntryPoint = "ReadFile", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool ReadFile(
        IntPtr hFile,    // handle to file
        IntPtr buffer, // data buffer
        uint numberOfBytesToRead,  // number of bytes to read
        ref uint numberOfBytesRead,  // number of bytes read
        IntPtr lpOverlapped);

    [DllImport("Kernel32.dll", EntryPoint = "WriteFile", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool WriteFile(
        IntPtr hFile,    // handle to file
        IntPtr buffer, // data buffer
        uint numberOfBytesToWrite,  // number of bytes to write
        ref uint numberOfBytesWritten, // number of bytes written
        IntPtr lpOverlapped);

    [DllImport("Kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool CloseHandle(
        IntPtr hFile    // handle to open file
        );

    [DllImport("Kernel32.dll", EntryPoint = "WaitNamedPipeA", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool WaitNamedPipeA([MarshalAs(UnmanagedType.LPStr)] string filename, [MarshalAs(UnmanagedType.U4)] uint timeout);

    [DllImport("Kernel32.dll", EntryPoint = "SetNamedPipeHandleState", SetLastError = true, CharSet = CharSet.Ansi)]
    static extern bool SetNamedPipeHandleState(IntPtr hNamedPipe, ref uint lpMode, IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);

    /// <summary>
    /// Same value as INVALID_HANDLE_VALUE until a pipe is opened.
    /// </summary>
    IntPtr pipe = new IntPtr(-1);

    /// <summary>
    /// Runs when the object is collected, so the handle is closed even if no caller does it.
    /// </summary>
    ~MethodsX1()
    {
        ClosePipe();
    }

    public void SendTestMessage(string teststring)
    {
        string smessage = String.Format("A test being sent on the pipe = '{0}'", teststring);

        // The text is encoded with the system default code page, matching how replies are decoded.
        SendControlMessage(MsgType.FOLDESCRIP, System.Text.Encoding.Default.GetBytes(smessage));

        // Reads exactly one reply frame and checks only its text; the reply's type and signature
        // value are ignored once ReadHeader accepts them.
        if (pipeGetClientMessage().smsg.IndexOf("clipboard.Message sent") == -1)
            throw new Exception("Could not confirm safe delivery.");
    }

    // Write a message
    private void WritePipeString(byte[] sentdata, int startsrc, int sizewanted)
    {
        uint BytesWritten = 0;
        int datalength = sizewanted;

        while (datalength > 0)
        {
            // Writes at most 8194 bytes per call, each through its own unmanaged buffer, which is
            // freed right after the write.
            int maxwriteptr = (datalength > 8194) ? 8194 : datalength;

            IntPtr unmanagedPointer = Marshal.AllocHGlobal(maxwriteptr);
            Marshal.Copy(sentdata, startsrc, unmanagedPointer, maxwriteptr);
            BytesWritten = 0;

            WriteFile(pipe, unmanagedPointer, (uint)maxwriteptr, ref BytesWritten, IntPtr.Zero);
            Marshal.FreeHGlobal(unmanagedPointer);

            // A zero-byte write counts as failure. A partial write just moves both the offset and
            // the remaining count forward, so the loop retries the rest.
            if (BytesWritten == 0)
            {
                Int32 j = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(j);
            }
            datalength -= (int)BytesWritten;
            startsrc += (int)BytesWritten;
        }
    }

    // Read a message
    private void ReadPipeString(byte[] destdata, int startdest, int sizewanted)
    {
        uint BytesRead = 0;

        int total = sizewanted;

        while (total > 0)
        {
            // Reads use the same 8194-byte cap as writes, so one loop pass may return fewer bytes
            // than requested.
            uint sw = (uint)((total > 8194) ? 8194 : total);

            IntPtr unmanagedPointer = Marshal.AllocHGlobal((int)sw);
            BytesRead = 0;

            ReadFile(pipe, unmanagedPointer, sw, ref BytesRead, IntPtr.Zero);

            // Zero bytes read, whether from end of pipe or an error, throws a Win32Exception built
            // from the last Win32 error, after the buffer is freed.
            if (BytesRead == 0)
            {
                Marshal.FreeHGlobal(unmanagedPointer);
                throw new System.ComponentModel.Win32Exception();
            }

            Marshal.Copy(unmanagedPointer, destdata, startdest, (int)BytesRead);
            total -= (int)BytesRead;
            startdest += (int)BytesRead;

            Marshal.FreeHGlobal(unmanagedPointer);
        }
    }

    // Read a message from the pipe
    public PipeMessage pipeGetClientMessage()
    {
        PipeMessage pm = default(PipeMessage);

        pm.info = ReadHeader();

        // Starts with at most one chunk of space and doubles it only when the next chunk would not
        // fit, never going past DataLen. With DataLen 20000 the size goes 8194, then 16388, then
        // 20000.
        byte[] WriteBack = new byte[Math.Min(pm.info.DataLen, 8194)];
        int received = 0;
        while (received < pm.info.DataLen)
        {
            int chunk = Math.Min(pm.info.DataLen - received, 8194);
            if (received + chunk > WriteBack.Length)
                Array.Resize(ref WriteBack, (int)Math.Min((long)WriteBack.Length * 2, pm.info.DataLen));
            ReadPipeString(WriteBack, received, chunk);
            received += chunk;
        }

        // ReadHeader guarantees DataLen is at least 4, so this is never negative; DataLen 9 gives
        // msglen 5, decoded from bytes 4 to 8.
        pm.msglen = pm.info.DataLen - 4;
        pm.smsg = System.Text.Encoding.Default.GetString(WriteBack, 4, pm.msglen);
        return pm;
    }

    private PipeMsgType ReadHeader()
    {
        PipeMsgType pm = default(PipeMsgType);

        byte[] WriteBack = new byte[HEADERSIZE];
        ReadPipeString(WriteBack, 0, HEADERSIZE);

        // The header bytes are staged in unmanaged memory so each int can be read at offsets 0, 4
        // and 8 before byte order is converted.
        IntPtr unmanagedPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(HEADERSIZE);
        Marshal.Copy(WriteBack, 0, unmanagedPointer, HEADERSIZE);

        Int32 iSignature = System.Runtime.InteropServices.Marshal.ReadInt32(unmanagedPointer);
        Int32 iFrameType = System.Runtime.InteropServices.Marshal.ReadInt32(new IntPtr(unmanagedPointer.ToInt64() + 4));
        Int32 iLen = System.Runtime.InteropServices.Marshal.ReadInt32(new IntPtr(unmanagedPointer.ToInt64() + 8));

        pm.Signature = System.Net.IPAddress.NetworkToHostOrder(iSignature);
        pm.Type = (MsgType)System.Net.IPAddress.NetworkToHostOrder(iFrameType);
        pm.DataLen = System.Net.IPAddress.NetworkToHostOrder(iLen);

        System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPointer);

        if (pm.Signature != HEADER_SIGNATURE)
            throw new System.IO.InvalidDataException("Unexpected message signature on the pipe.");
        // Rejects lengths too short to hold the 4-byte prefix that pipeGetClientMessage skips.
        if (pm.DataLen < 4)
            throw new System.IO.InvalidDataException("Invalid message length on the pipe.");

        return pm;
    }

    // Send a framed message on the pipe
    public void SendControlMessage(MsgType frametype, byte[] thedata)
    {
        int signature = System.Net.IPAddress.HostToNetworkOrder(HEADER_SIGNATURE);
        int convFrameType = System.Net.IPAddress.HostToNetworkOrder((int)frametype);
        int len = thedata.Length;
        // For a 5-byte payload this header field holds 9, while the fourth int holds 5.
        int datalength = System.Net.IPAddress.HostToNetworkOrder(4 + len);
        int convLen = System.Net.IPAddress.HostToNetworkOrder(len);

        // Four ints make 16 bytes: the 12-byte header plus the payload length prefix.
        IntPtr unmanagedPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(unmanagedPointer, signature);
        Marshal.WriteInt32(new IntPtr(unmanagedPointer.ToInt64() + 4), convFrameType);
        Marshal.WriteInt32(new IntPtr(unmanagedPointer.ToInt64() + 8), datalength);
        Marshal.WriteInt32(new IntPtr(unmanagedPointer.ToInt64() + 12), convLen);

        byte[] WriteBack = new byte[16 + len];
        Marshal.Copy(unmanagedPointer, WriteBack, 0, 16);
        Marshal.FreeHGlobal(unmanagedPointer);

        // Payload goes right after the 16 header bytes, so a 5-byte payload gives a 21-byte frame.
        System.Buffer.BlockCopy(thedata, 0, WriteBack, 16, len);

        WritePipeString(WriteBack, 0, WriteBack.Length);
    }
}
