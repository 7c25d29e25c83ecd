/*
 * Sends a batch of emails over several worker threads, using a new SmtpClient connection for each
 * email. Start launches the workers, and each worker runs SendLoop, which claims the next unsent
 * index from a shared counter under a lock. As a result, each email is handled by only one thread.
 * Each email goes to the server at the same index, and each outcome is passed to the owning
 * client's HandleSendResult. A true result from HandleSendResult sets a shared flag that stops
 * every thread from claiming more emails.
 */
using System;
using System.Net.Sockets;

namespace EASendMail
{
	/// <summary>
	/// MailSender is used to send emails one-by-one as one instance of 
	/// SmtpClient is able to send only one email per connection
    /// </summary>
    internal class MailSender
    {
        public MailSender(
            SmtpClient smtpClient,
            int maxThread,
            SmtpServer[] smtpServers,
            SmtpMail[] emails)
        {
            ownerClient = smtpClient;
            serverList = smtpServers;
            mailList = emails;
            threadCount = maxThread;
        }

        ~MailSender()
        {
            serverList = null;
            ownerClient = null;
            mailList = null;
        }

        public void Start()
        {
            stopped = false;
            int i = 0;

            while (i < threadCount)
            {
                // Foreground threads keep the process alive until every worker has finished its
                // loop. A maxThread of zero or less starts no worker at all.
                new System.Threading.Thread(new System.Threading.ThreadStart(SendLoop)) { IsBackground = false }.Start();
                i++;
            }
        }

        private void SendLoop()
        {
            // The flag is checked only before a claim, so after a stop, sends already running on
            // other threads still finish.
            while (!stopped)
            {
                int emailIndex = 0;

                lock (this)
                {
                    if (nextIndex >= mailList.Length)
                    {
                        // all emails were sent out
                        break;
                    }

                    // Claiming an index and advancing the counter must stay inside the lock, or
                    // two threads could send the same email.
                    emailIndex = nextIndex;
                    nextIndex++;
                }

                SmtpMail email = mailList[emailIndex];
                // A null entry is skipped, but its index is still used up.
                if (email != null)
                {
                    // With 5 emails and 2 servers, emails 0 and 1 use servers 0 and 1, and emails
                    // 2 to 4 all use server 1. A null or empty server list gives null.
                    SmtpServer smtpServer = GetSmtpServer(emailIndex);
                    if (SendOne(smtpServer, email)) stopped = true;
                }               
            } // while
        }
        SmtpServer GetSmtpServer(int emailIndex)
        {
            SmtpServer smtpServer = null;

            if (serverList != null)
            {
                if (serverList.Length > 0)
                {
                    if (emailIndex < serverList.Length)
                        smtpServer = serverList[emailIndex];
                    else
                        smtpServer = serverList[serverList.Length - 1];
                }
            }

            return smtpServer;
        }

        bool SendOne(
            SmtpServer smtpServer, 
            SmtpMail email)
        {
            bool retValue = false;

            SmtpClient smtpClient = new SmtpClient();
            try
            {
                // Copies the owner's connection settings so that each per-email client binds,
                // times out and resolves DNS the same way the owner does.
                smtpClient.BindEndPoint = ownerClient.BindEndPoint;
                smtpClient.BindEndPoint6 = ownerClient.BindEndPoint6;     
                smtpClient.Timeout = ownerClient.Timeout;
                smtpClient.RcptToErrorContinue = ownerClient.RcptToErrorContinue;
                smtpClient.DnsServerIP = ownerClient.DnsServerIP;

                smtpClient.SendMail(smtpServer, email);
                // Passing null as the exception marks this send as a success.
                retValue = ownerClient.HandleSendResult(smtpClient, smtpServer, email, null);
            }
            catch (System.Exception e)
            {
                // the owning client decides whether to continue with the next email
                retValue = ownerClient.HandleSendResult(smtpClient, smtpServer, email, e);
                // The exception is not rethrown, so the owner's result alone decides whether the
                // worker threads go on.
                return retValue;
            }

            return retValue;
        }

        SmtpClient ownerClient = null;
        SmtpServer[] serverList = null;
        SmtpMail[] mailList = null;
        int threadCount = 1;
        /// <summary>
        /// Shared by all worker threads and read or changed only inside lock(this).
        /// </summary>
        int nextIndex = 0;
        bool stopped = false;
    }
}
