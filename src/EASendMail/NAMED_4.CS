using System;
using System.Text;

using System.Net;
using System.Net.Sockets;
using System.Net.Security;

using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.ComponentModel;


namespace EASendMail
{
    internal class NamedPipe
    {
	
	private static readonly string m_sPipeName = @"\\.\pipe\{60D44363-67D1-48ba-96A2-600D04F4F228}";
	
	[DllImport ("Kernel32.dll", SetLastError=true, CharSet = CharSet.Ansi)]
	static extern IntPtr CreateFileA (
	    	string lpFileName,
		uint dwDesiredAccess,
		uint dwShareMode,
		IntPtr lpSecurityAttributes,
		uint dwCreationDisposition, 
		uint dwFlagsAndAttributes,
		IntPtr hTemplateFile
	    );
	
	[DllImport ("Kernel32.dll", SetLastError=true, CharSet = CharSet.Ansi)]
	static extern bool ReadFile (
	    	IntPtr hFile,
		IntPtr lpBuffer,
		uint nNumberOfBytesToRead,
		ref uint lpNumberOfBytesRead,
		IntPtr lpOverlapped
	    );

	[DllImport ("Kernel32.dll", SetLastError=true, CharSet = CharSet.Ansi)]
	static extern bool WriteFile (
	    	IntPtr hFile,
		IntPtr lpBuffer,
		uint nNumberOfBytesWrite,
		ref uint lpNumberOfBytesWritten,
		IntPtr lpOverlapped
	    );
	
	[DllImport ("Kernel32.dll", SetLastError=true, CharSet = CharSet.Ansi)] 
	static extern bool CloseHandle (
	    IntPtr hObject
	    );
	
	[DllImport("Kernel32.dll",SetLastError=true, CharSet = CharSet.Ansi)]
	static extern bool WaitNamedPipeA (string lpNamedPipeName, uint nTimeOut);
	
	[DllImport ("Kernel32.dll", SetLastError=true, CharSet = CharSet.Ansi)]
	static extern bool SetNamedPipeHandleState (
		IntPtr hNamedPipe,
		ref uint lpMode,
		IntPtr lpMaxCollectionCount,
		IntPtr lpCollectDataTimeout
	    );
	
	private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
	private static readonly uint OPEN_EXISTING = 3;
	private static readonly uint GENERIC_READ = 0x80000000;
	private static readonly uint GENERIC_WRITE = 0x40000000;
	private static readonly uint ERROR_PIPE_BUSY = 231;
	private static readonly uint PIPE_READMODE_MESSAGE = 2;
	private static readonly uint PIPE_WAIT = 0;

	private static readonly int NAMEDPIPE_PACKAGE_HEAD_LEN = 12;
	private static readonly int NAMEDPIPE_PACKAGE_MAGIC = 61185;
	
	public enum NamedPipeInstanceType
	{
	    	NPIT_CONTROLPROT = 0,
		NPIT_SMTPPROT,
		NPIT_POP3PROT,
		NPIT_IMAPCPROT,
		NPIT_DATARECORD,
		NPIT_SYSLOG,
		NPIT_EASERVDOG = 6,
		NPIT_EASERVDOG_INTERNAL,
		NPIT_PROCDUMP
	}

	public struct To_Pipe_PkgHead
	{
	    public int magic;
	    public NamedPipeInstanceType clientinst;
	    public int datalen;
	}

	public struct To_Vers_Info
	{
	    public To_Pipe_PkgHead header;
	    public int versionlen;
	    public string strversion;
	}

	IntPtr m_hNamedPipe = new IntPtr (-1);
	~NamedPipe ()
	{
	    Close ();
	}
	
	/* set connection options */
	public void ConnectNamedPipe ()
	{
	    uint error, dwMode;
	    bool fWaitResult;
	    
	    while (true)
	    {
		
	    m_hNamedPipe = CreateFileA (
		    m_sPipeName,
		    GENERIC_READ | GENERIC_WRITE, 
		    0, 
		    IntPtr.Zero,
		    OPEN_EXISTING, 			
		    0,
		    IntPtr.Zero);
	
	    if (m_hNamedPipe != INVALID_HANDLE_VALUE)
	    {
		break;
	    }

	    error = (uint) Marshal.GetLastWin32Error ();
	    if (error != ERROR_PIPE_BUSY)
	    {
		throw new Win32Exception (Convert.ToInt32 (error));
	    }

	    fWaitResult = WaitNamedPipeA (m_sPipeName, 10000);
	    if (fWaitResult != true)
	    {
		error = (uint) Marshal.GetLastWin32Error ();	
		throw new Win32Exception (Convert.ToInt32 (error));
	    }
	    else
	    {
		continue;
	    }

	    }
	    
		/* The pipe connect procedure is OK, set the pipe mode */
		dwMode = PIPE_READMODE_MESSAGE | PIPE_WAIT;
		SetNamedPipeHandleState (m_hNamedPipe, 
		     ref dwMode,
		     IntPtr.Zero,
		     IntPtr.Zero);
	}


	public void Close()
	{
	    if (m_hNamedPipe != INVALID_HANDLE_VALUE)
	    {	
		CloseHandle (m_hNamedPipe);
		m_hNamedPipe = new IntPtr (-1);
	    }
	}


	public void NamedPipeConnect (string strInstanceName)
	{		
	    string strData = string.Format ("inst: {0}\r\n", strInstanceName);
	    NamedPipeWrite (NamedPipeInstanceType.NPIT_PROCDUMP,
	    	Encoding.Default.GetBytes(strData));
	    
	    To_Vers_Info vers_info = GetVersion();
	    if (vers_info.strversion.IndexOf(": no") != -1)
	    {
		throw new Exception("Invalid instance name");
	    }
	}

	/* Send data to destination program */
	void WriteMemoryData (byte[] DataIn, int nOffset, int nLength)
	{
	    IntPtr pIOBuffer = new IntPtr (0);
	    uint dwBytesWritten = 0;
	    int iSendPos = nOffset;
	    int iRecordLen = nLength;
	    int iPackageLen;

	    while (iRecordLen > 0)
	    {
		if ((iRecordLen) > 0x2000 + 0x2)
		{
		    iPackageLen = 0x2000 + 0x2;
		}
		else
		{
		    iPackageLen =  iRecordLen ;
		}

		pIOBuffer = Marshal.AllocHGlobal (iPackageLen);
		Marshal.Copy (DataIn, iSendPos, pIOBuffer, iPackageLen);
		dwBytesWritten = 0;
		WriteFile (m_hNamedPipe, 
		     pIOBuffer,
		     (uint)iPackageLen,
		     ref dwBytesWritten,
		     IntPtr.Zero );

		Marshal.FreeHGlobal (pIOBuffer);

		if (dwBytesWritten == 0)
		{
		    throw new Win32Exception (Marshal.GetLastWin32Error ());
		}
		
		iSendPos += (int)dwBytesWritten;
		iRecordLen -= (int) dwBytesWritten;
	    }
	}

	void  ReadMemoryData (byte[] DataOut,
			int nOffset,
			int nSize)
	{
	    uint dwToRead;
	    uint dwReadAvail;
	    IntPtr pIOBuffer = new IntPtr (0);

	    while (nSize > 0)
	    {
		dwToRead = (uint) nSize;

		pIOBuffer = Marshal.AllocHGlobal ((int)dwToRead);
		dwReadAvail = 0;
		ReadFile (m_hNamedPipe, 
		     pIOBuffer,
		     dwToRead,
		     ref dwReadAvail,
		     IntPtr.Zero);

		if (dwReadAvail == 0)
		{
		    Marshal.FreeHGlobal (pIOBuffer);
		    throw new Win32Exception ();
		}

		Marshal.Copy (pIOBuffer, DataOut, nOffset, (int)dwReadAvail);
		Marshal.FreeHGlobal (pIOBuffer);
		nSize -= (int)dwReadAvail;
		nOffset += (int)dwReadAvail;
	    }
	}

	public To_Vers_Info GetVersion() /* Get Version from server */
	{
	    byte[] DataOut;
	    To_Pipe_PkgHead packethead;

	    To_Vers_Info vers_info = new To_Vers_Info();

	    packethead = ReadPackageHead();
	    vers_info.header = packethead;
	    DataOut = new byte[packethead.datalen];
	    ReadMemoryData (DataOut, 0, packethead.datalen);
	    vers_info.versionlen = packethead.datalen - 4;
	    //Fetch data
	    vers_info.strversion = Encoding.Default.GetString(DataOut, 4, vers_info.versionlen);
	    return vers_info;

	}

	To_Pipe_PkgHead ReadPackageHead ()
	{
	    byte[] DataOut;
	    IntPtr pIOBuffer = new IntPtr (0);
	    int i_magic;
	    int i_inst, i_datalen;
	    To_Pipe_PkgHead packethead = new To_Pipe_PkgHead();

	    DataOut =  new byte[NAMEDPIPE_PACKAGE_HEAD_LEN];
	    ReadMemoryData (DataOut, 0, NAMEDPIPE_PACKAGE_HEAD_LEN);
	    pIOBuffer = Marshal.AllocHGlobal (NAMEDPIPE_PACKAGE_HEAD_LEN);
	    Marshal.Copy (DataOut, 0, pIOBuffer, NAMEDPIPE_PACKAGE_HEAD_LEN);

	    i_magic = Marshal.ReadInt32 (pIOBuffer);
	    i_inst = Marshal.ReadInt32 (new IntPtr (pIOBuffer.ToInt64()+4));
	    i_datalen = Marshal.ReadInt32 (new IntPtr (pIOBuffer.ToInt64()+8));

	    Marshal.FreeHGlobal (pIOBuffer);
	    packethead.magic = IPAddress.NetworkToHostOrder(i_magic);
	    packethead.clientinst = (NamedPipeInstanceType) IPAddress.NetworkToHostOrder(i_inst);
	    packethead.datalen = IPAddress.NetworkToHostOrder(i_datalen);
	    return packethead;
	}
	
	public void  NamedPipeWrite (NamedPipeInstanceType dwInstanceType,
		byte[] DataIn)
	{
	    int dwDataLen;
	    int dwPackageLen;
	    int dwMagic = IPAddress.HostToNetworkOrder(NAMEDPIPE_PACKAGE_MAGIC);

		dwDataLen = DataIn.Length;
		dwPackageLen = IPAddress.HostToNetworkOrder(4 + dwDataLen);

		IntPtr pIOBuffer = Marshal.AllocHGlobal (16);

		Marshal.WriteInt32 (pIOBuffer, dwMagic);

		Marshal.WriteInt32 (new IntPtr(pIOBuffer.ToInt64()+4),
		    IPAddress.HostToNetworkOrder((int)dwInstanceType));

		Marshal.WriteInt32 (new IntPtr(pIOBuffer.ToInt64()+8),
		    dwPackageLen);

		Marshal.WriteInt32 (new IntPtr(pIOBuffer.ToInt64()+12),
		    IPAddress.HostToNetworkOrder(dwDataLen));

		byte[]  HeadDataIn = new byte[16 + dwDataLen];

		Marshal.Copy(pIOBuffer, HeadDataIn, 0, 16);
		Marshal.FreeHGlobal (pIOBuffer);

		Buffer.BlockCopy(DataIn, 0, HeadDataIn, 16, dwDataLen);

		WriteMemoryData(HeadDataIn, 0, HeadDataIn.Length);
	}
    }
}
