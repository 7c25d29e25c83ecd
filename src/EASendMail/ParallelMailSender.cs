/*
 * Sends a batch of mails on several threads at once, each mail on its own new SmtpClient that
 * copies the owner's connection settings. Start launches the worker threads. Each worker
 * repeatedly claims the next mail index under a lock, picks the server that matches that index,
 * and sends the mail. Every result, success or exception, is handed to the owner's zpgphcvg, and a
 * true answer from it makes the workers stop claiming further mails.
 */
namespace EASendMail
{
    using System;
    using System.Threading;

    internal class ParallelMailSender
    {
        private SmtpClient owner;
        private SmtpServer[] servers;
        private SmtpMail[] mails;
        private int threadCount = 1;
        /// <summary>
        /// Shared cursor into mails. It is read and advanced only inside the lock in SendWorker, so
        /// each index is claimed by exactly one worker.
        /// </summary>
        private int nextIndex;
        /// <summary>
        /// Once any worker sets this to true, each worker exits after finishing its current mail
        /// instead of claiming another.
        /// </summary>
        private bool stopRequested;

        public ParallelMailSender(SmtpClient owner, int threadCount, SmtpServer[] servers, SmtpMail[] mails)
        {
            this.owner = owner;
            this.threadCount = threadCount;
            this.servers = servers;
            this.mails = mails;
        }

        ~ParallelMailSender()
        {
            this.servers = null;
            this.mails = null;
            this.owner = null;
        }

        public void Start()
        {
            int num;
            this.stopRequested = false;
            for (num = 0; num < this.threadCount; num++)
            {
                // Foreground threads keep the process alive until every worker has run out of
                // mails or stopped. With a threadCount of zero or less, no thread starts and
                // nothing is sent. nextIndex is not reset, so calling Start again after the list
                // is used up sends nothing.
                new Thread(new ThreadStart(this.SendWorker)) { IsBackground = false }.Start();
            }
        }

        private void SendWorker()
        {
            do
            {
                int num;
                SmtpMail mail;
                SmtpServer server;
                object obj2 = this;
                lock (obj2)
                {
                    num = 0;
                    // Every index has been claimed, so this worker ends while the others finish
                    // the mails they hold.
                    if (this.nextIndex >= this.mails.Length)
                    {
                        return;
                    }
                    num = this.nextIndex;
                    this.nextIndex++;
                }
                mail = this.mails[num];
                // A null entry still uses up its index and is skipped.
                if (mail != null)
                {
                    server = this.GetServer(num);
                    if (this.SendOne(server, mail))
                    {
                        this.stopRequested = true;
                    }
                }
            }
            while (!this.stopRequested);
        }

        private SmtpServer GetServer(int index)
        {
            SmtpServer server = null;
            if ((this.servers != null) && (this.servers.Length > 0))
            {
                // Servers pair with mails by position, and extra mails reuse the last server: with
                // 2 servers, mail 5 gets servers[1]. A null or empty array yields a null server.
                server = (index < this.servers.Length) ? this.servers[index] : this.servers[this.servers.Length - 1];
            }
            return server;
        }

        private bool SendOne(SmtpServer server, SmtpMail mail)
        {
            bool flag;
            // A new client for each mail, so threads never share connection state.
            SmtpClient client = new SmtpClient();
            try
            {
                client.BindEndPoint = this.owner.BindEndPoint;
                client.BindEndPoint6 = this.owner.BindEndPoint6;
                client.Timeout = this.owner.Timeout;
                client.RcptToErrorContinue = this.owner.RcptToErrorContinue;
                client.DnsServerIP = this.owner.DnsServerIP;
                client.SendMail(server, mail);
                flag = this.owner.zpgphcvg(client, server, mail, null);
            }
            catch (Exception exception)
            {
                // The exception is not rethrown; the owner's zpgphcvg receives it and its result
                // decides whether workers stop.
                flag = this.owner.zpgphcvg(client, server, mail, exception);
            }
            return flag;
        }
    }
}
