/*
 * Sends an array of mails in parallel by starting a chosen number of worker threads that pull mail
 * indexes from a shared counter. Each worker pairs mail i with a server from GetServer, sends it
 * through a fresh SmtpClient that copies the parent client's connection settings, and asks the
 * parent's TestReturn whether to stop. A true answer sets a finished flag that every worker checks
 * before taking its next mail.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.Mail;
using System.Threading;


namespace EASendMail
{
    class MultiSendMail
    {
        private int m_iRet = 1;
        private bool m_bFinished = false;
        /// <summary>
        /// Next mail index to hand out; read and advanced only under lock (this), so no index is
        /// taken twice.
        /// </summary>
        private int m_iPos = 0;
        
        private SmtpClient m_oClient = null;
        private SmtpServer[] m_oServers = null;
        private SmtpMail[] m_oMails = null;

        
        public MultiSendMail(SmtpClient oClient, int iRet, SmtpServer[] oServers, SmtpMail[] oMails)
        {
            m_oClient = oClient;
            m_iRet = iRet;
            m_oServers = oServers;
            m_oMails = oMails;
        }

        ~MultiSendMail()
        {
            m_oServers = null;
            m_oMails = null;
            m_oClient = null;
        }

        public void StartSend()
        {
            int i;
            m_bFinished = false;
            
            // One worker per count in m_iRet; zero or less starts none.
            for (i = 0; i < m_iRet; i++)
            {
                Thread oThread = new Thread(SendMailThread);
                oThread.IsBackground = false;
                oThread.Start();
            }

        }
        
        private void SendMailThread()
        {
            while (!m_bFinished)
            {
                int i = 0;

                SmtpMail oMail = null;
                SmtpServer oServer = null;

                // Claiming the index under the lock gives each of, say, 5 mails to exactly one
                // worker; a worker returns once the counter reaches the array length.
                lock (this)
                {
                    if (m_iPos >= m_oMails.Length)
                    {
                        return;
                    }

                    i = m_iPos;
                    m_iPos++;
                }

                oMail = m_oMails[i];

                // Null entries are skipped but still use up their index.
                if (oMail != null)
                {
                    oServer = GetServer(i);
                    if (SendMail(oServer, oMail))
                    {
                        m_bFinished = true;
                    }
                }
            }
        }

        /// <summary>
        /// With 3 mails and 2 servers, mails 0 and 1 get servers 0 and 1 and mail 2 reuses the last
        /// server; a null or empty array yields null.
        /// </summary>
        private SmtpServer GetServer(int i)
        {
            SmtpServer oServer = null;
            
            if (m_oServers != null)
            {
                if (m_oServers.Length > 0)
                {
                    if (i < m_oServers.Length)
                    {
                        oServer = m_oServers[i];
                    }
                    else
                    {
                        oServer = m_oServers[m_oServers.Length - 1];
                    }
                }
            }

            return oServer;
        }

        private bool SendMail(SmtpServer oServer, SmtpMail oMail)
        {
            bool bFinished;
            SmtpClient oClient = new SmtpClient();

            try
            {
                oClient.BindEndPoint = m_oClient.BindEndPoint;
                oClient.BindEndPoint6 = m_oClient.BindEndPoint6;
                oClient.Timeout = m_oClient.Timeout;
                oClient.RcptToErrorContinue = m_oClient.RcptToErrorContinue;
                oClient.DnsServerIP = m_oClient.DnsServerIP;

                oClient.SendMail(oServer, oMail);
                // TestReturn gets the exception from a failed send, or null on success, and its
                // answer decides whether all workers stop.
                bFinished = m_oClient.TestReturn(oClient, oServer, oMail, null);
            }
            catch(Exception ep)
            {         
                bFinished = m_oClient.TestReturn(oClient, oServer, oMail, ep);
            }

            return bFinished;
        }
    }
}
