/*
 * Sends an array of mails over several worker threads, each mail through its own new SmtpClient
 * that copies a few settings from an owner client. Workers share one counter, claimed under a
 * lock, so each mail index goes to exactly one thread, in ascending order. The same index picks
 * the server for that mail. After each attempt, the owner's zavhodus callback receives the client,
 * server, mail and any exception, and its result can stop all workers. A separate class only holds
 * eight byte arrays and a flag.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading;
using System.Runtime;
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;

namespace EASendMail
{
    /// <summary>
    /// Plain holder with no validation or logic: every field starts null or false and changes only
    /// through its setter.
    /// </summary>
    internal class BinaryFields
    {
        private byte[] _field1 = null;
        private byte[] _field2 = null;
        private byte[] _field3 = null;
        private byte[] _field4 = null;
        private byte[] _field5 = null;
        private byte[] _field6 = null;
        private byte[] _field7 = null;
        private byte[] _field8 = null;
        private bool _flag = false;
        public byte[] Field1
        {
            get
            {
                return _field1;
            }
            set
            {
                _field1 = value;
            }
        }

        public byte[] Field2
        {
            get
            {
                return _field2;
            }
            set
            {
                _field2 = value;
            }
        }

        public byte[] Field3
        {
            get
            {
                return _field3;
            }
            set
            {
                _field3 = value;
            }
        }

        public byte[] Field4
        {
            get
            {
                return _field4;
            }
            set
            {
                _field4 = value;
            }
        }

        public byte[] Field5
        {
            get
            {
                return _field5;
            }
            set
            {
                _field5 = value;
            }
        }

        public byte[] Field6
        {
            get
            {
                return _field6;
            }
            set
            {
                _field6 = value;
            }
        }
        public byte[] Field7
        {
            get
            {
                return _field7;
            }
            set
            {
                _field7 = value;
            }
        }
        public byte[] Field8
        {
            get
            {
                return _field8;
            }
            set
            {
                _field8 = value;
            }
        }

        public bool Flag
        {
            get
            {
                return _flag;
            }
            set
            {
                _flag = value;
            }
        }
        public BinaryFields()
        {
            return;
        }
    }

    internal class ParallelMailSender
    {
        private SmtpClient _ownerClient = null;

        private SmtpServer[] _servers = null;

        private SmtpMail[] _mails = null;

        /// <summary>
        /// Number of threads Start creates; with zero or less, the loop creates none and nothing is
        /// sent.
        /// </summary>
        private int _threadCount  = 1;

        /// <summary>
        /// Next mail index to hand out. It is read and advanced only inside the lock in ThreadProc
        /// and is never reset, so calling Start again after every index is claimed sends nothing.
        /// </summary>
        private int _nextIndex = 0;

        /// <summary>
        /// Cleared by Start and set by any worker whose callback returns true; workers check it
        /// only before claiming a mail.
        /// </summary>
        private bool _stopped = false;
        public ParallelMailSender(SmtpClient ownerClient, int threadCount, SmtpServer[] servers, 
SmtpMail[] mails)
        {
            _ownerClient = ownerClient;
            _threadCount = threadCount;
            _servers = servers;
            _mails = mails;
            return;
        }

        ~ParallelMailSender()
        {
            _servers = null;
            _mails = null;
            _ownerClient = null;
            return;
        }
        public  void Start()
        {
            _stopped = false;
            for (int i=0;i<_threadCount;i++)
            {
                // Foreground threads keep the process alive until each worker ends, while Start
                // itself returns without waiting for them.
                new System.Threading.Thread(ThreadProc) { IsBackground = false }.Start();
            }
        }
         /// <summary>
        /// thread procedure
        /// </summary>
        private  void ThreadProc()
        {
            int index = 0;
            while (!_stopped)
            {
                lock (this)
                {
                    // Returning inside the lock block releases the lock, so the other workers can
                    // reach this same check and exit.
                    if (_nextIndex >= _mails.Length)
                    {
                        return;
                    }

                    index = _nextIndex;
                    _nextIndex++;
                }

                // The slot is read outside the lock because no other worker can hold the same
                // index. A null slot still uses up its index, and no send or callback happens for
                // it.
                SmtpMail mail = _mails[index];
                if (mail != null)
                {
                    SmtpServer server = GetServer(index);

                    // Any single callback that returns true sets the shared stop flag, and every
                    // worker ends before claiming its next index. Sends already in flight still
                    // finish. A later false result never clears the flag.
                    if (SendOne(server, mail))
                    {
                        _stopped = true;
                    }
                }
            }

        }

        /// <summary>
        /// Matches the mail index to a server index and reuses the last server past the end of the
        /// array. For example, with three servers, mail 5 goes to servers[2]. A null or empty array
        /// gives null.
        /// </summary>
        private  SmtpServer GetServer(int index)
        {
            SmtpServer server = null;
            if (_servers != null)
            {
                if (_servers.Length > 0)
                {
                    server = index < _servers.Length ? _servers[index] : 
_servers[_servers.Length-1];

                }
            }

            return server;
        }

        private  bool SendOne(SmtpServer server, SmtpMail mail)
        {
            bool stop = false;

            // A new client for each mail means workers never share a client. Only the five
            // settings below are copied from the owner.
            SmtpClient client = new SmtpClient();
            try
            {
                client.BindEndPoint = _ownerClient.BindEndPoint;
                client.BindEndPoint6 = _ownerClient.BindEndPoint6;
                client.Timeout = _ownerClient.Timeout;
                client.RcptToErrorContinue = _ownerClient.RcptToErrorContinue;
                client.DnsServerIP = _ownerClient.DnsServerIP;
                client.SendMail(server, mail);
                // On success, the callback gets a null exception. If any step here throws, the
                // catch passes that exception instead. Either way, the callback's result is
                // returned to ThreadProc as the stop decision.
                stop = _ownerClient.zavhodus(client, server, mail, null);
            }
            catch (System.Exception e)
            {
                stop = _ownerClient.zavhodus(client, server, mail, e);
            }

            return stop;

        }
    }
}
