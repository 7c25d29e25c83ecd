/*
 * Sends an array of mails over a fixed number of foreground threads, each worker claiming the next
 * unsent index under a lock on the instance. The mail at that index goes to the server at the same
 * index, through a fresh SmtpClient that takes the owner's settings. Every outcome, success or
 * exception, is reported through the owner's RaiseBatchSendMail, and a true return stops workers
 * from taking more mails.
 */
using System;
using System.Threading;

namespace EASendMail
{
    class ParallelMailSender
    {
        /// <summary>
        /// The constructor overwrites this default; a count of zero or less makes Start launch no
        /// threads.
        /// </summary>
        private int threadCount = 1;
        private SmtpClient ownerClient;
        private SmtpServer [] servers;
        private SmtpMail [] mails;
        /// <summary>
        /// Shared cursor, changed only inside lock(this), so each index is claimed by exactly one
        /// worker.
        /// </summary>
        private int nextIndex;
        private bool stopped;

        public ParallelMailSender(SmtpClient client, int count, SmtpServer [] serverList, SmtpMail [] mailList)
        {
            this.ownerClient = client;
            this.threadCount = count;
            this.servers = serverList;
            this.mails = mailList;
        }

        ~ParallelMailSender()
        {
            this.servers = null;
            this.mails = null;
            this.ownerClient = null;
        }

        public void Start()
        {
            // Only the stop flag is reset, not the cursor, so a second Start resumes after the
            // last claimed index.
            this.stopped = false;

            int i = 0;

            for (i = 0; i < this.threadCount; i++)
            {
                // Foreground threads keep the process alive until every worker returns.
                new Thread(new ThreadStart(this.WorkerLoop)) { IsBackground = false }.Start();
            }
        }

        private void WorkerLoop()
        {
            while (!this.stopped)
            {
                int index;
                EASendMail.SmtpMail mail;
                EASendMail.SmtpServer server;

                lock (this)
                {
                    if (this.nextIndex >= this.mails.Length)
                    {
                        return;
                    }

                    index = this.nextIndex++;
                }
                
                mail = this.mails[index];

                // A null entry still uses up its index but is neither sent nor reported.
                if (mail != null)
                {
                    server = this.GetServer(index);
                    // A true result from any worker ends every loop after its current send; a
                    // later false leaves it set.
                    if (this.SendOne(server, mail))
                    {
                        this.stopped = true;
                    }
                }
            }
        }

        private EASendMail.SmtpServer GetServer(int index)
        {
            EASendMail.SmtpServer result = null;
            if (this.servers != null)
            {
                if (this.servers.Length > 0)
                {
                    // With 2 servers and 5 mails, mails 0 and 1 use servers 0 and 1, and mails 2
                    // to 4 all reuse server 1.
                    result = index < this.servers.Length ? this.servers[index] : this.servers[this.servers.Length - 1];
                }
            }

            return result;
        }

        private bool SendOne(EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
        {
            bool stop = false;
            // A new client per mail means concurrent sends share no connection state.
            EASendMail.SmtpClient client = new EASendMail.SmtpClient();

            try
            {
                client.BindEndPoint = this.ownerClient.BindEndPoint;
                client.BindEndPoint6 = this.ownerClient.BindEndPoint6;
                client.DnsServerIP = this.ownerClient.DnsServerIP;
                client.Timeout = this.ownerClient.Timeout;
                client.RcptToErrorContinue = this.ownerClient.RcptToErrorContinue;
                client.SendMail(server, mail);
                stop = this.ownerClient.RaiseBatchSendMail(client, server, mail, null);
            }
            catch (Exception ex)
            {
                // An exception thrown by the success-path report above also ends up here and is
                // reported a second time.
                stop = this.ownerClient.RaiseBatchSendMail(client, server, mail, ex);
            }

            return stop;
        }
    }
}
