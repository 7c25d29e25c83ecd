/*
 * Sends an array of mails in parallel: a set number of worker threads each claim the next mail
 * index from a shared counter under a lock. Each worker pairs the mail with the server at the same
 * index and sends it on a fresh client configured from a template client. Workers stop once the
 * mails run out or a failed send sets the shared error flag.
 */
using System;
using System.Collections.Generic;
using EASendMail;

namespace i2363
{
    class ParallelMailSender
    {
        private SmtpClient _client;        // clone client object
        private int _threadCount=1;               // Process Count
        private SmtpServer[] _servers;       // SmtpServer List
        private SmtpMail[] _mails;         // SmtpMail Mail List        
        /// <summary>
        /// Next unclaimed index into _mails; it only advances inside the lock in SendProc, so each
        /// index goes to exactly one worker.
        /// </summary>
        private int _currentIndex;         // Current Process/SmtpMail Index
        private bool _hasError;     // Has error occurred
     
        public ParallelMailSender(SmtpClient client, int threadCount, SmtpServer[] servers, SmtpMail[] mails)
        {
            _client = client;
            _threadCount = threadCount;
            _servers = servers;
            _mails = mails;            
        }

        ~ParallelMailSender()
        {
            _client = null;
            _servers = null;
            _mails = null;
        }

        public void Start()
        {
            _hasError = false;            

            for (int i = 0; i < _threadCount; i++)
            {
                // Start worker thread
                System.Threading.Thread oThread = new System.Threading.Thread(new System.Threading.ThreadStart(SendProc));
                // Foreground threads keep the process running until every worker has returned.
                oThread.IsBackground = false;
                oThread.Start();
            }
        }

        /// <summary>
        /// SmtpMail sending worker
        /// </summary>
        private void SendProc()
        {
            int index = 0;
            SmtpMail oMail;
            SmtpServer oServer;
            while (!_hasError)
            {
                lock (this)
                {
                    if (_currentIndex >= _mails.Length)
                    {
                        // No SmtpMail anymore, exit thread
                        return;
                    }
                    index = _currentIndex;
                    _currentIndex++;                    
                }

                oMail = _mails[index];
                 // A null entry still uses up its index, and no send happens for it.
                 if(oMail != null)
                 {
                     oServer = GetServer(index);
                     if (SendOne(oServer, oMail))
                         _hasError = true;
                 }
            }
        }

        ///
        /// Get server according index
        ///
        private SmtpServer GetServer(int index)
        {
            SmtpServer server = null;
            if (_servers != null && _servers.Length != 0)
            {
                // Indexes past the end of the server list reuse the last server, so with three
                // servers index 5 gets _servers[2]; a null or empty list yields a null server.
                server = (index < _servers.Length) ? _servers[index] : _servers[_servers.Length - 1];
            }

            return server;
        }      

        private bool SendOne(SmtpServer server, SmtpMail mail)
        {
            bool error = false;
            // A new client per send keeps threads from sharing one client object; only the five
            // settings below are copied from the template.
            SmtpClient oSmtp = new SmtpClient();
            try
            {
                oSmtp.BindEndPoint = _client.BindEndPoint;
                oSmtp.DnsServerIP = _client.DnsServerIP;
                oSmtp.RcptToErrorContinue = _client.RcptToErrorContinue;
                oSmtp.BindEndPoint6 = _client.BindEndPoint6;
                oSmtp.Timeout = _client.Timeout;               
                oSmtp.SendMail(server, mail);                              
            }
            catch(Exception ex)
            {
                // The template client's zfannaid decides whether this failure counts as an error;
                // true makes every worker's loop stop before it claims another mail.
                error = _client.zfannaid(oSmtp, server, mail, ex);                
            }

            return error;
        }
    }    
}
