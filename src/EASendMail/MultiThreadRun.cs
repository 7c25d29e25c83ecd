/*
 * Sends a batch of mails in parallel. Start launches a set number of foreground threads, and each
 * thread claims the next unclaimed mail index under a lock, picks a server by that same index, and
 * delivers through a fresh SmtpClient that copies the shared client's settings. Every outcome,
 * success or exception, is passed to the shared client's HandleSendResult. A true result sets a
 * shared stop flag so that workers take no further mails.
 */
using System;
using System.Threading;

#pragma warning disable CS8625

namespace EASendMail
{
	//Multiple SMTP server delivery schedule dispatcher
    internal class MultiThreadRun 
    {	
        private int _threadCount = 1;
        private SmtpClient _client;
        private SmtpServer[] _servers;
        private SmtpMail[] _mails;
        /// <summary>
        /// This index is read and advanced only inside lock(this), so no two workers claim the same
        /// mail.
        /// </summary>
        private int _nextIndex = 0;
        private bool _stopped = false;
	
        public MultiThreadRun(SmtpClient client, int threadcount, SmtpServer[] servers, SmtpMail[] mails)
        {
            _client = client;
            _threadCount = threadcount;
            _servers = servers;
            _mails = mails;
        }

        ~MultiThreadRun()
        {
            _client = null;
            _servers = null;
            _mails = null;

        }

        public void Start()
        {
            _stopped = false;
           
            for (int i = 0; i < _threadCount;)
            {
                // Foreground threads keep the process alive until every worker returns.
                new Thread(new ThreadStart(Worker)){IsBackground=false}.Start();
                ++i;
            }
        }

        private void Worker()
        {
            while (!_stopped)
            {
                int currentIndex = 0;
                
                lock(this)
                {
                    // Once every index has been claimed, the worker exits. A null entry in the
                    // array is claimed but skipped without sending.
                    if (_nextIndex >= _mails.Length)
                    {
                        return;
                    }
                    
                    currentIndex = _nextIndex ;
                    _nextIndex++;
                }
								
                SmtpMail mail = _mails[currentIndex];

                if (mail != null)
                {
                    SmtpServer server = GetServer(currentIndex);
                    if (SendOne(server, mail))
                    {
                        _stopped = true;
                    }
                }
            }
        }

        private SmtpServer GetServer(int index)
        {
            SmtpServer server = null;

            if (_servers != null && _servers.Length != 0)
            {
                // Mail index i uses server i, and indexes past the end reuse the last server; with
                // 3 servers, mail 4 goes to server 2. With no servers, this returns null.
                server = (index < _servers.Length) ? _servers[index] : _servers[_servers.Length - 1];
            }

            return server;
        }

        private bool SendOne(SmtpServer server, SmtpMail oMail)
        {
            bool rval = false;
            // Smtp client
            SmtpClient client = new SmtpClient();

            try
            {
                client.BindEndPoint = _client.BindEndPoint;
                client.BindEndPoint6 = _client.BindEndPoint6;
                client.Timeout = _client.Timeout;
                client.RcptToErrorContinue = _client.RcptToErrorContinue;
                client.DnsServerIP = _client.DnsServerIP;
                client.SendMail(server, oMail);
                rval = _client.HandleSendResult(client, server, oMail, null);
            }
            catch (Exception exp)
            {
                rval = _client.HandleSendResult(client, server, oMail, exp);
                return rval;
            }

            return rval;
        }
	}// class MultiThreadRun
}// namespace EASendMail
