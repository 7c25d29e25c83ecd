using System;

 /// <summary>
 /// Holds eight byte arrays and a flag with no checks; the arrays start as null and the flag as
 /// false.
 /// </summary>
 internal class ByteDataSet {
private byte[] data1 = null;
private byte[] data2 = null;
private byte[] data3 = null;
private byte[] data4 = null;
private byte[] data5 = null;
private byte[] data6 = null;
private byte[] data7 = null;
private byte[] data8 = null;
private bool flag = false;
public byte[] Data1 
{
   get
    {
  return data1;
    }
   set
    {
  data1 = value;
    }
 }
public byte[] Data2 
{
   get
    {
  return data2;
    }
   set
    {
  data2 = value;
    }
 }
public byte[] Data3 
{
   get
    {
  return data3;
    }
   set
    {
  data3 = value;
    }
 }
public byte[] Data4 
{
   get
    {
  return data4;
    }
   set
    {
  data4 = value;
    }
 }
public byte[] Data5 
{
   get
    {
  return data5;
    }
   set
    {
  data5 = value;
    }
 }
public byte[] Data6 
{
   get
    {
  return data6;
    }
   set
    {
  data6 = value;
    }
 }
public byte[] Data7 
{
   get
    {
  return data7;
    }
   set
    {
  data7 = value;
    }
 }
public byte[] Data8 
{
   get
    {
  return data8;
    }
   set
    {
  data8 = value;
    }
 }
public bool Flag 
{
   get
    {
  return flag;
    }
   set
    {
  flag = value;
    }
 }
}

 /// <summary>
 /// Sends a fixed array of mails from several threads, each thread claiming the next unsent index
 /// until the array is used up or a send result asks to stop.
 /// </summary>
 internal class ParallelMailSender {
private EASendMail.SmtpClient smtpClient;
private EASendMail.SmtpServer[] servers;
private EASendMail.SmtpMail[] mails;
/// <summary>
/// Number of threads Start creates; a value of zero or less creates none.
/// </summary>
private int threadCount = 1;
/// <summary>
/// Shared cursor into mails, read and advanced only under the lock, so each index goes to exactly
/// one thread.
/// </summary>
private int nextIndex = 0;
/// <summary>
/// Checked before each claim, so once set, threads finish their current send and then exit.
/// </summary>
private bool stopSending = false;
public ParallelMailSender(EASendMail.SmtpClient client,int count,EASendMail.SmtpServer[] serverList,EASendMail.SmtpMail[] mailList) {
smtpClient = client;
            threadCount = count;
            servers = serverList;
            mails = mailList;
}
~ParallelMailSender() {
servers = null;
            mails = null;
            smtpClient = null;
}
public void Start() {
stopSending = false;
            for (int i = 0; i < threadCount; i++)
            {
            // Foreground threads keep the process running until every thread has returned.
            new System.Threading.Thread(SendThread){IsBackground=false}.Start();
            }
}
private void SendThread() {
while (!stopSending) {
int index = 0;
            EASendMail.SmtpMail mail;
            EASendMail.SmtpServer server;
            lock (this)
            {
                if(nextIndex >= mails.Length)
                    return;
                index = nextIndex;
                nextIndex ++;
            }
            mail = mails[index];
            // A null entry still uses up its index, so later mails keep their positional pairing
            // with servers.
            if (mail != null)
            {
                server = GetServer(index);
                // A true result from the shared client's handler stops all threads, not just this
                // one.
                if (SendOne(server, mail))
                    stopSending = true;
            }
}
}
/// <summary>
/// Pairs mail index with server index, falling back to the last server; with three servers, index 5
/// gets servers[2], and a null or empty array gives null.
/// </summary>
private EASendMail.SmtpServer GetServer(int index) {
EASendMail.SmtpServer server = null;
            if (servers != null)
            {
                if(servers.Length > 0)
                {
                    if (index < servers.Length)
                        server = servers[index];
                    else
                        server = servers[servers.Length - 1];
                }
            }
            return server;
}
private bool SendOne(EASendMail.SmtpServer server,EASendMail.SmtpMail mail) {
bool result = false;
            // Each send uses its own client, copying connection settings from the shared one.
            EASendMail.SmtpClient client = new EASendMail.SmtpClient();
            try
            {
                client.BindEndPoint = smtpClient.BindEndPoint;
                client.BindEndPoint6 = smtpClient.BindEndPoint6;
                client.Timeout = smtpClient.Timeout;
                client.RcptToErrorContinue = smtpClient.RcptToErrorContinue;
                client.DnsServerIP = smtpClient.DnsServerIP;
                client.SendMail(server, mail);
                result = smtpClient.HandleSendResult(client, server, mail, null);
            }
            catch(System.Exception ex)
            {
                // Failures go to the same handler with the exception, and its return value decides
                // stopping just as on success.
                result = smtpClient.HandleSendResult(client, server, mail, ex); 
            }
            return result;
}
}
