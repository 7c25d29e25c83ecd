/*
 * Connects to a local named pipe and exchanges framed binary messages with the process on the
 * other end. Open must succeed before SendCommand, SendCommandAll or ReadResponse use the shared
 * handle m_hPipeHandle, and Close releases it (the finalizer also calls Close). SendCommandAll
 * builds each outgoing message as a 12-byte big-endian header, a 4-byte payload length and the
 * payload, and WritePipeAll writes it in chunks. MsgToStruct parses the header of an incoming
 * message and ReadResponse reads its body; both pull bytes through ReadPipeAll. SendCommand sends
 * an instance name with one send and checks the single reply.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net;

internal class NativeApi
{
    // Enum für IPC-Nachrichtentypen
    public enum MsgType : int
    {
        MSG_INIT = 0,
        MSG_INIT_ACK = 1,
        MSG_EXECUTE = 2,
        MSG_EXECUTE_ACK = 3,
        MSG_SHUTDOWN = 4,
        MSG_SHUTDOWN_ACK = 5,
        MSG_IDLE = 6,
        MSG_LICENSE = 7,
        MSG_RETURN = 8
    }

    // Struct für IPC-Header
    public struct IPCHeader
    {
        /// <summary>
        /// All three fields travel on the pipe in network (big-endian) order; MsgToStruct converts
        /// them, so values stored here are in host order. dwSize counts the bytes after the header,
        /// including the 4-byte length prefix.
        /// </summary>
        public int dwVer;    // 4 Bytes
        public MsgType dwType;   // 4 Bytes
        public int dwSize;   // 4 Bytes
    }

    // WinAPI-Funktionen und Konstanten
    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr CreateFileA(
        string lpFileName,
        UInt32 dwDesiredAccess,
        UInt32 dwShareMode,
        IntPtr lpSecurityAttributes,
        UInt32 dwCreationDisposition,
        UInt32 dwFlagsAndAttributes,
        IntPtr hTemplateFile
    );

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool ReadFile(
        IntPtr hFile,
        IntPtr lpBuffer,
        UInt32 nNumberOfBytesToRead,
        ref UInt32 lpNumberOfBytesRead,
        IntPtr lpOverlapped
    );

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool WriteFile(
        IntPtr hFile,
        IntPtr lpBuffer,
        UInt32 nNumberOfBytesToWrite,
        ref UInt32 lpNumberOfBytesWritten,
        IntPtr lpOverlapped
    );

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool CloseHandle(
        IntPtr hObject
    );

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool WaitNamedPipeA(
        string lpNamedPipeName,
        UInt32 nTimeOut
    );

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool SetNamedPipeHandleState(
        IntPtr hNamedPipe,
        ref UInt32 lpMode,
        IntPtr lpMaxCollectionCount,
        IntPtr lpCollectDataTimeout
    );

    private static readonly string NPIPE_NAME = "\\\\.\\pipe\\{60D44363-67D1-48ba-96A2-600D04F4F228}";

    // Constants for Pipe mode
    private static readonly UInt32 NPIPE_OPEN_MODE = 0x80000000u | 0x40000000u;
    /// <summary>
    /// Opens only an existing pipe; this client never creates it.
    /// </summary>
    private static readonly UInt32 NPIPE_CREATION_MODE = 0x3;
    private static readonly UInt32 NPIPE_FILE_FLAG_NONE = 0;
    /// <summary>
    /// In Open, only this error code from CreateFileA leads to a wait and retry; any other failure
    /// throws at once.
    /// </summary>
    private static readonly UInt32 NPIPE_START_OK = 231;
    private static readonly UInt32 NPIPE_READMODE_MSG = 0x2;
    private static readonly UInt32 NPIPE_WAIT = 0x0;
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    // Pipe handle
    private IntPtr m_hPipeHandle = NativeApi.INVALID_HANDLE_VALUE;
    /// <summary>
    /// Version, type and size, each a 4-byte int.
    /// </summary>
    private static readonly int m_nMsgHeaderSize = 12;

    /// <summary>
    /// Loops until CreateFileA returns a handle, then switches the handle to message read mode with
    /// blocking calls.
    /// </summary>
    public void Open()
    {
        while (true)
        {
            m_hPipeHandle = CreateFileA(NPIPE_NAME, NativeApi.NPIPE_OPEN_MODE, 0, IntPtr.Zero, NativeApi.NPIPE_CREATION_MODE, NativeApi.NPIPE_FILE_FLAG_NONE, IntPtr.Zero);

            if (m_hPipeHandle != NativeApi.INVALID_HANDLE_VALUE)
            {
                break;
            }

            int nLastError = Marshal.GetLastWin32Error();
            if (nLastError != NativeApi.NPIPE_START_OK)
            {
                throw new System.ComponentModel.Win32Exception(nLastError);
            }

            // Waits at most 10000 ms for the pipe to become available; a timeout or other failure
            // throws, otherwise the loop tries CreateFileA again.
            if (!WaitNamedPipeA(NPIPE_NAME, 10000))
            {
                nLastError = Marshal.GetLastWin32Error();
                throw (new Win32Exception(nLastError));
            }
        }

        UInt32 dwMode = NativeApi.NPIPE_READMODE_MSG | NativeApi.NPIPE_WAIT;
        SetNamedPipeHandleState(m_hPipeHandle, ref dwMode, IntPtr.Zero, IntPtr.Zero);
    }

    public void Close()
    {
        // Resetting the handle makes later calls, such as the finalizer's after an explicit Close,
        // do nothing.
        if (m_hPipeHandle != NativeApi.INVALID_HANDLE_VALUE)
        {
            CloseHandle(m_hPipeHandle);
            m_hPipeHandle = NativeApi.INVALID_HANDLE_VALUE;
        }
    }

    // Destructor
    ~NativeApi()
    {
        Close();
    }

    public void SendCommand(string inst)
    {
        // make an instance command line
        string cmd = string.Format("inst: {0}\r\n", inst);
        // Payload is encoded with the system default code page, e.g. "inst: abc\r\n" is 11 bytes.
        SendCommandAll(NativeApi.MsgType.MSG_RETURN, System.Text.Encoding.Default.GetBytes(cmd));

        RawResponse res = ReadResponse();
        // A reply containing ": no" anywhere throws; every other reply, including empty data,
        // returns normally.
        if (res.data.IndexOf(": no") == -1)
        {
            return;
        }

        throw new Exception("Invalid instance name");
    }

    // send command to host
    private void WritePipeAll(byte[] bBuffer, int offset, int bufferSize)
    {
        UInt32 dwWrite;
        IntPtr pBuffer;

        int nRemain = bufferSize;
        while (nRemain > 0)
        {
            // Writes go out in pieces of at most 8194 bytes; e.g. 20000 bytes take 8194, 8194 and
            // 3612 if each write completes fully.
            int nBufSize = (nRemain > 8194) ? 8194 : nRemain;

            pBuffer = Marshal.AllocHGlobal(nBufSize);
            Marshal.Copy(bBuffer, offset, pBuffer, nBufSize);

            dwWrite = 0;
            WriteFile(m_hPipeHandle, pBuffer, (UInt32)nBufSize, ref dwWrite, IntPtr.Zero);
            // The unmanaged copy is freed before dwWrite is checked, so the throw below leaks
            // nothing.
            Marshal.FreeHGlobal(pBuffer);

            if (dwWrite == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Advancing by dwWrite rather than nBufSize means a short write resends the rest on
            // the next pass.
            nRemain -= (int)dwWrite;
            offset += (int)dwWrite;
        }
    }

    // receive command from host
    private void ReadPipeAll(byte[] bBuffer, int offset, int bufferSize)
    {
        IntPtr pBuffer;
        UInt32 dwRead;
        UInt32 dwRemain = (UInt32)bufferSize;

        while (dwRemain > 0)
        {
            // Each pass allocates only what is still missing.
            pBuffer = Marshal.AllocHGlobal((int)dwRemain);
            dwRead = 0;

            // Only dwRead is checked, so a read that returns part of the requested bytes keeps
            // looping until bufferSize bytes have arrived.
            ReadFile(m_hPipeHandle, pBuffer, dwRemain, ref dwRead, IntPtr.Zero);
            if (dwRead == 0)
            {
                Marshal.FreeHGlobal(pBuffer);
                // The parameterless Win32Exception takes the last Win32 error.
                throw new Win32Exception();
            }

            Marshal.Copy(pBuffer, bBuffer, offset, (int)dwRead);
            Marshal.FreeHGlobal(pBuffer);

            dwRemain -= dwRead;
            offset += (int)dwRead;
        }
    }

    /// <summary>
    /// hdr holds the converted header, iCmdLen the payload length without the prefix, and data the
    /// decoded payload text.
    /// </summary>
    public struct RawResponse
    {
        public IPCHeader hdr;
        public int iCmdLen;
        public string data;
    }

    public RawResponse ReadResponse()
    {
        byte[] pCmdBuffer;
        RawResponse res = new RawResponse();

        res.hdr = MsgToStruct();

        // The body starts with a 4-byte length prefix, so smaller sizes cannot be valid.
        if (res.hdr.dwSize < 4)
        {
            throw new Exception("Invalid message size");
        }

        pCmdBuffer = new byte[res.hdr.dwSize];
        ReadPipeAll(pCmdBuffer, 0, res.hdr.dwSize);

        // E.g. dwSize 15 reads 15 bytes and decodes bytes 4 through 14, an 11-byte payload; the
        // prefix value itself is not read.
        res.iCmdLen = res.hdr.dwSize - 4;

        res.data = System.Text.Encoding.Default.GetString(pCmdBuffer, 4, res.iCmdLen);

        return res;
    }

    private IPCHeader MsgToStruct()
    {
        IPCHeader hdr = new IPCHeader();

        byte[] data = new byte[m_nMsgHeaderSize];
        ReadPipeAll(data, 0, m_nMsgHeaderSize);

        // The bytes are copied to unmanaged memory so Marshal.ReadInt32 can read each field at
        // offsets 0, 4 and 8.
        IntPtr pMsgHeader = Marshal.AllocHGlobal(m_nMsgHeaderSize);
        Marshal.Copy(data, 0, pMsgHeader, m_nMsgHeaderSize);

        int dwVer = Marshal.ReadInt32(pMsgHeader);
        int iType = Marshal.ReadInt32(new IntPtr(pMsgHeader.ToInt64() + 4));
        int dwSize = Marshal.ReadInt32(new IntPtr(pMsgHeader.ToInt64() + 8));

        hdr.dwVer = System.Net.IPAddress.NetworkToHostOrder(dwVer);
        hdr.dwType = (MsgType)System.Net.IPAddress.NetworkToHostOrder(iType);
        hdr.dwSize = System.Net.IPAddress.NetworkToHostOrder(dwSize);

        Marshal.FreeHGlobal(pMsgHeader);

        return hdr;
    }

    public void SendCommandAll(MsgType iCommandType, byte[] pData)
    {
        // Every message carries this fixed protocol version in its first field.
        int dwVer = IPAddress.HostToNetworkOrder(NativeApi.m_VIEW_INRPOC_PROTOCAL_VERSION_NO);
        int iType = IPAddress.HostToNetworkOrder((int)iCommandType);
        int dwLen = pData.Length;
        // For an 11-byte payload the size field holds 15 and the length field 11, matching what
        // ReadResponse expects on reads.
        int dwTotalLen = IPAddress.HostToNetworkOrder(4 + dwLen);
        int dwNetworkOrder = IPAddress.HostToNetworkOrder(dwLen);

        IntPtr pMsgHeader = Marshal.AllocHGlobal(4 * 4);

        // write ver
        Marshal.WriteInt32(pMsgHeader, dwVer);

        // write type
        Marshal.WriteInt32(new IntPtr(pMsgHeader.ToInt64() + 4), iType);

        // write totallen 
        Marshal.WriteInt32(new IntPtr(pMsgHeader.ToInt64() + 8), dwTotalLen);

        // write len
        Marshal.WriteInt32(new IntPtr(pMsgHeader.ToInt64() + 12), dwNetworkOrder);

        // Header plus length prefix take 16 bytes, so an 11-byte payload gives a 27-byte message.
        byte[] s_cmd = new byte[4 * 4 + dwLen];

        // bytes
        Marshal.Copy(pMsgHeader, s_cmd, 0, 16);

        Marshal.FreeHGlobal(pMsgHeader);

        Buffer.BlockCopy(pData, 0, s_cmd, 16, dwLen);

        // The whole message is passed to WritePipeAll at once, which splits it into chunks as
        // needed.
        WritePipeAll(s_cmd, 0, s_cmd.Length);
    }

    private static readonly int m_VIEW_INRPOC_PROTOCAL_VERSION_NO = 61185;
};
