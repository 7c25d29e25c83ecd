/*
 * Sends a batch of mails in parallel. Start launches the requested number of threads, each running
 * SendLoop. Each loop claims the next mail index under a lock, picks a server for that index and
 * sends through a new client that copies the owner's settings. Every result or exception goes to
 * the owner's zmyvmqyy, and a true reply makes every loop stop after its current send.
 */
using System;
using System.Threading;

#nullable disable
namespace EASendMail;

internal class ParallelMailSender
{
  private SmtpClient _owner;
  private SmtpServer[] _servers;
  private SmtpMail[] _mails;
  private int _nextIndex;
  private bool _stopped;
  /// <summary>
  /// Overwritten by the constructor; Start launches exactly this many loops, and zero or less
  /// launches none.
  /// </summary>
  private int _threadCount = 1;

  public ParallelMailSender(
    SmtpClient sender,
    int iThreads,
    SmtpServer[] oServers,
    SmtpMail[] oMails)
  {
    this._owner = sender;
    this._threadCount = iThreads;
    this._servers = oServers;
    this._mails = oMails;
  }

  ~ParallelMailSender()
  {
    this._servers = (SmtpServer[]) null;
    this._mails = (SmtpMail[]) null;
    this._owner = (SmtpClient) null;
  }

  public void Start()
  {
    this._stopped = false;
    for (int index = 0; index < this._threadCount; ++index)
    {
      ThreadStart start = new ThreadStart(this.SendLoop);
      new Thread(start)
      {
        // Foreground threads keep the process alive until every loop returns.
        IsBackground = false
      }.Start();
    }
  }

  private void SendLoop()
  {
    while (!this._stopped)
    {
      int num;
      lock (this)
      {
        // Once every index is claimed, the thread ends.
        if (this._nextIndex >= this._mails.Length)
          return;
        num = this._nextIndex;
        ++this._nextIndex;
      }
      SmtpMail mail = this._mails[num];
      if (mail != null)
      {
        SmtpServer server = this.GetServer(num);
        if (this.SendOne(server, mail))
          this._stopped = true;
      }
    }
  }

  private SmtpServer GetServer(int index)
  {
    SmtpServer smtpServer = (SmtpServer) null;
    if (this._servers != null && this._servers.Length != 0)
      smtpServer = index >= this._servers.Length ? this._servers[this._servers.Length - 1] : this._servers[index];
    return smtpServer;
  }

  private bool SendOne(SmtpServer server, SmtpMail mail)
  {
    bool flag;
    SmtpClient smtpClient = new SmtpClient();
    try
    {
      smtpClient.BindEndPoint = this._owner.BindEndPoint;
      smtpClient.BindEndPoint6 = this._owner.BindEndPoint6;
      smtpClient.Timeout = this._owner.Timeout;
      smtpClient.RcptToErrorContinue = this._owner.RcptToErrorContinue;
      smtpClient.DnsServerIP = this._owner.DnsServerIP;
      smtpClient.SendMail(server, mail);
      flag = this._owner.zmyvmqyy(smtpClient, server, mail, (Exception) null);
    }
    catch (Exception ex)
    {
      // The exception is handed to the owner rather than rethrown, so this thread goes on to the
      // next mail.
      flag = this._owner.zmyvmqyy(smtpClient, server, mail, ex);
    }
    return flag;
  }
}
