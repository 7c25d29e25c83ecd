/*
 * Exchanges length-framed text messages with a local server over a Windows named pipe, calling
 * Win32 functions through P/Invoke. Connect opens the pipe, waiting and retrying while every
 * instance is busy, and switches the handle to message read mode. Close releases the handle, and
 * the finalizer also calls it. Each message has a 12-byte big-endian header of magic, type and
 * size, followed by a body whose first four bytes hold the text length. SendCommand sends a
 * formatted command through WriteMessage and reads the reply with ReadMessage; all of these share
 * pipeHandle, so Connect must come first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Runtime.InteropServices;

namespace EASendMail
{
    internal class NamedPipeClient
    {
        /// <summary>
        /// These are filled by the static constructor; the access, disposition, busy-error and
        /// pipe-mode values equal the standard Win32 constants of those names.
        /// </summary>
        private static readonly string PipeName;
        private static readonly IntPtr InvalidHandleValue;
        private static readonly uint OpenExisting;
        private static readonly uint GenericRead;
        private static readonly uint GenericWrite;
        private static readonly uint ErrorPipeBusy;
        private static readonly uint PipeReadModeMessage;
        private static readonly uint PipeWait;
        private static readonly int HeaderSize;
        private static readonly int ProtocolMagic;

        /// <summary>
        /// The ANSI entry points marshal strings as ANSI, and SetLastError lets
        /// Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "CreateFileA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("Kernel32.dll", EntryPoint = "ReadFile", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool ReadFile(IntPtr handle, IntPtr buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, IntPtr overlapped);

        [DllImport("Kernel32.dll", EntryPoint = "WriteFile", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool WriteFile(IntPtr handle, IntPtr buffer, uint numberOfBytesToWrite, ref uint numberOfBytesWritten, IntPtr overlapped);

        [DllImport("Kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("Kernel32.dll", EntryPoint = "WaitNamedPipeA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool WaitNamedPipe(string pipeName, uint timeout);

        [DllImport("Kernel32.dll", EntryPoint = "SetNamedPipeHandleState", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool SetNamedPipeHandleState(IntPtr handle, ref uint mode, IntPtr maxCollectionCount, IntPtr collectDataTimeout);

        /// <summary>
        /// Starts equal to InvalidHandleValue, so a new or closed instance counts as not connected.
        /// </summary>
        private IntPtr pipeHandle = new IntPtr(-1);

        public NamedPipeClient()
        {
        }

        /// <summary>
        /// Releases the OS handle when the caller never called Close.
        /// </summary>
        ~NamedPipeClient()
        {
            Close();
        }

        public void Connect()
        {
            while (true)
            {
                // Share mode 0 with open-existing attaches only to a pipe the server has already
                // created.
                pipeHandle = CreateFile(PipeName, GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                if (pipeHandle != InvalidHandleValue)
                {
                    // PIPE_WAIT is 0, so the mode is just message read mode, which keeps reads
                    // blocking.
                    uint mode = PipeReadModeMessage | PipeWait;
                    SetNamedPipeHandleState(pipeHandle, ref mode, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                // Any error other than pipe busy ends the method at once; on busy, it waits up to
                // 10000 ms for a free instance and then retries CreateFile.
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorPipeBusy)
                    throw new System.ComponentModel.Win32Exception(error);
                if (!WaitNamedPipe(PipeName, 10000))
                    break;
            }
            // Reached only when WaitNamedPipe fails or times out, so its error code is the one
            // reported.
            int lastError = Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(lastError);
        }

        public void Close()
        {
            // Resetting to the sentinel turns any later Close, including the finalizer's call,
            // into a no-op.
            if (pipeHandle != InvalidHandleValue)
            {
                CloseHandle(pipeHandle);
                pipeHandle = new IntPtr(-1);
            }
        }

        public void SendCommand(string command)
        {
            // The command is placed into the format string returned by kfkkeru.zkqothuf(35533) and
            // encoded with the system default code page.
            string text = String.Format(kfkkeru.zkqothuf(35533), command);
            WriteMessage(MessageType.Command, System.Text.Encoding.Default.GetBytes(text));
            // A reply whose text contains the string from kfkkeru.zkqothuf(35434) is treated as a
            // failed command.
            if (ReadMessage().Text.IndexOf(kfkkeru.zkqothuf(35434)) != -1)
            {
                throw new Exception(kfkkeru.zkqothuf(35441));
            }
        }

        /// <summary>
        /// Each pass copies at most 8194 bytes to unmanaged memory and writes them, advancing by
        /// the count actually written. For example, 20000 bytes with full writes go as 8194, 8194
        /// and 3612. A write of zero bytes throws with the last Win32 error.
        /// </summary>
        private void WriteBytes(byte[] buffer, int offset, int count)
        {
            uint written = 0;
            int remaining = count;
            while (remaining > 0)
            {
                int chunk = remaining > 8194 ? 8194 : remaining;
                IntPtr native = Marshal.AllocHGlobal(chunk);
                Marshal.Copy(buffer, offset, native, chunk);
                written = 0;
                WriteFile(pipeHandle, native, (uint)chunk, ref written, IntPtr.Zero);
                Marshal.FreeHGlobal(native);
                if (written == 0)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                remaining -= (int)written;
                offset += (int)written;
            }
        }

        /// <summary>
        /// Each pass asks for every remaining byte but accepts fewer and loops again. The
        /// for-update moves offset by the bytes just read, after remaining has been reduced. A read
        /// of zero frees the buffer before throwing.
        /// </summary>
        private void ReadBytes(byte[] buffer, int offset, int count)
        {
            uint read = 0;
            for (int remaining = count; remaining > 0; offset += (int)read)
            {
                uint size = (uint)remaining;
                IntPtr native = Marshal.AllocHGlobal((int)size);
                read = 0;
                ReadFile(pipeHandle, native, size, ref read, IntPtr.Zero);
                if (read == 0)
                {
                    Marshal.FreeHGlobal(native);
                    throw new System.ComponentModel.Win32Exception();
                }
                Marshal.Copy(native, buffer, offset, (int)read);
                Marshal.FreeHGlobal(native);
                remaining -= (int)read;
            }
        }

        /// <summary>
        /// Header Size counts the whole body, including the 4-byte length prefix, so sizes below 4
        /// are rejected. For example, Size 9 reads 9 bytes and decodes 5 bytes of text starting at
        /// offset 4; the prefix is skipped and its value is not used.
        /// </summary>
        public PipeMessage ReadMessage()
        {
            byte[] buffer;
            PipeMessage message = new PipeMessage();
            message.Header = ReadHeader();
            if (message.Header.Size < 4)
                throw new System.IO.InvalidDataException();
            buffer = new byte[message.Header.Size];
            ReadBytes(buffer, 0, message.Header.Size);
            message.TextLength = message.Header.Size - 4;
            message.Text = System.Text.Encoding.Default.GetString(buffer, 4, message.TextLength);
            return message;
        }

        /// <summary>
        /// Reads exactly 12 bytes and takes three Int32s at offsets 0, 4 and 8 in machine order.
        /// NetworkToHostOrder then converts each one from big-endian.
        /// </summary>
        private MessageHeader ReadHeader()
        {
            byte[] buffer;
            IntPtr native;
            int magic, type, size;
            MessageHeader header = new MessageHeader();
            buffer = new byte[HeaderSize];
            ReadBytes(buffer, 0, HeaderSize);
            native = Marshal.AllocHGlobal(HeaderSize);
            Marshal.Copy(buffer, 0, native, HeaderSize);
            magic = Marshal.ReadInt32(native);
            type = Marshal.ReadInt32(new System.IntPtr(native.ToInt64() + 4));
            size = Marshal.ReadInt32(new System.IntPtr(native.ToInt64() + 8));
            header.Magic = System.Net.IPAddress.NetworkToHostOrder(magic);
            header.Type = (MessageType)System.Net.IPAddress.NetworkToHostOrder(type);
            header.Size = System.Net.IPAddress.NetworkToHostOrder(size);
            Marshal.FreeHGlobal(native);
            return header;
        }

        /// <summary>
        /// Builds a 16-byte header: magic, type, size (4 plus data length) and the data length
        /// again, then appends the data. For example, 5 data bytes give size 9 and a 21-byte
        /// packet. A reader that takes 12 header bytes and then Size bytes gets the length prefix
        /// plus the data, which is the layout ReadMessage expects.
        /// </summary>
        public void WriteMessage(MessageType type, byte[] data)
        {
            int magic = System.Net.IPAddress.HostToNetworkOrder(ProtocolMagic);
            int networkType = System.Net.IPAddress.HostToNetworkOrder((int)type);
            int length = data.Length;
            int networkSize = System.Net.IPAddress.HostToNetworkOrder(4 + length);
            int networkLength = System.Net.IPAddress.HostToNetworkOrder(length);
            IntPtr native = Marshal.AllocHGlobal(16);
            Marshal.WriteInt32(native, magic);
            Marshal.WriteInt32(new System.IntPtr(native.ToInt64() + 4), networkType);
            Marshal.WriteInt32(new System.IntPtr(native.ToInt64() + 8), networkSize);
            Marshal.WriteInt32(new System.IntPtr(native.ToInt64() + 12), networkLength);
            byte[] packet = new byte[16 + length];
            Marshal.Copy(native, packet, 0, 16);
            Marshal.FreeHGlobal(native);
            Buffer.BlockCopy(data, 0, packet, 16, length);
            WriteBytes(packet, 0, packet.Length);
        }

        static NamedPipeClient()
        {
            PipeName = kfkkeru.zkqothuf(35611);
            InvalidHandleValue = new IntPtr(-1);
            OpenExisting = 3;
            GenericRead = 0x80000000;
            GenericWrite = 0x40000000;
            ErrorPipeBusy = 231;
            PipeReadModeMessage = 2;
            PipeWait = 0;
            HeaderSize = 12;
            ProtocolMagic = 61185;
        }

        /// <summary>
        /// Only Command is used by this class.
        /// </summary>
        public enum MessageType : int
        {
            Type0 = 0,
            Type1 = 1,
            Type2 = 2,
            Type3 = 3,
            Type4 = 4,
            Type5 = 5,
            Type6 = 6,
            Type7 = 7,
            Command = 8
        }

        /// <summary>
        /// After ReadHeader, these fields hold host-order values.
        /// </summary>
        public struct MessageHeader
        {
            public int Magic;
            public MessageType Type;
            public int Size;
        }

        /// <summary>
        /// TextLength is the header Size minus the 4-byte prefix, and Text is decoded from it with
        /// the default encoding.
        /// </summary>
        public struct PipeMessage
        {
            public MessageHeader Header;
            public int TextLength;
            public string Text;
        }
    }
}
