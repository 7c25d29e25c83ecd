/*
 * Exchanges framed, big-endian binary messages with a local named-pipe server through Win32 calls
 * made by P/Invoke. Connect opens the pipe handle that every other method shares and sets message
 * read mode, so it must run before SendRequest or ReadResponse; Close or the finalizer releases
 * the handle. SendRequest builds a 16-byte header followed by the payload and passes it to
 * WriteBytes, which writes in chunks. ReadResponse uses ReadHeader and ReadBytes to pull in a
 * 12-byte header and then the body whose length that header gives. CheckInstance combines these
 * into one request-and-reply round trip.
 */
using System;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;

class InstancePipeClient
{
	public enum PipeAction {
		InstanceCheckRequest,
		InstanceCheckResponse,
		InstanceCommit,
		InstanceDump,
		InstanceFin,
		InstanceLog,
		InstanceReference,
		Heartbeat,
		InstanceLogRow
	}

	public struct PipeHeader {
		public int Id;
		public PipeAction Action;
		public int Size;
	}

	public struct PipeResponse {
		public PipeHeader Header;
		public int DataSize;
		public string ResponseData;
	}

    static readonly string PIPE_PATH;
    /// <summary>
    /// Starts out invalid; Connect sets it, Close resets it, and every read and write uses it.
    /// </summary>
    IntPtr hPipe = INVALID_HANDLE_VALUE;
    static readonly IntPtr INVALID_HANDLE_VALUE;
    static readonly uint OPEN_EXISTING;
    static readonly uint GENERIC_READ;
    static readonly uint GENERIC_WRITE;
    static readonly uint ERROR_PIPE_BUSY;
    static readonly uint PIPE_READMODE_MESSAGE;
    static readonly uint PIPE_WAIT;
    /// <summary>
    /// Byte length of a response header: three 32-bit fields for id, action and size.
    /// </summary>
    static readonly int HEADER_SIZE;
    static readonly int PROTOCOL_EVENT_ID;

    static InstancePipeClient()
    {
		PIPE_PATH = @"\\.\pipe\{60D44363-67D1-48ba-96A2-600D04F4F228}";
		INVALID_HANDLE_VALUE = new IntPtr(-1);
		OPEN_EXISTING = 3;
		GENERIC_READ = 2147483648;
		GENERIC_WRITE =  1073741824;
		ERROR_PIPE_BUSY = 231;
		PIPE_READMODE_MESSAGE =  2;
		PIPE_WAIT =  0;
		HEADER_SIZE =  12;
		PROTOCOL_EVENT_ID =  61185;
    }
    
    [DllImport("Kernel32.dll", EntryPoint="CreateFileA", CallingConvention=CallingConvention.Winapi, CharSet=CharSet.Ansi, SetLastError=true)] private static extern IntPtr CreateFile
				(
					string fileName,
					uint desiredAccess,
					uint shareMode,
					IntPtr securityAttributes,
					uint creationDisposition,
					uint flagsAndAttributes,
					IntPtr templateFile
				) ;
	
	[DllImport("Kernel32.dll", EntryPoint="ReadFile", CallingConvention=CallingConvention.Winapi, CharSet=CharSet.Ansi, SetLastError=true)] private static extern bool ReadFile
				(
					IntPtr file,
					IntPtr buffer,
					uint numberOfBytesToRead,
					ref uint numberOfBytesRead,
					IntPtr overlapped
				) ;

	[DllImport("Kernel32.dll", EntryPoint="WriteFile", CallingConvention=CallingConvention.Winapi, CharSet=CharSet.Ansi, SetLastError=true)] private static extern bool WriteFile
				(
					IntPtr file,
					IntPtr buffer,
					uint numberOfBytesToWrite,
					ref uint numberOfBytesWritten,
					IntPtr overlapped
				) ;

	[DllImport("Kernel32.dll", EntryPoint="CloseHandle", CallingConvention=CallingConvention.Winapi, CharSet=CharSet.Ansi, SetLastError=true)] private static extern bool CloseHandle
				(
					IntPtr handle
				) ;

	[DllImport("Kernel32.dll", EntryPoint="WaitNamedPipeA", CallingConvention=CallingConvention.Winapi, CharSet=CharSet.Ansi, SetLastError=true)] private static extern bool WaitNamedPipe
				(
					string pipeName,
					uint timeout
				) ;

	[DllImport("Kernel32.dll", EntryPoint="SetNamedPipeHandleState", CallingConvention=CallingConvention.Winapi, CharSet=CharSet.Ansi, SetLastError=true)] private static extern bool SetNamedPipeHandleState
				(
					IntPtr pipe,
					ref uint mode,
					IntPtr maxCollectionCount,
					IntPtr collectDataTimeout
				) ;
                    
    /// <summary>
    /// Frees the handle if the caller never called Close; because Close resets the field, a second
    /// call does nothing.
    /// </summary>
    ~InstancePipeClient()
    {
        Close();
    }
    
    public void Connect() 
    {
        uint dwMode = 0;
        // Keeps retrying CreateFile only while the error is ERROR_PIPE_BUSY, waiting up to 10
        // seconds for a free instance before each retry; any other error ends the loop with an
        // exception.
        for (;;)
        {
            hPipe = CreateFile
			(
				PIPE_PATH,
				GENERIC_READ | GENERIC_WRITE,
				0,
				IntPtr.Zero,
				OPEN_EXISTING,
				0,
				IntPtr.Zero
			); 
            
            // Break if the pipe handle is valid.

            if (hPipe != INVALID_HANDLE_VALUE) 
                break; 

            // Exit if an error other than ERROR_PIPE_BUSY occurs. 

            int error = Marshal.GetLastWin32Error();
            if (error != ERROR_PIPE_BUSY) 
            {
                throw new Win32Exception(error);
            }

            // All pipe instances are busy, so wait for 10 seconds.
            if (!WaitNamedPipe(PIPE_PATH, 10000)) 
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        // Message read mode makes ReadFile return data in message units, and PIPE_WAIT keeps the
        // calls blocking.
        dwMode = PIPE_READMODE_MESSAGE | PIPE_WAIT;
        SetNamedPipeHandleState(hPipe, ref dwMode, IntPtr.Zero, IntPtr.Zero);
    }

	public void Close()
    {
        if (hPipe != INVALID_HANDLE_VALUE)
        {
            CloseHandle(hPipe);
            hPipe = INVALID_HANDLE_VALUE;
        }
    }

     public void CheckInstance(string instanceName)
    {   		
    	// For example, "db1" becomes "inst: db1\r\n", which is 11 bytes; SendRequest wraps it into
    	// a 27-byte frame.
    	string request = string.Format("inst: {0}\r\n", instanceName);
		byte[] data = Encoding.Default.GetBytes(request);
		SendRequest(PipeAction.InstanceLogRow, data);			    
		PipeResponse response = ReadResponse();			
		// A reply that contains ": no" anywhere counts as a rejection; any other text passes,
		// including an empty body.
		if (response.ResponseData.IndexOf(": no") != -1)
		{
			throw new Exception("Invalid instance name");
		}
    }

	private void WriteBytes(byte[] data, int offset, int count)
	{
		int left = count;		
		while (left > 0)
		{		
			// Limits each write to 8194 bytes; with full writes, 20000 bytes go out as 8194, 8194
			// and 3612.
			int size = (left > 8 * 1024 + 2) ? 8 * 1024 + 2: left;	
			IntPtr buffer = IntPtr.Zero;
			uint numWritten = 0;
			bool fSuccess = true;
							
			buffer = Marshal.AllocHGlobal(size);	
			Marshal.Copy(data, offset, buffer, size);
			WriteFile(hPipe, buffer, (uint)size, ref numWritten, 
				IntPtr.Zero);
			Marshal.FreeHGlobal(buffer);
			// A write of zero bytes is treated as failure; after a partial write, offset and left
			// move forward so the loop sends the rest.
			fSuccess = numWritten != 0;
							
			if (fSuccess != true)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
							
			left = left - (int)numWritten;
			offset = offset + (int)numWritten;
		}// while loop			
	}
	
	private void ReadBytes(byte[] data, int offset, int count)
	{
		uint numRead = 0;
		// The increment moves offset by the bytes the previous pass actually read.
		for (int left = count; left > 0; offset += (int)numRead)
		{
			// Asks for everything that remains, but the pipe may return less, in which case the
			// loop reads again.
			uint size = (uint)left;
			IntPtr buffer = Marshal.AllocHGlobal((int)size);
			numRead = 0;
			ReadFile(hPipe, buffer, size, ref numRead, 
				IntPtr.Zero);
			bool fSuccess = numRead != 0;
				
			if (fSuccess != true)
			{
				Marshal.FreeHGlobal(buffer);
				// The parameterless Win32Exception picks up the last Win32 error code.
				throw new Win32Exception();
			}
													
			Marshal.Copy(buffer, data, offset, (int)numRead);			
			left = left - (int)numRead;			
			Marshal.FreeHGlobal(buffer);
		}		
	}

	public PipeResponse ReadResponse() {
		PipeResponse response = default(PipeResponse);
		byte[] data = default;
		response.Header = ReadHeader();
		// The body must be large enough for the 4-byte length prefix that comes before the text,
		// matching the layout SendRequest writes.
		if (response.Header.Size < 4)
		{
			throw new InvalidDataException("Invalid response size");
		}
		data = new byte[response.Header.Size];
		ReadBytes(data, 0, response.Header.Size);
		// For example, a header Size of 10 reads 10 bytes, skips the first 4 and decodes the
		// remaining 6 as text.
		response.DataSize = response.Header.Size - 4;
		response.ResponseData = Encoding.Default.GetString(data, 4, response.DataSize);
		return response;
    }
    
    private PipeHeader ReadHeader() {
		int action = default(int);
		byte[] buffer = default(byte[]);
		IntPtr nativeBuffer = default;
		nativeBuffer = Marshal.AllocHGlobal(HEADER_SIZE);
		buffer = new byte[HEADER_SIZE];
		ReadBytes(buffer, 0, HEADER_SIZE);
		// Copies the bytes into unmanaged memory so that Marshal.ReadInt32 can pick out the fields
		// at offsets 0, 4 and 8.
		Marshal.Copy(buffer, 0, nativeBuffer, HEADER_SIZE);		
		int id = Marshal.ReadInt32(nativeBuffer);
		action = Marshal.ReadInt32(new IntPtr(nativeBuffer.ToInt64() + 4));
		int size = Marshal.ReadInt32(new IntPtr(nativeBuffer.ToInt64() + 8));		
		PipeHeader header = default(PipeHeader);
		// Fields arrive in network (big-endian) order and are converted to host order here.
		header.Id = IPAddress.NetworkToHostOrder(id);
		header.Action = (PipeAction) IPAddress.NetworkToHostOrder(action);
		header.Size = IPAddress.NetworkToHostOrder(size);		
		Marshal.FreeHGlobal(nativeBuffer);		
		return header;
	}

    public void SendRequest(PipeAction action, byte[] data)
    {
		// Frame layout: id, action, size and payload length, each a big-endian int32, followed by
		// the payload bytes.
		int nativeid = IPAddress.HostToNetworkOrder(PROTOCOL_EVENT_ID);
		int length = data.Length;
		int nativeaction = IPAddress.HostToNetworkOrder((int)action);
		// The size field counts the length field plus the payload but not the first three fields;
		// an 11-byte payload gives a size of 15 and a 27-byte frame.
		int nativesize = IPAddress.HostToNetworkOrder(4 + length);
		int nativelength = IPAddress.HostToNetworkOrder(length);
		IntPtr sourcenativebuffer = Marshal.AllocHGlobal(16);		
		byte[] destnativebuffer = new byte[16 + length];
		Marshal.WriteInt32(sourcenativebuffer, nativeid);
		Marshal.WriteInt32(new IntPtr(sourcenativebuffer.ToInt64() + 4), nativeaction);
		Marshal.WriteInt32(new IntPtr(sourcenativebuffer.ToInt64() + 8), nativesize);
		Marshal.WriteInt32(new IntPtr(sourcenativebuffer.ToInt64() + 12), nativelength);		
		Marshal.Copy(sourcenativebuffer, destnativebuffer, 0, 16);
		Buffer.BlockCopy(data, 0, destnativebuffer, 16, length);		
		WriteBytes(destnativebuffer, 0, destnativebuffer.Length);		
		Marshal.FreeHGlobal(sourcenativebuffer);		 	
	}
}
