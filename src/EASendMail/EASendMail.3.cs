/*
 * Sends an array of SmtpMail messages in parallel over several foreground threads and reports each
 * outcome back to the owning SmtpClient. ParallelMailSender takes the owner, a thread count and
 * matching server and mail arrays. Start launches the workers. Each worker claims the next mail
 * index under a lock, picks a server for that index and sends through a fresh SmtpClient that
 * copies the owner's settings. Every result goes to the owner's zkcpdlua, and a true return stops
 * workers from claiming more mail. ByteBufferSet is a separate holder of eight byte arrays and one
 * flag with no logic of its own.
 */
using System;
using System.Threading;

namespace EASendMail
{
    /// <summary>
    /// Each setter stores the given array reference as is, so callers and this object share the
    /// same array.
    /// </summary>
    class ByteBufferSet
    {
        private byte[] buffer1;

        public byte[] Buffer1
        {
            set
            {
                this.buffer1 = value;
            }
            get
            {
                return buffer1;
            }
        }
        private byte[] buffer2;

        public byte[] Buffer2
        {
            set
            {
                this.buffer2 = value;
            }
            get
            {
                return buffer2;
            }
        }
        private byte[] buffer3;

        public byte[] Buffer3
        {
            set
            {
                this.buffer3 = value;
            }
            get
            {
                return buffer3;
            }
        }
        private byte[] buffer4;

        public byte[] Buffer4
        {
            set
            {
                this.buffer4 = value;
            }
            get
            {
                return buffer4;
            }
        }
        private byte[] buffer5;

        public byte[] Buffer5
        {
            set
            {
                this.buffer5 = value;
            }
            get
            {
                return buffer5;
            }
        }
        private byte[] buffer6;

        public byte[] Buffer6
        {
            set
            {
                this.buffer6 = value;
            }
            get
            {
                return buffer6;
            }
        }
        private byte[] buffer7;

        public byte[] Buffer7
        {
            set
            {
                this.buffer7 = value;
            }
            get
            {
                return buffer7;
            }
        }
        private byte[] buffer8;

        public byte[] Buffer8
        {
            set
            {
                this.buffer8 = value;
            }
            get
            {
                return buffer8;
            }
        }
        private bool flag;

        public bool Flag
        {
            set
            {
                this.flag = value;
            }
            get
            {
                return flag;
            }
        }
    }

    class ParallelMailSender
    {
        /// <summary>
        /// The arrays are kept by reference. A threadCount of zero or less makes Start launch no
        /// worker.
        /// </summary>
        public ParallelMailSender(SmtpClient client, int threadCount, SmtpServer[] servers, SmtpMail[] mails)
        {
            ownerClient = client;
            mailList = mails;
            serverList = servers;
            workerCount = threadCount;
        }

        ~ParallelMailSender()
        {
            mailList = null;
            ownerClient = null;
            serverList = null;
        }

        public void Start()
        {
            int i = 0;
            // Only cancelled is reset here, not nextIndex, so mails claimed by an earlier run are
            // not handed out again.
            this.cancelled = false;
            while (i < this.workerCount)
            {
                System.Threading.ThreadStart ts = new System.Threading.ThreadStart(SendWorker);
                System.Threading.Thread thread = new System.Threading.Thread(ts);
                // Foreground threads keep the process alive until every worker has returned.
                thread.IsBackground = false;
                thread.Start();
                i++;
            }
        }

        private void SendWorker()
        {
            // The stop flag is checked only before claiming an index, so a worker already sending
            // finishes that mail first.
            while (!cancelled)
            {
                int index = 0;
                // Reading and incrementing nextIndex under one lock hands each index to exactly
                // one worker.
                lock (this)
                {
                    if (nextIndex >= mailList.Length)
                        return;
                    index = nextIndex;
                    nextIndex++;
                }

                // A null entry still uses up its index and is skipped without a report.
                SmtpMail oMail = mailList[index];

                if (oMail != null)
                {
                    SmtpServer oServer = GetServer(index);
                    // Only a stop request sets the shared flag; a later false result from another
                    // worker leaves it set.
                    if (SendOne(oServer, oMail))
                        cancelled = true;
                }
            }
        }

        /// <summary>
        /// Server i serves mail i. Surplus mails reuse the last server: with 3 servers, index 5
        /// gets serverList[2]. A null or empty list yields a null server.
        /// </summary>
        private EASendMail.SmtpServer GetServer(int index)
        {
            EASendMail.SmtpServer server = null;
            if (serverList != null)
            {
                if (serverList.Length > 0)
                {
                    if (index < serverList.Length)
                        server = serverList[index];
                    else
                        server = serverList[serverList.Length - 1];
                }
            }

            return server;
        }

        private bool SendOne(EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
        {
            bool bret = false;

            // Each mail gets its own client, so workers share no client state. Only the five
            // settings below are copied from the owner.
            EASendMail.SmtpClient oClient = new SmtpClient();
            try
            {
                oClient.BindEndPoint = ownerClient.BindEndPoint;
                oClient.BindEndPoint6 = ownerClient.BindEndPoint6;
                oClient.Timeout = ownerClient.Timeout;
                oClient.RcptToErrorContinue = ownerClient.RcptToErrorContinue;
                oClient.DnsServerIP = ownerClient.DnsServerIP;
                oClient.SendMail(server, mail);
                // The owner's verdict on success decides whether the workers stop.
                bret = ownerClient.zkcpdlua(oClient, server, mail, null);
            }
            catch (Exception ex)
            {
                // A failure from SendMail is passed on rather than thrown, so one bad mail does
                // not end the worker thread.
                bret = ownerClient.zkcpdlua(oClient, server, mail, ex);
            }

            return bret;
        }

        private bool cancelled;
        private EASendMail.SmtpClient ownerClient;
        private EASendMail.SmtpServer[] serverList;
        private EASendMail.SmtpMail[] mailList;
        private int workerCount = 1;
        private int nextIndex;
    }
}
