using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

/// <summary>
/// IPC for Windows
/// </summary>
/// 
internal class NamedPipeClient
{
    /// <summary>
    /// The numeric values are sent as the family field, so members must keep their order.
    /// </summary>
    public enum EndPointType : int
    {
        Default,
        InterNetwork,
        InterNetworkV6,
        Ipx,
        NetBios,
        Irda,
        Atm,
        Banyan,
        Unix,
    };

    public struct EndPointHeader
    {
        public int Signature;        // packet signature
        public NamedPipeClient.EndPointType
               Family;               // endpoint type
        public int Length;           // data length
    };

    public struct Packet
    {
        public EndPointHeader EndPoint;  // endpoint
        /// <summary>
        /// Equals EndPoint.Length minus the 4-byte size field.
        /// </summary>
        public int Length;               // Data length
        public string Command;           // Command, string data
    };

    /// <summary> Creates an instance of NamedPipeClient. </summary>
    public NamedPipeClient()
    {

    }
    ~NamedPipeClient()
    {
        // Releases the pipe handle if Close was never called.
        Close();
    }

    // Win32 API
    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr CreateFile(
        string               lpFileName,            // pipe name
        uint                 dwDesiredAccess,       // access mode, (GENERIC_READ | GENERIC_WRITE)
        uint                 dwShareMode,           // share mode
        IntPtr               lpSecurityAttributes,  // (LPSECURITY_ATTRIBUTES) security descriptor
        uint                 dwCreationDisposition, // how to create, (OPEN_EXISTING)
        uint                 dwFlagsAndAttributes,  // file attributes
        IntPtr               hTemplateFile          // handle to file with attrs to copy, (NULL)
        );
    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool ReadFile(
        IntPtr               handle,          // handle to file, (HANDLE)
        IntPtr               view,            // data buffer, (LPVOID)
        uint                 toread,          // number of bytes to read
        ref uint             read,            // number of bytes read
        IntPtr               lpOverlapped     // overlapped buffer, (LPOVERLAPPED), (NULL)
        );
    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool WriteFile(
        IntPtr               handle,          // handle to file
        IntPtr               buff,            // data buffer
        uint                 tosend,          // number of bytes to write
        ref uint             sent,            // number of bytes written
        IntPtr               lpOverlapped     // overlapped buffer, (NULL)
        );
    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool CloseHandle(
        IntPtr               handle           // handle to object
        );
    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool WaitNamedPipe(
        string               lpNamedPipeName, // pipe name, NULL
        uint                 nTimeOut         // time out time
        );
    [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool SetNamedPipeHandleState(
        IntPtr               handle,          // pipe handle
        ref uint             mode,            // pipe state
        IntPtr               lpcp,            // pipe collection count
        IntPtr               lpto             // pipe time out
        );


    private static readonly string       PipeName;
    /// <summary>
    /// Starts equal to InvalidHandleValue, so Close before Open does nothing.
    /// </summary>
    private IntPtr                       pipeHandle = new IntPtr(-1);
    private static readonly IntPtr       InvalidHandleValue;
    private static readonly UInt32       OpenExisting;
    private static readonly UInt32       GenericRead;
    private static readonly UInt32       GenericWrite;
    private static readonly UInt32       ErrorPipeBusy;
    private static readonly UInt32       PipeReadModeMessage;
    private static readonly UInt32       PipeWait;
    private static readonly int          HeaderSize;
    private static readonly int          PacketSignature;

    /// <summary>
    /// open a named pipe in message mode for read and write
    /// or throw Win32Exception
    /// </summary>
    public void Open()
    {
        UInt32                           mode;
        int                              s;

        // WaitNamedPipe only reports that an instance became free. Another client can take it
        // before CreateFile runs again, so the open is retried in a loop.
        while (true)
        {
            // connect to pipe
            pipeHandle = CreateFile(PipeName, 
                GenericRead | GenericWrite,
                0, 
                IntPtr.Zero, 
                OpenExisting,
                0, 
                IntPtr.Zero);
            if (pipeHandle != InvalidHandleValue)
            {
                break;
            }
            // Win32 Error
            s = Marshal.GetLastWin32Error();
            // Only ERROR_PIPE_BUSY (231) is retried. Any other error, such as a missing pipe,
            // throws at once.
            if (s != ErrorPipeBusy)
            {
                throw new Win32Exception(s);
            }
            // if busy wait
            if (!WaitNamedPipe(PipeName, 10000))
            {
                s = Marshal.GetLastWin32Error();
                throw new Win32Exception(s);
            }
        }
        // set message mode
        mode = PipeReadModeMessage | PipeWait;
        // PIPE_READMODE_MESSAGE with PIPE_WAIT makes each ReadFile block and return whole
        // messages. The result is not checked, so a failure here still leaves the pipe open.
        SetNamedPipeHandleState(pipeHandle, ref mode, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// close pipe
    /// </summary>
    public void Close()
    {
        if (pipeHandle != InvalidHandleValue)
        {
            CloseHandle(pipeHandle);
            // Resetting to -1 makes a second Close, including the one from the finalizer, do
            // nothing.
            pipeHandle = new IntPtr(-1);
        }
    }

    /// <summary>
    /// write text to peer application
    /// or throw Exception
    /// </summary>
    /// <param name="text">text to send</param>
    public void SendCommand(string text)
    {
        string                           command;
        // The text is wrapped in <c> tags and encoded with the system ANSI code page. The reply is
        // decoded the same way.
        command = string.Format("<c>{0}</c>", text);
        SendPacket(NamedPipeClient.EndPointType.Unix, 
            Encoding.Default.GetBytes(command));
        // Every command waits for exactly one reply, so sends and receives must stay paired. A
        // reply containing the string-table entry is turned into an exception.
        if (ReceivePacket().Command.IndexOf(StringTable.Get(17976)) != -1)
        {
            throw new Exception(StringTable.Get(31169));
        }
    }
    #region service plugin support
    private void WriteBytes(byte[] data, int offset, int count)
    {
        IntPtr                           ptr;
        UInt32                           written;
        int                              c;
        
        c = count;
        while (c > 0)
        {
            int n;
            // Writes go out in chunks of at most 8194 bytes. For example, 20000 bytes goes out as
            // 8194, 8194 and 3612.
            n = (c > 8194) ? 8194 : c;
            // alloc tempory memory
            ptr = Marshal.AllocHGlobal(n);
            // copy into the memory
            Marshal.Copy(data, offset, ptr, n);
            written = 0;
            // write to the pipe
            WriteFile(pipeHandle, ptr, (uint)n, ref written, IntPtr.Zero);
            // free memory
            Marshal.FreeHGlobal(ptr);

            if (written == 0)
            {
                // error
                throw new Win32Exception(
                        Marshal.GetLastWin32Error());
            }
            // next offset
            c -= (int)written;
            offset += (int)written;
        }
    }

    /// <summary>
    /// Receive a specified bytes of data from the plugin
    /// or throw Win32Exception
    /// </summary>
    /// <param name="data">an array to store the received data</param>
    /// <param name="offset">an integer specifing where in the data array
    /// the received bytes should be located</param>
    /// <param name="count">an integer specifing how many bytes to be read</param>
    private void ReadBytes(byte[] data, int offset, int count)
    {
        IntPtr                           ptr;
        UInt32                           read;

        for (int c = count; c > 0; )
        {
            uint toRead = (uint)c;
            ptr = Marshal.AllocHGlobal((int)toRead);
            read = 0;

            // read from the pipe
            ReadFile(pipeHandle, ptr, toRead, ref read, IntPtr.Zero);
            // Zero bytes read ends the loop with an error. Otherwise the loop repeats until count
            // bytes have arrived, allocating only the remaining amount each time.
            if (read == 0)
            {
                Marshal.FreeHGlobal(ptr);
                // The parameterless Win32Exception takes its code from the last Win32 error.
                throw new Win32Exception();
            }

            // copy data to the buffer
            Marshal.Copy(ptr, data, offset, (int)read);
            // free memory
            Marshal.FreeHGlobal(ptr);

            // offset, preprocess
            c -= (int)read;
            offset += (int)read;
        }
    }

    /// <summary>
    /// Receive a packet from service plugin
    /// or throw Win32Exception
    /// </summary>
    /// <returns>packet</returns>
    public NamedPipeClient.Packet ReceivePacket()
    {
        byte[]                           data;
        NamedPipeClient.Packet           packet;
        
        // read header
        packet.EndPoint = ReceiveEndPoint();
        // command length
        packet.Length = 
            packet.EndPoint.Length - 4;
        // read data
        data = new byte[packet.EndPoint.Length];
        // The body starts with the 4-byte size field that SendPacket writes after the header, so
        // the command begins at offset 4. If the header Length is below 4, the count is negative
        // and this throws.
        ReadBytes(data, 0, packet.EndPoint.Length);
        // get command
        packet.Command = Encoding.Default.GetString(
                data, 4, packet.Length);
        return packet;
    }

    /// <summary>
    /// Receive an endpoint header from service plugin
    /// or throw Exception
    /// </summary>
    /// <returns>header</returns>
    private NamedPipeClient.EndPointHeader ReceiveEndPoint()
    {
        IntPtr                           ptr;
        byte[]                           buffer;
        int                              signature;
        int                              family;
        int                              length;
        NamedPipeClient.EndPointHeader   header;

        // read the header
        buffer = new byte[HeaderSize];
        ReadBytes(buffer, 0, HeaderSize);
        // copy the data into unmanaged memory
        ptr = Marshal.AllocHGlobal(HeaderSize);
        Marshal.Copy(buffer, 0, ptr, HeaderSize);

        signature = (int)Marshal.ReadInt32(ptr);
        family = (int)Marshal.ReadInt32(new IntPtr(ptr.ToInt64() + 4));
        length = (int)Marshal.ReadInt32(new IntPtr(ptr.ToInt64() + 8));

        // Header fields arrive big-endian and are converted to host order. Family is cast without
        // a range check, so unknown values survive as plain numbers.
        header.Signature = (int)System.Net.IPAddress.NetworkToHostOrder(signature);
        header.Family = (EndPointType)System.Net.IPAddress.NetworkToHostOrder(family);
        header.Length = (int)System.Net.IPAddress.NetworkToHostOrder(length);

        // free the memory
        Marshal.FreeHGlobal(ptr);
        return header;
    }

    /// <summary>
    /// Send data to service plugin
    /// or throw Exception
    /// </summary>
    /// <param name="endPoint">peer endpoint</param>
    /// <param name="data">data to send</param>
    public void SendPacket(EndPointType endPoint, byte[] data)
    {
        IntPtr                           ptr;
        byte[]                           packet;
        int                              signature;
        int                              c;
        int                              family;
        int                              length;
        int                              size;
        
        // buildup header
        signature = System.Net.IPAddress.HostToNetworkOrder(
                NamedPipeClient.PacketSignature);
        c = data.Length;

        // hton
        family = System.Net.IPAddress.HostToNetworkOrder((int)(endPoint));
        // The length field counts the 4-byte size field plus the data. For 10 data bytes the
        // length is 14, the size is 10, and the packet is 26 bytes.
        length = System.Net.IPAddress.HostToNetworkOrder(4 + c);
        size = System.Net.IPAddress.HostToNetworkOrder(c);

        // The packet is a 16-byte prefix (signature, family, length, size), all big-endian,
        // followed by the data.
        packet = new byte[4 + 12 + c];
        ptr = Marshal.AllocHGlobal(4 + 12);

        Marshal.WriteInt32(ptr, signature);
        Marshal.WriteInt32(new IntPtr(ptr.ToInt64() + 4), family);
        Marshal.WriteInt32(new IntPtr(ptr.ToInt64() + 8), length);
        Marshal.WriteInt32(new IntPtr(ptr.ToInt64() + 12), size);
        Marshal.Copy(ptr, packet, 0, 4 + 12);

        Buffer.BlockCopy(data, 0, packet, 4 + 12, c);

        // free memory
        Marshal.FreeHGlobal(ptr);
        // write to the pipe
        WriteBytes(packet, 0, packet.Length);
    }
#endregion

    static NamedPipeClient()
    {
        // With OPEN_EXISTING, this name must match a pipe the server has already created on the
        // local machine.
        PipeName            = ("\\\\.\\pipe\\")
                            + ("777BBEA2677AC9b3e965c982")
                            + ("8fa162EBDC58");
        InvalidHandleValue  = new IntPtr(-1);
        // Win32 values: OPEN_EXISTING, GENERIC_READ, GENERIC_WRITE, ERROR_PIPE_BUSY,
        // PIPE_READMODE_MESSAGE and PIPE_WAIT.
        OpenExisting        = 3;
        GenericRead         = 0x80000000;
        GenericWrite        = 0x40000000;
        ErrorPipeBusy       = 0xe7;
        // Three 4-byte big-endian ints: signature, family and length.
        HeaderSize          = 12;
        PacketSignature     = 0xEF01;
        PipeReadModeMessage = 2;
        PipeWait            = 0;
    }
};
