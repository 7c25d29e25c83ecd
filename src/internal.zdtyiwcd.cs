/*
 * Sends a batch of mails on several foreground threads. Each thread claims the next mail index
 * under a lock and picks a server by that same index. It then sends the mail through a new
 * SmtpClient that copies settings from the shared client. The shared client's zkqeecif judges each
 * result, and a true verdict stops every thread from claiming more mails. ExecMails returns at
 * once while the threads keep running.
 */
using System;
using System.Threading;
using System.Security;
using EASendMail;

internal class ParallelMailSender
{
    private SmtpClient _mClient;
    private SmtpServer[] _mServers;
    private SmtpMail[] _mMails;
    /// <summary>
    /// ExecMails starts this many threads, and zero or a negative value starts none.
    /// </summary>
    private int _mParallelPerConnection = 1;
    /// <summary>
    /// This is the next unclaimed mail position, which threads change only inside the lock.
    /// </summary>
    private int _mIndex;
    /// <summary>
    /// The threads read this flag without the lock, so any sends already in progress still finish
    /// after a stop.
    /// </summary>
    private bool _mException = false;

    public ParallelMailSender(SmtpClient client, int parallelPerConnection, SmtpServer[] servers, SmtpMail[] mails)
    {
        this._mClient = client;
        this._mParallelPerConnection = parallelPerConnection;
        this._mServers = servers;
        this._mMails = mails;
    }

    ~ParallelMailSender()
    {
        this._mServers = null;
        this._mMails = null;
        this._mClient = null;
    }

    public void ExecMails()
    {
        this._mException = false;
        for (int i = 0; i < this._mParallelPerConnection; i++)
        {
            Thread t;
            t = new System.Threading.Thread(this.StartExec);
            // Foreground threads keep the process alive until every send ends.
            t.IsBackground = false;
            t.Start();
        }
    }

    //new thread
    private void StartExec()
    {
        while (!this._mException)
        {
            int nIndex = 0;

            // pick up next mail
            lock (this)
            {
                // The thread ends once every mail has been claimed.
                if (this._mIndex >= this._mMails.Length)
                    return;

                nIndex = this._mIndex;
                this._mIndex++;

            }

            SmtpMail oMail = this._mMails[nIndex];

            // A null entry is skipped but still uses up its index.
            if (oMail  != null)
            {
                SmtpServer oServer = GetCurrentServer(nIndex);
                // Only a true result sets the flag, so a stop cannot be undone by a send that
                // finishes after it.
                if (this.SendMail(oServer, oMail))
                    this._mException = true;
            }
        }
    }

    /// <summary>
    /// With two servers, index 5 falls back to the last server. A null or empty array gives null.
    /// </summary>
    private SmtpServer GetCurrentServer(int index)
    {
        SmtpServer oServer = null;

        if (this._mServers != null && this._mServers.Length>0)
        {
            if ( index < this._mServers.Length )
                oServer = this._mServers[index];
            else
                oServer = this._mServers[this._mServers.Length-1];
        }

        return oServer;
    }

    // send an email with a new SmtpClient object
    private  bool SendMail(SmtpServer oServer, SmtpMail oMail)
    {
        bool bException = false;

        // A separate client per send keeps threads from sharing one connection.
        SmtpClient client = new SmtpClient();

        try
        {
            client.BindEndPoint = this._mClient.BindEndPoint;
            client.BindEndPoint6 = this._mClient.BindEndPoint6;
            client.Timeout = this._mClient.Timeout;
            client.RcptToErrorContinue = this._mClient.RcptToErrorContinue;
            client.DnsServerIP = this._mClient.DnsServerIP;
            client.SendMail(oServer, oMail);
            // On failure, the exception is passed instead of null, and the returned value decides
            // whether sending stops.
            bException = this._mClient.zkqeecif(client, oServer, oMail, null);
        }
        catch (Exception ep)
        {
            bException = this._mClient.zkqeecif(client, oServer, oMail, ep);
        }

        return bException;
    }
}
