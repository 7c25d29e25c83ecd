/*
 * Talks to a local service over a Windows named pipe using binary packets whose fields are
 * big-endian 32-bit integers. Connect opens the pipe, retrying while every instance is busy, and
 * sets the handle to message-read, blocking mode; that one handle is shared by all later calls
 * until Close or the finalizer releases it. Send frames a command and payload behind a 16-byte
 * header and pushes it out through WriteBytes. ReadResponse takes a 12-byte header via ReadHeader
 * and then the payload via ReadPayload, both built on ReadBytes. SendCommand pairs one Send with
 * one ReadResponse, so Connect must come first.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

class NamedPipeClient
{
    /// <summary>
    /// Command codes sent as the second header word; ReadHeader casts any received integer into
    /// this enum, so values outside 0 to 8 can appear.
    /// </summary>
    public enum PipeCommand
    {
        Type0 = 0,
        Type1 = 0x1,
        Type2 = 0x2,
        Type3 = 0x3,
        Type4 = 0x4,
        Type5 = 0x5,
        Type6 = 0x6,
        Type7 = 0x7,
        Type8 = 0x8
    }

    /// <summary>
    /// Received header after ReadHeader has converted each field from network to host byte order.
    /// </summary>
    public struct PacketHeader
    {
        public int Signature;
        public PipeCommand Type;
        public int Length;
    };

    /// <summary>
    /// Data is the payload without its first four bytes, so DataLength is always the header Length
    /// minus 4.
    /// </summary>
    public struct Response
    {
        public PacketHeader Header;
        public int DataLength;
        public string Data;
    }


    // Open a named pipe.
    [DllImport("Kernel32.dll", EntryPoint = "CreateFileA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr CreateFile(
        string fileName,   // pipe name
        uint desiredAccess,  // read/write access
        uint shareMode,  // no sharing
        IntPtr securityAttributes, // default security attributes
        uint creationDisposition,  // opens existing pipe
        uint flagsAndAttributes,  // default attributes
        IntPtr templateFile);  // no template file

    // Read from a file or other device.
    [DllImport("Kernel32.dll", EntryPoint = "ReadFile", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool ReadFile(
        IntPtr handle,     // handle to device
        IntPtr buffer,     // data buffer
        uint bytesToRead, // number of bytes to read
        ref uint bytesRead,     // number of bytes read
        IntPtr overlapped); // overlapped buffer

    // Write to a file or other device.
    [DllImport("Kernel32.dll", EntryPoint = "WriteFile", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool WriteFile(
        IntPtr handle,     // handle to device
        IntPtr buffer,    // data buffer
        uint bytesToWrite, // number of bytes to write
        ref uint bytesWritten,     // number of bytes written
        IntPtr overlapped);    // overlapped buffer

    // Close an open object handle.
    [DllImport("Kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool CloseHandle(
        IntPtr handle);   // handle to object

    // Pauses the calling thread until an instance of the named
    // pipe is available.
    [DllImport("Kernel32.dll", EntryPoint = "WaitNamedPipeA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool WaitNamedPipe(
        string pipeName,      // pipe name
        uint timeout);  // timeout value

    // Sets read mode or blocking/nonblocking mode of 
    // a named pipe.
    [DllImport("Kernel32.dll", EntryPoint = "SetNamedPipeHandleState", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool SetNamedPipeHandleState(
        IntPtr handle,          // handle to named pipe
        ref uint mode,     // new pipe mode
        IntPtr maxCollectionCount, // maximum bytes to collect on client
        IntPtr collectDataTimeout); // maximum time to wait on client

    static readonly string PipeName;
    static readonly IntPtr InvalidHandleValue;
    static readonly uint OpenExisting;
    static readonly uint GenericRead;
    static readonly uint GenericWrite;
    static readonly uint ErrorPipeBusy;
    static readonly uint PipeReadModeMessage;
    static readonly uint PipeWait;
    /// <summary>
    /// Size of a received header: signature, type and length. Sent headers carry a fourth word and
    /// are 16 bytes.
    /// </summary>
    static readonly int HeaderSize;
    static readonly int PacketSignature;

    /// <summary>
    /// Upper bound on the bytes moved per unmanaged buffer in WriteBytes and per ReadBytes call in
    /// ReadPayload.
    /// </summary>
    const int MaxChunkSize = 8194;

    /// <summary>
    /// -1 equals InvalidHandleValue, so a new or closed client counts as not connected and Close
    /// does nothing.
    /// </summary>
    IntPtr _handle = new IntPtr(-1);

    /// <summary>
    /// Releases the pipe handle if the caller never called Close.
    /// </summary>
    ~NamedPipeClient()
    {
        Close();
    }

    public void Connect()
    {
        while (true)
        {
            // No sharing and open-existing: this only succeeds if a server has already created the
            // pipe.
            _handle = CreateFile(PipeName, GenericRead | GenericWrite,
                0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (_handle != InvalidHandleValue)
            {
                // Message read mode with blocking waits, so each ReadFile blocks until data
                // arrives.
                uint mode = PipeReadModeMessage | PipeWait;
                SetNamedPipeHandleState(_handle, ref mode, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            // Only a busy pipe is retried; any other error, such as the pipe not existing, ends
            // Connect with an exception.
            int error = Marshal.GetLastWin32Error();
            if (error != ErrorPipeBusy)
            {
                throw new Win32Exception(error);
            }

            // Waits up to 10000 ms for a free instance, then loops back to CreateFile, since
            // another client may take that instance first.
            if (!WaitNamedPipe(PipeName, 10000))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }

    public void Close()
    {
        if (_handle != InvalidHandleValue)
        {
            CloseHandle(_handle);
            // Resetting the handle makes a second Close, including the one from the finalizer, a
            // no-op.
            _handle = new IntPtr(-1);
        }
    }

    public void SendCommand(string argument)
    {
        // The argument is inserted into a format string, encoded with the system's default code
        // page and sent as Type8.
        string command = string.Format(wcymdtx.zgnkpfjh(46192), argument);
        Send(NamedPipeClient.PipeCommand.Type8,
            Encoding.Default.GetBytes(command));
        // Blocks for the reply and throws if its text contains a given marker; otherwise the reply
        // is dropped.
        if (ReadResponse().Data.IndexOf(wcymdtx.zgnkpfjh(46128)) != -1)
        {
            throw new Exception(wcymdtx.zgnkpfjh(47000));
        }
    }

    void WriteBytes(byte[] buffer, int offset, int count)
    {
        int size = count;
        while (size > 0)
        {
            // For example, count 10000 is written as 8194 bytes, then 1806.
            int chunk = size > MaxChunkSize ? MaxChunkSize : size;
            IntPtr ptr = Marshal.AllocHGlobal(chunk);
            Marshal.Copy(buffer, offset, ptr, chunk);
            uint written = 0;
            WriteFile(_handle, ptr, (uint)chunk, ref written, IntPtr.Zero);
            Marshal.FreeHGlobal(ptr);
            // Zero bytes written is treated as failure; a partial write is allowed and the loop
            // resends the rest from the new offset.
            if (written == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            size -= (int)written;
            offset += (int)written;
        }
    }

    void ReadBytes(byte[] buffer, int offset, int count)
    {
        uint read = 0;
        // offset moves forward by each read's byte count, so short reads fill the buffer in order
        // until count bytes arrive.
        for (int readSize = count; readSize > 0; offset += (int)read)
        {
            uint toRead = (uint)readSize;
            IntPtr ptr = Marshal.AllocHGlobal((int)toRead);
            read = 0;
            ReadFile(_handle, ptr, toRead, ref read, IntPtr.Zero);    // blocking read
            if (read == 0)
            {
                Marshal.FreeHGlobal(ptr);
                // The parameterless Win32Exception takes its code from the thread's last Win32
                // error.
                throw new Win32Exception();
            }
            Marshal.Copy(ptr, buffer, offset, (int)read);
            Marshal.FreeHGlobal(ptr);
            readSize -= (int)read;
        }
    }

    public Response ReadResponse()
    {
        Response response = new Response();
        response.Header = ReadHeader();
        // The first four payload bytes are skipped, so a Length below 4 cannot hold them.
        if (response.Header.Length < 4)
        {
            throw new InvalidDataException("Invalid response length.");
        }
        byte[] buffer = ReadPayload(response.Header.Length);
        // For example, Length 10 reads 10 payload bytes and decodes bytes 4 to 9, giving
        // DataLength 6.
        response.DataLength = response.Header.Length - 4;
        response.Data = Encoding.Default.GetString(buffer, 4, response.DataLength);
        return response;
    }

    private byte[] ReadPayload(int length)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            // One reused buffer; each pass fills at most 8194 bytes and appends just the filled
            // part to the stream.
            byte[] chunk = new byte[MaxChunkSize];
            int remaining = length;
            while (remaining > 0)
            {
                int count = remaining > MaxChunkSize ? MaxChunkSize : remaining;
                ReadBytes(chunk, 0, count);
                stream.Write(chunk, 0, count);
                remaining -= count;
            }
            return stream.ToArray();
        }
    }

    PacketHeader ReadHeader()
    {
        PacketHeader header = new PacketHeader();
        byte[] bytes = new byte[HeaderSize];
        ReadBytes(bytes, 0, HeaderSize);
        IntPtr ptr = Marshal.AllocHGlobal(HeaderSize);
        Marshal.Copy(bytes, 0, ptr, HeaderSize);
        // Words sit at offsets 0, 4 and 8; the signature is stored as read and not compared with
        // PacketSignature.
        int signature = Marshal.ReadInt32(ptr);
        int type = Marshal.ReadInt32(new IntPtr(ptr.ToInt64() + 4));
        int length = Marshal.ReadInt32(new IntPtr(ptr.ToInt64() + 8));
        header.Signature = IPAddress.NetworkToHostOrder(signature);
        header.Type = (PipeCommand)IPAddress.NetworkToHostOrder(type);
        header.Length = IPAddress.NetworkToHostOrder(length);
        Marshal.FreeHGlobal(ptr);
        return header;
    }

    public void Send(PipeCommand command, byte[] data)
    {
        int signature = IPAddress.HostToNetworkOrder(PacketSignature);
        int type = IPAddress.HostToNetworkOrder((int)command);
        int size = data.Length;
        // The header's length word counts the 4-byte inner length plus the data: a 5-byte payload
        // gives total 9 and length 5, mirroring ReadResponse, which skips 4 bytes.
        int total = IPAddress.HostToNetworkOrder(4 + size);
        int length = IPAddress.HostToNetworkOrder(size);
        IntPtr ptr = Marshal.AllocHGlobal(16);
        Marshal.WriteInt32(ptr, signature);
        Marshal.WriteInt32(new IntPtr(ptr.ToInt64() + 4), type);
        Marshal.WriteInt32(new IntPtr(ptr.ToInt64() + 8), total);
        Marshal.WriteInt32(new IntPtr(ptr.ToInt64() + 12), length);
        // 16 header bytes followed by the data, written in one WriteBytes call so the frame leaves
        // in order.
        byte[] bytes = new byte[16 + size];
        Marshal.Copy(ptr, bytes, 0, 16);
        Marshal.FreeHGlobal(ptr);
        Buffer.BlockCopy(data, 0, bytes, 16, size);
        WriteBytes(bytes, 0, bytes.Length);
    }

    static NamedPipeClient()
    {
        PipeName = wcymdtx.zgnkpfjh(46900);
        InvalidHandleValue = new IntPtr(-1);
        // Win32 values for OPEN_EXISTING, GENERIC_READ, GENERIC_WRITE, ERROR_PIPE_BUSY,
        // PIPE_READMODE_MESSAGE and PIPE_WAIT, used with the imported functions above.
        OpenExisting = 3;
        GenericRead = 0x80000000;
        GenericWrite = 0x40000000;
        ErrorPipeBusy = 231;
        PipeReadModeMessage = 2;
        PipeWait = 0;
        HeaderSize = 12;
        PacketSignature = 0xEEC1;
    }
}
