/*
 * Holds the state of one Secur32 security context used over a transport object: the credential and
 * context handles, the queried stream sizes and a buffer of received data. SendToken writes the
 * bytes from zhnaljdj to the transport and then calls zhnaljdh with null.
 */
using System.ComponentModel;
#pragma warning disable CS0649
#pragma warning disable CS8618

internal sealed partial class SecureSession
{
	private SspiNative.SecHandle credentialHandle;

	private SspiNative.SecHandle contextHandle;

	private nint nativeBuffer = nint.Zero;

	private string serverName = "";

	private bool isInitialized;

	private bool isCompleted;

	private zpceythd transport;

	private EASendMail.SmtpClient client;

	private SspiNative.StreamSizes streamSizes;

	private zpceytfl receivedData = new zpceytfl();

	public void SendToken()
	{
		byte[] array = zhnaljdj();
		client.zmmwjptl.zneyoklf(StringTable.Get(19589));
		transport.zxndwpss(array, 0, array.Length);
		zhnaljdh(null);
	}

	public bool HasReceivedData => receivedData.zxfsckrd > 0;

	public byte[] ReceivedData => receivedData.zxfsckre;

	public void ClearReceivedData()
	{
		receivedData.zitbkqts();
	}

	public int GetMaximumMessageSize()
	{
		// The status is an int, and any failing SSPI code is negative, so it becomes a
		// Win32Exception. If MaximumMessage is reported as 16384, the method returns 16383.
		int num = SspiNative.QueryContextAttributes(ref contextHandle, SspiNative.StreamSizesAttribute, ref streamSizes);
		if (num < 0)
		{
			throw new Win32Exception(num);
		}
		return (int)streamSizes.MaximumMessage - 1;
	}
}
