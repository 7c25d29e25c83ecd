/*
 * Sends an array of mails concurrently. Start launches threadCount foreground threads that each
 * claim the next mail index under a lock on this instance, pick a server by that same index and
 * send through a new SmtpClient that copies the template client's settings. The template client's
 * zohjqjew gets each outcome, with the exception or null. A true result from zohjqjew sets the
 * shared stopped flag, and workers also exit once every index has been claimed.
 */
using System;
using EASendMail;
using System.Threading;

internal class MultiThreadSender
{
    private SmtpClient templateClient;
    private SmtpServer[] servers;
    private SmtpMail[] mails;
    private int threadCount = 1;
    /// <summary>
    /// Next unclaimed position in mails; it is read and incremented only under the lock, so each
    /// index goes to one thread.
    /// </summary>
    private int nextMailIndex;
    private bool stopped;

    public MultiThreadSender(SmtpClient client, int threads, SmtpServer[] serverList, SmtpMail[] mailList)
    {
        templateClient = client;
        servers = serverList;
        mails = mailList;
        threadCount = threads;
    }

    ~MultiThreadSender()
    {
        servers = null;
        mails = null;
        templateClient = null;
    }

    public void Start()
    {
        stopped = false;
        for (int i = 0; i < this.threadCount; i++)
        {
            Thread postingThread = new Thread(new ThreadStart(SendWorker));
            // Foreground threads keep the process alive until every worker exits.
            postingThread.IsBackground = false;
            postingThread.Start();
        }
    }

    private void SendWorker()
    {
        while (!this.stopped)
        {
            SmtpMail mail = null;
            SmtpServer server = null;
            int mailIdx;
            lock (this)
            {
                if (this.nextMailIndex >= this.mails.Length)
                {
                    // Leaving the loop from inside the lock still releases it.
                    break;
                }
                mailIdx = this.nextMailIndex++;
            }

            mail = this.mails[mailIdx];
            // A null entry still uses up its index but is never sent.
            if (mail != null)
            {
                server = GetServer(mailIdx);
                // Only a true result sets the shared stop flag, so a later send returning false
                // cannot clear a stop set by another thread; the flag is read without a lock.
                if (SendOne(server, mail))
                    stopped = true;
            }
        }
    }

    private SmtpServer GetServer(int index)
    {
        SmtpServer server = null;
        if (this.servers != null && this.servers.Length > 0)
        {
            // With 3 servers, index 1 uses servers[1] and index 5 falls back to servers[2]; a null
            // or empty array yields a null server.
            server = (index < servers.Length) ? servers[index] : servers[servers.Length - 1];
        }
        return server;
    }

    private bool SendOne(SmtpServer server, SmtpMail mail)
    {
        bool bError;
        // Each send builds its own client, so threads never share a client instance.
        SmtpClient client = new SmtpClient();
        try
        {
            client.BindEndPoint = this.templateClient.BindEndPoint;
            client.BindEndPoint6 = this.templateClient.BindEndPoint6;
            client.Timeout = this.templateClient.Timeout;
            client.RcptToErrorContinue = this.templateClient.RcptToErrorContinue;
            client.DnsServerIP = this.templateClient.DnsServerIP;
            client.SendMail(server, mail);
            bError = this.templateClient.zohjqjew(client, server, mail, null);
        }
        catch (Exception ep)
        {
            bError = this.templateClient.zohjqjew(client, server, mail, ep);
        }

        return bError;        
    }
}
