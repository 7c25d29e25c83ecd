/*
 * Sends archive requests to a local archiver process over a named pipe and reads its replies. Open
 * connects, retrying while the pipe is busy, and switches the handle to message-read mode.
 * Archive, WriteMessage and ReadMessage all need that open handle, and Close releases it. Every
 * message starts with big-endian 32-bit integers for a magic value, a content type and a length,
 * followed by the body. WriteMessage builds a 16-byte prefix and pushes it through WriteBuffer in
 * bounded chunks, while ReadMessage parses a 12-byte header via ReadHeader and then pulls the body
 * through ReadBuffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel;
using System.Text;
using System.Net;

namespace EASendMail
{
    internal class ArchiverPipeClient
    {
        private static readonly string PipeName = "\\\\.\\pipe\\.emailarchiver";
        private static readonly System.IntPtr InvalidHandle = new IntPtr(-1);
        private static readonly uint OpenExisting = 3;
        private static readonly uint GenericRead = 0x80000000;
        private static readonly uint GenericWrite = 0x40000000;
        private static readonly uint ErrorPipeBusy = 0x000000e7;
        private static readonly uint PipeReadModeMessage = 0x00000002;
        private static readonly uint PipeWait = 0x00000000;
        private static readonly int HeaderSize = 12;
        private static readonly int HeaderMagic = 0xef01;

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr CreateFileA(
            [MarshalAs(UnmanagedType.LPStr)] string filename,
            uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hFile);

        [DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Ansi)]
        private static extern bool ReadFile(
            IntPtr hFile, IntPtr buffer, uint bufferSize,
            ref uint bytesRead, IntPtr Overlapper);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool WriteFile(
            IntPtr hFile, IntPtr pBuffer, uint numberOfBytesToWrite,
            ref uint writtenBytes, IntPtr overLapper);


        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool WaitNamedPipeA(
            [MarshalAs(UnmanagedType.LPStr)] string pipe,
            uint timeout);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool SetNamedPipeHandleState(
            IntPtr pipe, ref uint dwMode, IntPtr maxCollectionCount,
            IntPtr timeOut);

        /// <summary>
        /// Holds -1, the Win32 invalid handle value, whenever no pipe is open; Open and Close move
        /// it between these states.
        /// </summary>
        private IntPtr pipeHandle = new IntPtr(-1);  // pipe handle
        
        public ArchiverPipeClient()
		{
		}

        /// <summary>
        /// Releases the pipe handle if the caller never called Close.
        /// </summary>
        ~ArchiverPipeClient()
        {
            Close();
        }

        public void Open()
        {
            // A busy pipe means every server instance is in use, so the loop waits up to 10
            // seconds for one to free up and then tries to connect again; any other error, or a
            // wait that fails or times out, is thrown as a Win32Exception.
            while (true)
            {
                pipeHandle = CreateFileA(PipeName, GenericRead | GenericWrite, 0,
                IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

                if (pipeHandle != InvalidHandle)
                    break;

                int err = Marshal.GetLastWin32Error();
                if (err != ErrorPipeBusy)
                {
                    throw new Win32Exception(err);
                }

                if (!WaitNamedPipeA(PipeName, 10000))
                {
                    err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err);
                }
            }

            // Message read mode makes each ReadFile return data from one server message at a time;
            // the result of this call is not checked.
            uint dwMode = PipeReadModeMessage | PipeWait;
            SetNamedPipeHandleState(pipeHandle, ref dwMode, IntPtr.Zero, IntPtr.Zero);
        }

        public void Close()
        {
            if (pipeHandle != InvalidHandle)
            {
                CloseHandle(pipeHandle);
                // Resetting to -1 makes a second Close, including the one from the finalizer, do
                // nothing.
                pipeHandle = new IntPtr(-1);
            }
        }

        public void Archive(String xml)
        {
            // The text is XML-escaped so quotes or angle brackets in it cannot break the
            // attribute, then encoded with Encoding.Default.
            String xmlmeta = String.Format("<metainfo path=\"{0}\"></metainfo>", SecurityElement.Escape(xml));
                        
            byte[] data = System.Text.Encoding.Default.GetBytes(xmlmeta);
            WriteMessage(ContentType.Xml, data);
            
            // Read archive status
            ArchiverPipeClient.Message metaContent = ReadMessage();
            // The reply text decides the outcome: the method returns normally when the text lacks
            // "<archivestatus>" and throws when it contains it.
            if (metaContent.Text.IndexOf("<archivestatus>") == -1)
            {
                return;
            }

            throw new Exception("Archive failed.");            
        }

        /// <summary>
        /// Writes len bytes starting at offset, copying each chunk into unmanaged memory for
        /// WriteFile. Each write is capped at 8194 bytes, so a 20000-byte packet goes out as 8194,
        /// 8194 and 3612 bytes, with offset and leftover advancing by the bytes actually written.
        /// </summary>
        private void WriteBuffer(byte[] buffer, int offset, int len)
        {
            int leftover = len;

            while (leftover > 0)
            {
                int want = leftover;
                if (want > 8192 + 2)
                    want = 8192 + 2; // renrivia daemon has 8k pipe limit

                uint br = 0;
                IntPtr ptrBuf = Marshal.AllocHGlobal(want);

                Marshal.Copy(buffer, offset, ptrBuf, want);
                WriteFile(pipeHandle, ptrBuf, (uint)want, ref br, IntPtr.Zero);

                Marshal.FreeHGlobal(ptrBuf);

                // Zero bytes written is treated as failure and reported with the last Win32 error.
                if (br == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                leftover -= (int)br;
                offset += (int)br;
            }
        }

        /// <summary>
        /// Fills exactly len bytes from offset, looping because one ReadFile may return fewer bytes
        /// than asked, for example when a pipe message is shorter than the remaining count.
        /// </summary>
        private void ReadBuffer(byte[] buffer, int offset, int len)
        {
            int leftover = len;

            while (leftover > 0)
            {
                uint want = (uint)leftover;

                uint br = 0;
                IntPtr ptrBuf = Marshal.AllocHGlobal((int)want);
                // In message mode, a read that gets only part of a longer message reports failure
                // but still delivers bytes, so only the byte count is trusted.
                ReadFile(pipeHandle, ptrBuf, want, ref br, IntPtr.Zero); // do not check failure, weird api

                // No bytes read means end of data or an error; the exception takes the last Win32
                // error after the unmanaged buffer is freed.
                if (br == 0)
                {
                    Marshal.FreeHGlobal(ptrBuf);
                    throw new Win32Exception();
                }

                Marshal.Copy(ptrBuf, buffer, offset, (int)br);
                Marshal.FreeHGlobal(ptrBuf);
                leftover -= (int)br;
                offset += (int)br;
            }
        }

        /// <summary>
        /// The numeric values, NotSet at 0 through Xml at 8, are what travel on the wire, so
        /// inserting or reordering members changes the protocol.
        /// </summary>
        public enum ContentType
        {
            NotSet,
            Text,
            Octet,
            Quit,
            UnrecognizedCommand,
            Unknown,
            Ready,
            Serialization,
            Xml,
        }

        /// <summary>
        /// Decoded form of the 12-byte header: three big-endian Int32 values at offsets 0, 4 and 8.
        /// </summary>
        public struct MessageHeader
        {
            public int Magic;
            public ArchiverPipeClient.ContentType Type;
            public int Length;
        }

        /// <summary>
        /// TextLength is the header Length minus the 4-byte prefix that comes before the text in
        /// the body.
        /// </summary>
        public struct Message
        {
            public ArchiverPipeClient.MessageHeader Header;
            public int TextLength;
            public String Text;
        }        

        public ArchiverPipeClient.Message ReadMessage()
        {
            ArchiverPipeClient.Message mh;
            mh = new ArchiverPipeClient.Message();

            mh.Header = ReadHeader();

            // Lengths below 4 are rejected because the body must hold at least the 4-byte prefix
            // that is skipped before the text.
            if (mh.Header.Magic != HeaderMagic || mh.Header.Length < 4)
            {
                throw new Exception("Invalid message header.");
            }

            mh.TextLength = mh.Header.Length - 4;

            byte[] content = new byte[mh.Header.Length];
            ReadBuffer(content, 0, mh.Header.Length);
            // The whole body is read so the pipe stays aligned for the next message, but the first
            // 4 bytes are skipped; a Length of 104 gives 100 bytes of text.
            mh.Text = System.Text.Encoding.Default.GetString(content, 4, mh.TextLength);

            return mh;
        }

        /// <summary>
        /// Reads the 12 header bytes, copies them to unmanaged memory so Marshal.ReadInt32 can
        /// extract each field, and converts each field from network to host byte order.
        /// </summary>
        private ArchiverPipeClient.MessageHeader ReadHeader()
        {
            ArchiverPipeClient.MessageHeader mh;
            mh = new ArchiverPipeClient.MessageHeader();

            byte[] memh = new byte[HeaderSize];
            ReadBuffer(memh, 0, HeaderSize);
            IntPtr p_memh = Marshal.AllocHGlobal(HeaderSize);
            Marshal.Copy(memh, 0, p_memh, HeaderSize);

            mh.Magic = Marshal.ReadInt32(p_memh);
            mh.Magic = IPAddress.NetworkToHostOrder(mh.Magic);

            Int32 typeValue = Marshal.ReadInt32(new IntPtr(p_memh.ToInt64() + 4));
            mh.Type = (ArchiverPipeClient.ContentType)IPAddress.NetworkToHostOrder(typeValue);

            Int32 lengthValue = Marshal.ReadInt32(new IntPtr(p_memh.ToInt64() + 8));
            mh.Length = IPAddress.NetworkToHostOrder(lengthValue);

            Marshal.FreeHGlobal(p_memh);

            return mh;
        }

        /// <summary>
        /// Frames the content as magic, type, body length and inner content length, all big-endian,
        /// followed by the content itself, and sends everything in one WriteBuffer call.
        /// </summary>
        public void WriteMessage(ArchiverPipeClient.ContentType type, byte[] content)
        {           
            int content_type = (int)type;            
            int content_type_reverse = IPAddress.HostToNetworkOrder(content_type);
            int remaining_bytes = content.Length;
            int remaining_bytes_reverse = IPAddress.HostToNetworkOrder(remaining_bytes);            

            // The body length counts the 4-byte inner length field plus the content, so 100
            // content bytes give 104 here and a 116-byte packet.
            int metadata_size = IPAddress.HostToNetworkOrder(remaining_bytes + 4);            
            int metadata_constant_reverse = IPAddress.HostToNetworkOrder(HeaderMagic);

            IntPtr p_memh = Marshal.AllocHGlobal(16);
            Marshal.WriteInt32(p_memh, metadata_constant_reverse);
            Marshal.WriteInt32(new IntPtr(p_memh.ToInt64() + 4), content_type_reverse);
            Marshal.WriteInt32(new IntPtr(p_memh.ToInt64() + 8), metadata_size);
            Marshal.WriteInt32(new IntPtr(p_memh.ToInt64() + 12), remaining_bytes_reverse);

            byte[] header = new byte[16];
            Marshal.Copy(p_memh, header, 0, 16);

            Marshal.FreeHGlobal(p_memh);

            // The prefix and content are joined into one array so WriteBuffer can split them into
            // chunks as a single stream.
            byte[] packet = new byte[16 + remaining_bytes];
            Buffer.BlockCopy(header, 0, packet, 0, 16);
            Buffer.BlockCopy(content, 0, packet, 16, remaining_bytes);

            WriteBuffer(packet, 0, packet.Length);
        }
    }
}
