using System;
using System.Net.Sockets;
using System.Threading;
using System.IO.Compression;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;
using System.Resources;
using EASendMail;

/// <summary>
/// Thread pool to send SmtpMail
/// </summary>
internal class SmtpThreadPool
{
    /// <summary>
    /// Constructor of SmtpThreadPool
    /// </summary>
    /// <param name="client"></param>
    /// <param name="threadNumber"></param>
    /// <param name="servers"></param>
    /// <param name="messages"></param>
    public SmtpThreadPool(SmtpClient client, int threadNumber, SmtpServer[] servers, SmtpMail[] messages)
    {
        m_client = client;
        m_threadNumber = threadNumber;
        m_SmtpServers = servers;
        m_Messages = messages;
    }

    /// <summary>
    /// Destructor of SmtpThreadPool
    /// </summary>
    ~SmtpThreadPool()
    {
        m_SmtpServers = null;
        m_Messages = null;
        m_client = null;
    }

    /// <summary>
    /// Create new thread to send mail
    /// </summary>
    public void Start()
    {
        m_bSent = false;

        // With a thread count of zero or less, no worker starts and nothing is sent.
        for (int i = 0; i < m_threadNumber; i++)
        {
            Thread newThread = new Thread(new ThreadStart(BatchSendFunc));
            // Foreground threads keep the process alive until every worker has returned.
            newThread.IsBackground = false;
            newThread.Start();
        }
    }

    /// <summary>
    /// Thread procedure function to send mail
    /// </summary>
    private void BatchSendFunc()
    {
        while (!m_bSent)
        {
            int i = 0;
            SmtpServer server = null;
            SmtpMail oMail = null;

            // Claiming and advancing the index under the lock gives each message to exactly one
            // worker; the send itself runs outside the lock so workers overlap.
            lock (this)
            {
                if (m_indexMail >= m_Messages.Length)
                {
                    return;
                }

                i = m_indexMail;
                m_indexMail++;

            }   //end lock


            oMail = m_Messages[i];

            // A null slot still consumes its index but sends nothing and reports nothing.
            if (oMail != null)
            {
                server = GetServerByIndex(i);
                // Any worker whose reporting call returns true sets the shared flag, and every
                // worker then stops before claiming another message; unclaimed messages are left
                // unsent.
                if (SmtpSendMail(server, oMail))
                    m_bSent = true;
            }
        }

    }   //end BatchSendFunc


    /// <summary>
    /// Get smtp server with the index
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    private SmtpServer GetServerByIndex(int index)
    {
        SmtpServer server = null;

        if (m_SmtpServers != null)
        {
            if (m_SmtpServers.Length > 0)
            {
                //if it exceeds the array length, then pick the last one
                server = index >= m_SmtpServers.Length ? m_SmtpServers[m_SmtpServers.Length - 1] : m_SmtpServers[index];
            }
        }

        return server;
    }

    /// <summary>
    /// Send mail with a smtp server and smtp mail
    /// </summary>
    /// <param name="Server"></param>
    /// <param name="Message"></param>
    /// <returns></returns>
    private bool SmtpSendMail(SmtpServer Server, SmtpMail Message)
    {
        bool bRet = false;

        // Each send gets its own client so workers share no connection state; only these settings
        // are copied from the owning client.
        SmtpClient oClient = new SmtpClient();

        try
        {
            oClient.BindEndPoint = m_client.BindEndPoint;
            oClient.BindEndPoint6 = m_client.BindEndPoint6;
            oClient.Timeout = m_client.Timeout;
            oClient.RcptToErrorContinue = m_client.RcptToErrorContinue;
            oClient.DnsServerIP = m_client.DnsServerIP;
            oClient.SendMail(Server, Message);
            // The owning client decides the result; on failure it receives the exception instead
            // of null.
            bRet = m_client.SendMail(oClient, Server, Message, null);
        }
        catch (Exception e)
        {
            bRet = m_client.SendMail(oClient, Server, Message, e);
        }

        return bRet;
    }

    private SmtpClient m_client = null;
    private bool m_bSent = false;
    private int m_indexMail = 0;    // Which mail is sending now
    private SmtpServer[] m_SmtpServers = null;
    private SmtpMail[] m_Messages = null;
    private int m_threadNumber = 1;
}
