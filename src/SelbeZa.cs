/*
 * Sends an array of SMTP mails concurrently on a set number of foreground threads. Each thread
 * takes the next unsent index from a shared counter under a lock. Each mail goes to the server at
 * the same index, or to the last server when there are fewer servers. Every send uses a fresh
 * client that copies settings from the owner client, whose HandleParallelSendResult decides
 * whether all workers should stop. SessionKeyData is a plain holder of eight byte arrays and a
 * flag.
 */
using System;
using System.Threading;

internal class SessionKeyData
{
    private byte[] value1;
    private byte[] value2;
    private byte[] value3;
    private byte[] value4;
    private byte[] value5;
    private byte[] value6;
    private byte[] value7;
    private byte[] value8;
    private bool flag;

    public byte[] Value1
    {
        get
        {
            return value1;
        }

        set
        {
            value1 = value;
        }
    }

    public byte[] Value2
    {
        get
        {
            return value2;
        }

        set
        {
            value2 = value;
        }
    }

    public byte[] Value3
    {
        get
        {
            return value3;
        }

        set
        {
            value3 = value;
        }
    }

    public byte[] Value4
    {
        get
        {
            return value4;
        }

        set
        {
            value4 = value;
        }
    }

    public byte[] Value5
    {
        get
        {
            return value5;
        }

        set
        {
            value5 = value;
        }
    }

    public byte[] Value6
    {
        get
        {
            return value6;
        }

        set
        {
            value6 = value;
        }
    }

    public byte[] Value7
    {
        get
        {
            return value7;
        }

        set
        {
            value7 = value;
        }
    }

    public byte[] Value8
    {
        get
        {
            return value8;
        }

        set
        {
            value8 = value;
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

internal class ParallelMailSender
{
    private EASendMail.SmtpClient ownerSmtp;
    private EASendMail.SmtpServer[] servers;
    private EASendMail.SmtpMail[] mails;
    /// <summary>
    /// Number of worker threads Start creates; zero or a negative value starts none.
    /// </summary>
    private int threadCount = 1;
    /// <summary>
    /// Shared cursor into mails; it is read and advanced only inside lock(this), so no two workers
    /// take the same index.
    /// </summary>
    private int nextIndex = 0;
    /// <summary>
    /// Set by any worker whose send result returns true; the other workers finish the send they are
    /// on and then exit their loop.
    /// </summary>
    private bool stopped = false;

    public ParallelMailSender(EASendMail.SmtpClient oSmtp, int num, EASendMail.SmtpServer[] servers, EASendMail.SmtpMail[] mails)
    {
        ownerSmtp = oSmtp;
        this.mails = mails;
        this.servers = servers;
        threadCount = num;
    }

    ~ParallelMailSender()
    {
        servers = null;
        ownerSmtp = null;
        mails = null;
    }

    public void Start()
    {
        // Create num threads to send message parallelly
        stopped = false;
        for (int i = 0; i < threadCount; i++)
        {
            Thread oThread = new Thread(SendWorker);
            // Foreground threads keep the process alive until every worker has returned.
            oThread.IsBackground = false;
            // Start thread
            oThread.Start();
        }
    }

    private void SendWorker()
    {
        while (!stopped)
        {
            int index = 0;

            lock (this)
            {
                // A worker exits once the cursor passes the end. With 3 mails and 2 threads,
                // indexes 0, 1 and 2 are each taken once, and both threads then return.
                if (nextIndex >= mails.Length)
                {
                    return;
                }

                index = nextIndex;
                nextIndex++;
            }

            EASendMail.SmtpMail oMail;
            EASendMail.SmtpServer oServer;

            oMail = mails[index];
            // A null entry still uses up its index but sends nothing.
            if (oMail != null)
            {
                oServer = GetServer(index);
                if (SendOne(oServer, oMail))
                    stopped = true;
            }
        }
    }

    /// <summary>
    /// Matches mails to servers by index. For example, with 2 servers, index 4 gets servers[1]. A
    /// null or empty array yields null.
    /// </summary>
    private EASendMail.SmtpServer GetServer(int index)
    {
        EASendMail.SmtpServer oServer = null;
        if (servers != null)
        {
            if (servers.Length > 0)
            {
                if (index < servers.Length)
                {
                    oServer = servers[index];
                }
                else
                {
                    oServer = servers[servers.Length - 1];
                }
            }
        }

        return oServer;
    }

    private bool SendOne(EASendMail.SmtpServer oServer, EASendMail.SmtpMail oMail)
    {
        bool ret = false;
        EASendMail.SmtpClient oSmtp = new EASendMail.SmtpClient();

        try
        {
            // assign any necessary properties from main smtp object
            // to new instance
            oSmtp.BindEndPoint = ownerSmtp.BindEndPoint;
            oSmtp.DnsServerIP = ownerSmtp.DnsServerIP;

            oSmtp.Timeout = ownerSmtp.Timeout;
            oSmtp.RcptToErrorContinue = ownerSmtp.RcptToErrorContinue;
            oSmtp.BindEndPoint6 = ownerSmtp.BindEndPoint6;

            oSmtp.SendMail(oServer, oMail);
            // The exception argument is null on success and the caught exception on failure; the
            // handler's return value becomes the stop signal for SendWorker.
            ret = ownerSmtp.HandleParallelSendResult(oSmtp, oServer, oMail, null);
        }
        catch (System.Exception er)
        {
            ret = ownerSmtp.HandleParallelSendResult(oSmtp, oServer, oMail, er);
        }

        return ret;
    }
}
