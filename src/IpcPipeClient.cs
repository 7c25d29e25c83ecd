/*
 * Acts as a client of a local named pipe: it connects, switches the handle to message read mode
 * and exchanges framed messages with the server end. SendIpcMessage builds each outgoing frame as
 * a 16-byte big-endian prefix followed by the payload, and SendMessage writes that frame in
 * chunks. Replies are read in two steps: GetHeader reads a 12-byte big-endian header, then
 * GetTransactionHeader reads a body whose first 4 bytes are skipped and whose rest is decoded as
 * text. Every send and receive uses the shared handle m_hPipe, so OpenPipe must succeed first;
 * CloseConnection or the finalizer releases it. SwitchInstance performs one such send followed by
 * one receive.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using System.Net;

class IpcPipeClient
{
    #region " Win32 API "
#pragma warning disable CA1401 // P/Invokes should not be visible
    /// <summary>
    /// SetLastError is set on every import so that Marshal.GetLastWin32Error and the parameterless
    /// Win32Exception report the failure of the call just made.
    /// </summary>
    [DllImport("Kernel32.dll", EntryPoint = "CreateFileA", CharSet = CharSet.Ansi, SetLastError = true)]
    extern static IntPtr CreateFile(string filename, uint desiredAccess, uint shareMode,
        IntPtr attributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    extern static bool ReadFile(IntPtr hFile, IntPtr buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, IntPtr overlapped);

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    extern static bool WriteFile(IntPtr hFile, IntPtr buffer, uint numberOfBytesToWrite, ref uint numberOfBytesWritten, IntPtr overlapped);

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    extern static bool CloseHandle(IntPtr hObject);

    [DllImport("Kernel32.dll", EntryPoint = "WaitNamedPipeA", CharSet = CharSet.Ansi, SetLastError = true)]
    extern static bool WaitNamedPipe(string namedPipeName, uint timeOut);

    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    extern static bool SetNamedPipeHandleState(IntPtr hPipe, ref uint state, IntPtr maxUsers, IntPtr unused);
#pragma warning restore CA1401 // P/Invokes should not be visible
    #endregion

    #region " Constants "

    private static readonly string PIPE_NAME = @"\\.\pipe\{60D44363-67D1-48ba-96A2-600D04F4F228}";
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
    private static readonly uint OPEN_EXISTING = 3;
    private static readonly uint GENERIC_READ = 0x80000000;
    private static readonly uint GENERIC_WRITE = 0x40000000;
    private static readonly uint ERROR_PIPE_BUSY = 231;
    private static readonly uint PIPE_READMODE_MESSAGE = 2u;
    private static readonly uint PIPE_WAIT = 0u;
    /// <summary>
    /// Incoming headers are three 4-byte ints (marker, command, length); outgoing frames add a
    /// fourth int, the payload length, making their prefix 16 bytes.
    /// </summary>
    private static readonly int MESSAGE_HEADER_SIZE = 12;
    private static readonly int MESSAGE_HEADER_START = 0xEF01;
    #endregion

    #region " internal Data "
    /// <summary>
    /// Starts equal to INVALID_HANDLE_VALUE, so CloseConnection on a client that was never opened
    /// does nothing.
    /// </summary>
    private IntPtr m_hPipe = new IntPtr(-1);

    public enum IpcCommand
    {
        Hello = 0,
        EndSession = 1,
        ResetSession = 2,
        SendTransactionMail = 3,
        SendTransactionAck = 4,
        CheckIPC = 5,
        IPCAck = 6,
        LoadGlobalSetting = 7,
        SwitchInstance = 8
    };

    /// <summary>
    /// Field order matches the wire order; after GetHeader the values are in host byte order.
    /// </summary>
    public struct MessageHeader
    {
        public int m_HeaderStart;
        public IpcCommand m_Command;
        public int m_Length;
    }

    /// <summary>
    /// m_ContentLength is the body length minus the 4 skipped bytes, and m_Instance is the text
    /// decoded from the bytes that remain.
    /// </summary>
    public struct TransactionHeader
    {
        public MessageHeader m_MessageHeader;
        public int m_ContentLength;
        public string m_Instance;
    }


    #endregion

    public IpcPipeClient()
    {

    }

    ~IpcPipeClient()
    {
        CloseConnection();
    }

    public void OpenPipe()
    {
        // Only ERROR_PIPE_BUSY is retried: the loop waits up to 10000 ms for a free pipe instance
        // and then calls CreateFile again, because another client may take that instance first.
        // Any other error, including a wait that fails or times out, throws a Win32Exception.
        do
        {
            // Try to open a named pipe
            m_hPipe = CreateFile(
            PIPE_NAME,                   // Pipe Name
            GENERIC_READ | GENERIC_WRITE,// Read/write access
            0,                           // Share doesn't make sense for pipes
            IntPtr.Zero,                 // Default security
            OPEN_EXISTING,               // Pipe already exists
            0,                           // We don't need to set these attributes
            IntPtr.Zero);                // No template file
            if (m_hPipe != INVALID_HANDLE_VALUE)
            {
                break;
            }

            // Any error other than ERROR_PIPE_BUSY is fatal
            int dwErr = Marshal.GetLastWin32Error();
            if (dwErr != ERROR_PIPE_BUSY)
            {
                throw new Win32Exception(dwErr);
            }

            if (!WaitNamedPipe(PIPE_NAME, 10000))
            {
                dwErr = Marshal.GetLastWin32Error();
                throw new Win32Exception(dwErr);
            }
        } while (true);

        uint dwMode;

        //Change the read mode to message
        dwMode = PIPE_READMODE_MESSAGE | PIPE_WAIT;
        // Message read mode lets a ReadFile return part of a message, which ReceiveMessage handles
        // by looping; the return value of this call is not checked.
        SetNamedPipeHandleState(
                m_hPipe,    // pipe handle 
                ref dwMode,      // new pipe mode 
                IntPtr.Zero,     // don't set maximum bytes 
                IntPtr.Zero);
    }

    public void CloseConnection()
    {
        if (m_hPipe != INVALID_HANDLE_VALUE)
        {
            CloseHandle(m_hPipe);
            // Resetting to -1 stops a later call or the finalizer from closing the same handle a
            // second time.
            m_hPipe = new IntPtr(-1);
        }
    }

    public void SwitchInstance(string inst)
    {
        // The request text "inst: <name>\r\n" is encoded with Encoding.Default, and the reply is
        // decoded the same way.
        string strInstance = string.Format("inst: {0}\r\n", inst);

        SendIpcMessage(IpcCommand.SwitchInstance, System.Text.Encoding.Default.GetBytes(strInstance));

        // Blocks until the server replies; any occurrence of ": no" in the reply text counts as a
        // rejection.
        if (GetTransactionHeader().m_Instance.IndexOf(": no") != -1)
        {
            throw new Exception("Invalid instance name");
        }
    }

    private void SendMessage(byte[] data, int start, int length)
    {
        IntPtr nativeBuffer;
        uint out_length;
        int tmp_length = length;

        while (tmp_length > 0)
        {
            // Each write is capped at 8194 bytes. For example, 20000 bytes go out as 8194, 8194
            // and 3612 when each write completes, and a partial write only advances by the count
            // actually written.
            int thisTime = (tmp_length > 8192 + 2) ? (8192 + 2) : tmp_length;

            nativeBuffer = Marshal.AllocHGlobal(thisTime);
            Marshal.Copy(data, start, nativeBuffer, thisTime);

            out_length = 0;

            WriteFile(m_hPipe, nativeBuffer, (uint)thisTime, ref out_length, IntPtr.Zero);

            Marshal.FreeHGlobal(nativeBuffer);

            // Success is judged only by the byte count, so a write that reports zero bytes becomes
            // a Win32Exception carrying the last error.
            if (out_length == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            tmp_length -= (int)out_length;
            start += (int)out_length;
        }
    }

    private void ReceiveMessage(byte[] data, int start, int length)
    {
        int tmp_length = length;

        while (tmp_length > 0)
        {
            uint out_length = 0;
            // Each read asks for everything still missing; a shorter read leaves the loop to fetch
            // the rest into the next offset of data.
            int thisTime = tmp_length;
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(thisTime);

                ReadFile(m_hPipe, ptr, (uint)thisTime, ref out_length, IntPtr.Zero);

                if (out_length == 0)
                {
                    // A read of zero bytes throws, and the parameterless Win32Exception picks up
                    // the last Win32 error; the finally block frees the native buffer either way.
                    throw new Win32Exception();
                }

                Marshal.Copy(ptr, data, start, (int)out_length);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            tmp_length -= (int)out_length;
            start += (int)out_length;
        }
    }

    public TransactionHeader GetTransactionHeader()
    {
        byte[] content = null;
        TransactionHeader rspHeader = new TransactionHeader();
        rspHeader.m_MessageHeader = GetHeader();

        // The body size comes straight from the header. A length below 4 makes the GetString call
        // throw, because the decode starts at offset 4.
        content = new byte[rspHeader.m_MessageHeader.m_Length];
        ReceiveMessage(content, 0, rspHeader.m_MessageHeader.m_Length);

        rspHeader.m_ContentLength = rspHeader.m_MessageHeader.m_Length - 4;
        rspHeader.m_Instance = Encoding.Default.GetString(content, 4, rspHeader.m_ContentLength);

        return rspHeader;
    }

    private MessageHeader GetHeader()
    {
        byte[] buf = null;
        MessageHeader header = new MessageHeader();
        buf = new byte[MESSAGE_HEADER_SIZE];
        ReceiveMessage(buf, 0, MESSAGE_HEADER_SIZE);

        // The bytes are copied into native memory so Marshal.ReadInt32 can read the ints at
        // offsets 0, 4 and 8. NetworkToHostOrder then turns them from big-endian: for example, the
        // bytes 00 00 EF 01 become 0xEF01.
        IntPtr pDataBuf = Marshal.AllocHGlobal(MESSAGE_HEADER_SIZE);
        Marshal.Copy(buf, 0, pDataBuf, MESSAGE_HEADER_SIZE);

        int headerStart = Marshal.ReadInt32(pDataBuf);
        int command = Marshal.ReadInt32(new IntPtr(pDataBuf.ToInt64() + 4));
        int length = Marshal.ReadInt32(new IntPtr(pDataBuf.ToInt64() + 8));

        Marshal.FreeHGlobal(pDataBuf);

        header.m_HeaderStart = IPAddress.NetworkToHostOrder(headerStart);
        header.m_Command = (IpcCommand)IPAddress.NetworkToHostOrder(command);
        header.m_Length = IPAddress.NetworkToHostOrder(length);

        return header;
    }

    public void SendIpcMessage(IpcCommand message, byte[] data)
    {
        // On the wire the marker appears as the bytes 00 00 EF 01.
        int header_start = IPAddress.HostToNetworkOrder(MESSAGE_HEADER_START);
        byte[] copydata = null;

        int iLength = data.Length;
        int iOrderLength = IPAddress.HostToNetworkOrder(iLength);

        int iCommand = IPAddress.HostToNetworkOrder((int)message);

        // The third field counts the payload-length field plus the payload. For a 10-byte payload
        // it holds 14 and the frame totals 26 bytes, which mirrors GetTransactionHeader skipping
        // the first 4 bytes of a reply body.
        int iLengthFull = IPAddress.HostToNetworkOrder(4 + iLength); /* network order */

        IntPtr nativeBuffer = Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(nativeBuffer, header_start);
        Marshal.WriteInt32(new IntPtr(nativeBuffer.ToInt64() + 4), iCommand);
        Marshal.WriteInt32(new IntPtr(nativeBuffer.ToInt64() + 8), iLengthFull);
        Marshal.WriteInt32(new IntPtr(nativeBuffer.ToInt64() + 12), iOrderLength);

        copydata = new byte[16 + iLength];

        Marshal.Copy(nativeBuffer, copydata, 0, 16);

        System.Buffer.BlockCopy(data, 0, copydata, 16, iLength);

        Marshal.FreeHGlobal(nativeBuffer);

        // The whole frame goes to a single SendMessage call, so any frame larger than 8194 bytes
        // is split across several WriteFile calls.
        SendMessage(copydata, 0, copydata.Length);
    }
}
