/*
 * Sends an array of mails on several foreground threads that share one counter of the next mail to
 * send. Each worker claims an index under a lock, picks a server by that same index and sends with
 * its own SmtpClient, which copies a few settings from the parent client. After every send or
 * failure, the parent's zfuxahft result can set quitSending and stop all workers. Start returns at
 * once without waiting for the threads.
 */
using EASendMail;
using System;
using System.Threading;

class ParallelMailSender
{
    SmtpClient parentClient;
    /// <summary>
    /// A count of zero or less makes Start launch no workers.
    /// </summary>
    int threadCount = 1;
    SmtpServer[] serverList;
    SmtpMail[] mailList;
    /// <summary>
    /// Read and advanced only inside the lock, so each index is handed to exactly one worker.
    /// </summary>
    int nextIndex;
    bool quitSending;

    public ParallelMailSender(SmtpClient oClient, int oThreadCount, SmtpServer[] oServerList, SmtpMail[] oMailList)
    {
        parentClient = oClient;
        threadCount = oThreadCount;
        serverList = oServerList;
        mailList = oMailList;
    }

    ~ParallelMailSender()
    {
        serverList = null;
        mailList = null;
        parentClient = null;
    }

    public void Start()
    {
        quitSending = false;
        for (int i = 0; i < threadCount; i++)
        {
            Thread t = new Thread(SendWorker);
            // Foreground threads keep the process alive until every worker returns.
            t.IsBackground = false;
            t.Start();
        }
    }

    void SendWorker()
    {
        while (quitSending == false)
        {
            int index = 0;
            SmtpMail oMail;
            SmtpServer oSmtpServer;

            lock (this)
            {
                if (nextIndex >= mailList.Length)
                {
                    return;
                }

                index = nextIndex;
                nextIndex++;
            }

            oMail = mailList[index];
            // A null entry is skipped but still uses up its index.
            if (oMail != null)
            {
                oSmtpServer = GetServer(index);
                if (SendOne(oSmtpServer, oMail))
                    quitSending = true;
            }
        }
    }

    SmtpServer GetServer(int index)
    {
        SmtpServer oSmtpServer = null;
        if (serverList != null)
        {
            if (serverList.Length > 0)
            {
                // With two servers, index 0 uses server 0, index 1 uses server 1, and index 5
                // falls back to server 1.
                oSmtpServer = ((index < serverList.Length)
                    ? serverList[index] : serverList[serverList.Length - 1]);
            }
        }
        return oSmtpServer;
    }

    // Return TRUE if need quit sending
    bool SendOne(SmtpServer oSmtpServer, SmtpMail oMail)
    {
        // Send email
        bool needQuitSending = false;
        SmtpClient oSMTPClient = new SmtpClient();
        try
        {
            // A new client per send keeps threads from sharing one connection.
            oSMTPClient.BindEndPoint = parentClient.BindEndPoint;
            oSMTPClient.BindEndPoint6 = parentClient.BindEndPoint6;
            oSMTPClient.Timeout = parentClient.Timeout;
            oSMTPClient.RcptToErrorContinue = parentClient.RcptToErrorContinue;
            oSMTPClient.DnsServerIP = parentClient.DnsServerIP;

            oSMTPClient.SendMail(oSmtpServer, oMail);
            needQuitSending = parentClient.zfuxahft(oSMTPClient, oSmtpServer, oMail, null);
        }
        catch (Exception ex)
        {
            // Failures are passed to the same call instead of escaping the worker thread.
            needQuitSending = parentClient.zfuxahft(oSMTPClient, oSmtpServer, oMail, ex);
        }
        return needQuitSending;
    }
}
