/*
 * Client for a named pipe that exchanges framed messages with big-endian 32-bit header fields.
 * Connect opens the pipe and switches it to message read mode, and Close releases the handle.
 * SendMessage frames a payload and pushes it through WriteBuffer, while ReceiveMessage uses
 * ReadHeader and ReadBuffer to rebuild a reply. SendCommand joins them into one request and reply,
 * so Connect must succeed before any of these are used.
 */
using System;
using System.Text;

internal class ServicePipeClient
{
	/// <summary>
	/// Values are sent as 32-bit integers, so Command goes on the wire as 8.
	/// </summary>
	public enum MessageType
	{
		Type0,
		Type1,
		Type2,
		Type3,
		Type4,
		Type5,
		Type6,
		Type7,
		Command
	}

	public struct MessageHeader
	{
		public int Magic;

		public MessageType Type;

		public int Length;
	}

	public struct Message
	{
		public MessageHeader Header;

		public int TextLength;

		public string Text;
	}

	/// <summary>
	/// Full pipe path passed to both CreateFile and WaitNamedPipe.
	/// </summary>
	private static readonly string PipeName = bbyqmos.zjpcvcwr(19863);

	/// <summary>
	/// Sentinel that CreateFile returns on failure; _pipeHandle holds it whenever no pipe is open.
	/// </summary>
	private static readonly nint InvalidHandleValue = new System.IntPtr(-1);

	/// <summary>
	/// These flag values match the Win32 constants for opening an existing file, generic read and
	/// write access, the pipe-busy error, and message read mode with blocking waits.
	/// </summary>
	private static readonly uint OpenExisting = 3u;

	private static readonly uint GenericRead = 2147483648u;

	private static readonly uint GenericWrite = 1073741824u;

	private static readonly uint ErrorPipeBusy = 231u;

	private static readonly uint PipeReadModeMessage = 2u;

	private static readonly uint PipeWait = 0u;

	/// <summary>
	/// Three 32-bit fields of magic, type and length.
	/// </summary>
	private static readonly int ReplyHeaderSize = 12;

	/// <summary>
	/// Written as the first field of every header SendMessage builds.
	/// </summary>
	private static readonly int Magic = 61185;

	private nint _pipeHandle = new System.IntPtr(-1);

	[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "CreateFileA", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
	private static extern nint CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

	[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "ReadFile", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
	private static extern bool ReadFile(nint file, nint buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, nint overlapped);

	[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "WriteFile", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
	private static extern bool WriteFile(nint file, nint buffer, uint numberOfBytesToWrite, ref uint numberOfBytesWritten, nint overlapped);

	[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "CloseHandle", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
	private static extern bool CloseHandle(nint handle);

	[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "WaitNamedPipeA", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
	private static extern bool WaitNamedPipe(string name, uint timeout);

	[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "SetNamedPipeHandleState", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
	private static extern bool SetNamedPipeHandleState(nint pipe, ref uint mode, nint maxCollectionCount, nint collectDataTimeout);

	public ServicePipeClient()
	{
	}

	/// <summary>
	/// Close leaves the sentinel in place, so running the finalizer after an explicit Close does
	/// nothing.
	/// </summary>
	~ServicePipeClient()
	{
		Close();
	}

	/// <summary>
	/// Opens the pipe, or throws a Win32Exception with the failing error code.
	/// </summary>
	public void Connect()
	{
		int lastWin32Error;
		do
		{
			_pipeHandle = CreateFile(PipeName, GenericRead | GenericWrite, 0u, System.IntPtr.Zero, OpenExisting, 0u, System.IntPtr.Zero);
			if (_pipeHandle != InvalidHandleValue)
			{
				uint mode = PipeReadModeMessage | PipeWait;
				SetNamedPipeHandleState(_pipeHandle, ref mode, System.IntPtr.Zero, System.IntPtr.Zero);
				return;
			}
			lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
			// Any error other than pipe-busy ends the attempt at once. A busy pipe waits up to 10
			// seconds for a free instance and then retries CreateFile.
			if (lastWin32Error != (long)(ulong)ErrorPipeBusy)
			{
				throw new System.ComponentModel.Win32Exception(lastWin32Error);
			}
		}
		while (WaitNamedPipe(PipeName, 10000u));
		// WaitNamedPipe failed or timed out, so its error is reported.
		lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
		throw new System.ComponentModel.Win32Exception(lastWin32Error);
	}

	public void Close()
	{
		// Resetting the handle afterwards lets Close be called more than once.
		if (_pipeHandle != InvalidHandleValue)
		{
			CloseHandle(_pipeHandle);
			_pipeHandle = new System.IntPtr(-1);
		}
	}

	/// <summary>
	/// Formats value into a fixed template, sends it as a Command message and blocks for exactly
	/// one reply. It throws if the reply text contains a marker string.
	/// </summary>
	public void SendCommand(string value)
	{
		string s = string.Format(bbyqmos.zjpcvcwr(16926), value);
		SendMessage(MessageType.Command, Encoding.Default.GetBytes(s));
		if (ReceiveMessage().Text.IndexOf(bbyqmos.zjpcvcwr(17008)) != -1)
		{
			throw new Exception(bbyqmos.zjpcvcwr(16994));
		}
	}

	/// <summary>
	/// Writes in pieces of at most 8194 bytes and advances by the byte count WriteFile reports, so
	/// a short write is resent from the right offset. For 20000 bytes that gives 8194, 8194 and
	/// then 3612.
	/// </summary>
	private void WriteBuffer(byte[] buffer, int offset, int count)
	{
		nint memory = default(nint);
		uint bytesWritten = default(uint);
		int remaining = count;
		while (remaining > 0)
		{
			int size = ((remaining > 8194) ? 8194 : remaining);
			memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
			System.Runtime.InteropServices.Marshal.Copy(buffer, offset, memory, size);
			bytesWritten = 0u;
			WriteFile(_pipeHandle, memory, (uint)size, ref bytesWritten, System.IntPtr.Zero);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
			// A zero count is treated as failure, and the last Win32 error is raised.
			if (bytesWritten == 0)
			{
				throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
			}
			remaining -= (int)bytesWritten;
			offset += (int)bytesWritten;
		}
	}

	/// <summary>
	/// Fills buffer[offset..offset+count) through repeated ReadFile calls of at most 8194 bytes. It
	/// advances by the actual count, since a call can return fewer bytes than asked.
	/// </summary>
	private void ReadBuffer(byte[] buffer, int offset, int count)
	{
		nint memory = default(nint);
		uint bytesRead = default(uint);
		for (int remaining = count; remaining > 0; offset += (int)bytesRead)
		{
			uint size = (uint)((remaining > 8194) ? 8194 : remaining);
			memory = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);
			bytesRead = 0u;
			ReadFile(_pipeHandle, memory, size, ref bytesRead, System.IntPtr.Zero);
			if (bytesRead == 0)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
				// The parameterless constructor takes its code from the last Win32 error.
				throw new System.ComponentModel.Win32Exception();
			}
			System.Runtime.InteropServices.Marshal.Copy(memory, buffer, offset, (int)bytesRead);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
			remaining -= (int)bytesRead;
		}
	}

	public Message ReceiveMessage()
	{
		Message result = default(Message);
		result.Header = ReadHeader();
		int length = result.Header.Length;
		// The body length counts a 4-byte field ahead of the text, so anything shorter cannot be a
		// valid message.
		if (length < 4)
		{
			throw new System.IO.InvalidDataException();
		}
		System.IO.MemoryStream stream = new System.IO.MemoryStream();
		byte[] chunk = new byte[8194];
		int remaining = length;
		while (remaining > 0)
		{
			int size = ((remaining > chunk.Length) ? chunk.Length : remaining);
			ReadBuffer(chunk, 0, size);
			stream.Write(chunk, 0, size);
			remaining -= size;
		}
		byte[] array = stream.ToArray();
		// The first 4 body bytes are skipped. For a header Length of 9, TextLength is 5 and the
		// text comes from body bytes 4 to 8.
		result.TextLength = length - 4;
		result.Text = Encoding.Default.GetString(array, 4, result.TextLength);
		return result;
	}

	/// <summary>
	/// Reads exactly 12 bytes, takes three ints at offsets 0, 4 and 8, and converts each one from
	/// network to host order. The type is cast without a range check.
	/// </summary>
	private MessageHeader ReadHeader()
	{
		MessageHeader result = default(MessageHeader);
		byte[] array = new byte[ReplyHeaderSize];
		ReadBuffer(array, 0, ReplyHeaderSize);
		System.IntPtr hGlobal = System.Runtime.InteropServices.Marshal.AllocHGlobal(ReplyHeaderSize);
		System.Runtime.InteropServices.Marshal.Copy(array, 0, hGlobal, ReplyHeaderSize);
		int magic = System.Runtime.InteropServices.Marshal.ReadInt32(hGlobal);
		int type = System.Runtime.InteropServices.Marshal.ReadInt32(new System.IntPtr(hGlobal.ToInt64() + 4));
		int length = System.Runtime.InteropServices.Marshal.ReadInt32(new System.IntPtr(hGlobal.ToInt64() + 8));
		result.Magic = System.Net.IPAddress.NetworkToHostOrder(magic);
		result.Type = (MessageType)System.Net.IPAddress.NetworkToHostOrder(type);
		result.Length = System.Net.IPAddress.NetworkToHostOrder(length);
		System.Runtime.InteropServices.Marshal.FreeHGlobal(hGlobal);
		return result;
	}

	/// <summary>
	/// Builds a 16-byte header of magic, type, length and payload length, followed by the payload.
	/// For a 10-byte payload the length field is 14 and 26 bytes are written in total.
	/// </summary>
	public void SendMessage(MessageType type, byte[] payload)
	{
		int magic = System.Net.IPAddress.HostToNetworkOrder(Magic);
		int typeValue = System.Net.IPAddress.HostToNetworkOrder((int)type);
		int payloadLength = payload.Length;
		// The length field covers the payload-length field plus the payload, which is the same
		// shape ReceiveMessage expects.
		int length = System.Net.IPAddress.HostToNetworkOrder(4 + payloadLength);
		int payloadLengthValue = System.Net.IPAddress.HostToNetworkOrder(payloadLength);
		System.IntPtr intPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
		System.Runtime.InteropServices.Marshal.WriteInt32(intPtr, magic);
		System.Runtime.InteropServices.Marshal.WriteInt32(new System.IntPtr(intPtr.ToInt64() + 4), typeValue);
		System.Runtime.InteropServices.Marshal.WriteInt32(new System.IntPtr(intPtr.ToInt64() + 8), length);
		System.Runtime.InteropServices.Marshal.WriteInt32(new System.IntPtr(intPtr.ToInt64() + 12), payloadLengthValue);
		byte[] array = new byte[16 + payloadLength];
		System.Runtime.InteropServices.Marshal.Copy(intPtr, array, 0, 16);
		System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
		System.Buffer.BlockCopy(payload, 0, array, 16, payloadLength);
		WriteBuffer(array, 0, array.Length);
	}
}
