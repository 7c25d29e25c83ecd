using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Threading;
using System.Collections.Generic;
using System.Security.Authentication;

namespace EASendMail
{	
	/// <summary>
	/// The SmtpClient class implements SMTP client protocols.
	/// </summary>
	public partial class SmtpClient : IDisposable
	{
        /// <summary>
        /// Sends the sender and recipient commands one at a time and reads each reply before
        /// writing the next command.
        /// </summary>
        private void SendEnvelope(MailAddress sender,AddressCollection recipients, DeliveryNotificationOptions notification)	{
            string sResponse;
            string sResponseMsg; 
            // issue the MAIL command
            _lastCommand = ReturnMailFrom(sender);

            SendCommand();
            // Only the first character of the reply code is checked, so the reply code must not be
            // empty.
            GetResponse(out sResponse,out sResponseMsg);

            if (sResponse[0] != '2')
                ThrowServerException(sResponse,sResponseMsg);

            int nProcessedCount = 0;

            foreach (MailAddress to in recipients ){

                _lastCommand = ReturnRcptTo(to, notification);
                SendCommand();
                GetResponse(out sResponse,out sResponseMsg);

                if(sResponse[0] != '2' ){
                    RecipientsFailed.Add(to);
                    // A rejected recipient goes into RecipientsFailed before the decision is made.
                    // The session aborts only when RaiseRcptToError returns false for this reply and
                    // address.
                    if(!RaiseRcptToError(sResponseMsg,to.Address))
                        ThrowServerException(sResponse,sResponseMsg);
                }                
                nProcessedCount++;
            }
            // Tolerated rejections still count, so this fires only when the recipient collection
            // is empty.
            if (nProcessedCount == 0)
                ThrowServerException(hdrvvqk.zowyhdpz(28952), hdrvvqk.zowyhdpz(29047));

            _lastCommand = hdrvvqk.zowyhdpz(29086);
            SendCommand();

            // The closing command must get a 3xx intermediate reply, not 2xx.
            GetResponse(out sResponse,out sResponseMsg);
            if (sResponse[0] != '3')
                ThrowServerException(sResponse,sResponseMsg);
        }

        /// <summary>
        /// Writes all commands first and reads the replies afterwards, in the same order.
        /// </summary>
        private void SendEnvelopePipelined(MailAddress sender,AddressCollection recipients, DeliveryNotificationOptions notification)
        {
            // Holds every command written before any reply is read: the sender command first, one
            // entry per recipient, then the closing command. Its count is recipients.Count + 2, so
            // 3 recipients give 5 entries.
            List<string> lstResponse = new List<string>();

            // issue the MAIL command
            _lastCommand = ReturnMailFrom(sender);
            SendCommand();
            lstResponse.Add(_lastCommand);

            for (int i=0; i< recipients.Count;i++){
                MailAddress to = recipients[i];

                _lastCommand = ReturnRcptTo(to, notification);
                SendCommand();
                lstResponse.Add(_lastCommand);
            }

            _lastCommand = hdrvvqk.zowyhdpz(29177);
            SendCommand();
            lstResponse.Add(_lastCommand);

            for (int i=0; i < lstResponse.Count; i++)
            {
                string sResponse;
                string sResponseMsg;

                GetResponse(out sResponse, out sResponseMsg);
                // Replies come back in the order the commands were written, so lstResponse[i] is
                // the command this reply answers. Storing it here makes ThrowServerException
                // report that command rather than the last one written.
                _lastCommand = lstResponse[i];

                // The sender command's reply is checked first. A non-2xx reply aborts before any
                // recipient reply is read.
                if (i == 0 && sResponse[0] != '2')
                {
                    ThrowServerException(sResponse, sResponseMsg);
                    break;
                }


                if (sResponse[0] != '2' &&
                    i > 0 && i < lstResponse.Count - 1)
                {

                    // Index 0 is the sender command, so reply i belongs to recipients[i - 1]. The
                    // last index is the closing command and never maps to a recipient.
                    RecipientsFailed.Add(recipients[i - 1]);
                    if (!RaiseRcptToError(sResponseMsg, recipients[i - 1].Address))
                    {
                        ThrowServerException(sResponse, sResponseMsg);
                        break;
                    }

                }

                // Only the final reply must be 3xx. Every earlier reply is judged against 2xx
                // above.
                if (sResponse[0] != '3' &&
                    i == lstResponse.Count - 1)
                    ThrowServerException(sResponse, sResponseMsg);

            }

        }


		/// <summary>
		/// Reset current SMTP session
		/// </summary>
		public void Reset()
		{
			string sResponse;
			string sResponseMsg;

            _lastCommand = hdrvvqk.zowyhdpz(30445);
            SendCommand();
            GetResponse(out sResponse, out sResponseMsg);

            if (sResponse[0] != '2')
                ThrowServerException(sResponse, sResponseMsg);

            // Counts only successful resets, since a non-2xx reply throws first. On every third
            // one the counter returns to 0 and _sessionState.Clear() is called: resets 1 and 2 skip
            // it, reset 3 runs it.
            _resetCount++;
            if (_resetCount > 2)
            {
                _resetCount = 0;
                _sessionState.Clear();
            }


		}


		/// <summary>
		/// Quit current SMTP session
		/// </summary>
		public void Quit()
		{
            int orgTimeout = Timeout;
            // Every failure in this exchange is swallowed, including a non-2xx reply. Quit
            // therefore reports no error from it and always reaches Close.
            try
            {
                string sResponse,sResponseMsg;

                _lastCommand = hdrvvqk.zowyhdpz(30623);
                SendCommand();
                RaiseQuit();

                // Shortened only for reading the reply, after the command is written and RaiseQuit
                // has run. The finally block restores the caller's value before closing.
                Timeout = 10;
                GetResponse(out sResponse, out sResponseMsg);

                if (sResponse[0] != '2')
                    ThrowServerException(sResponse, sResponseMsg);

            }
            catch 
            {
            }
            finally
            {
                Timeout = orgTimeout;
                Close();
            }
		}
		
		/// <summary>
		/// Sends a raw command to SMTP server. 
		/// </summary>
		/// <param name="command">A raw command to send to the SMTP server</param>
		public void SendRawCommand(string command)
		{
            // Only writes the command. The reply stays unread until ReadRawResponse is called. A
            // null command throws NullReferenceException at Trim.
            _lastCommand = string.Format(hdrvvqk.zowyhdpz(30709), command.Trim());
			SendCommand();
		}
		
		/// <summary>
		/// Read raw response from SMTP server.
		/// </summary>
		/// <return>SMTP server response</return>
		public string[] ReadRawResponse()
		{
			string sResponse;
			string sResponseMsg;
			
			return GetResponse(out sResponse, out sResponseMsg);
		}

        internal bool RaiseBatchSendMail(object sender, SmtpServer server,SmtpMail mail, System.Exception error)
		{
			// Stays false when no handler is attached, so the batch continues.
			bool breakLoop = false;
            if (_onBatchSendMail != null)
            {
                SmtpClient client = sender as SmtpClient;
                // Conversation text, and the error message when present, are appended on every
                // call. Once the log size passes 1048576 (1024 × 1024), _sessionState.Begin() runs
                // before the handler.
                _sessionState.WriteRaw(client.SmtpConversation);
				if ( error != null )
                    _sessionState.WriteRaw(error.Message);

                // Limit the buffer size
                if (_sessionState.Length > 1048576)
                   _sessionState.Begin();
					 
				// To avoid thread-safe
                lock (this)
                {
                    // Handler exceptions are swallowed so one failing callback does not stop the
                    // batch. breakLoop keeps whatever value the handler set before failing.
                    try
                    {
                        _onBatchSendMail(sender, server, mail, error, ref breakLoop);
                    }
                    catch { ; }
                }
            }

			return breakLoop;
		}
		
		/// <summary>
		/// This method allows you to send multiple mails in the independent
		/// threads.
		/// </summary>
		/// <param name="maxThreads">maximum threads for sending mail</param>
		/// <param name="servers">smtp servers array</param>
		/// <param name="mails">mails array</param>
		/// <exception cref="ArgumentNullException">Not specifies any mail</exception>
        public void BatchSendMail(int maxThreads, SmtpServer[] servers, SmtpMail[] mails)
		{
			if( mails == null )
                throw new ArgumentNullException(hdrvvqk.zowyhdpz(29716));
				
			// Zero or negative thread counts fall back to a single thread. servers is passed on
			// without a null check.
			if( maxThreads <= 0 )
				maxThreads = 1;

            ParallelMailSender threadGroup = new ParallelMailSender(this, maxThreads, servers, mails);
            threadGroup.Start();
		}

        /// <summary>
		/// Begins an asynchronous operation to connect SMTP server.
		/// </summary>
		/// <param name="server">smtp server object</param>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginConnect(SmtpServer server, AsyncCallback callback, object state)
		{
            return SmtpClientAsyncResult.BeginConnect(this, server, callback, state);
		}

		/// <summary>
		/// Asynchronously connect SMTP server.
		/// </summary>
		/// <param name="asyncResult">The SmtpClientAsyncResult that stores state information for this asynchronous operation</param>
        public void EndConnect(SmtpClientAsyncResult asyncResult)
		{
            SmtpClientAsyncResult.EndSendMail(asyncResult, this);
		}

		/// <summary>
        /// Begins an asynchronous operation to send mail.
		/// </summary>
		/// <param name="server">smtp server object</param>
		/// <param name="mail">mail object</param>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginSendMail(SmtpServer server, SmtpMail mail, AsyncCallback callback, object state)
		{
            return SmtpClientAsyncResult.BeginSendMail(this, server, mail, callback, state);
		}

		/// <summary>
		/// Begins an asynchronous operation to send mail by first SMTP server of SmtpServer collection .
		/// </summary>
		/// <param name="mail">mail object</param>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginSendMail(SmtpMail mail, AsyncCallback callback, object state)
		{
            return SmtpClientAsyncResult.BeginSendMail(this, mail, callback, state);            
		}

		/// <summary>
		/// Asynchronously send mail.
		/// </summary>
        /// <param name="asyncResult">The SmtpClientAsyncResult that stores state information for this asynchronous operation</param>
        public void EndSendMail(SmtpClientAsyncResult asyncResult)
		{
            SmtpClientAsyncResult.EndSendMail(asyncResult, this);
		}

		/// <summary>
		/// Begins an asynchronous operation to send raw mail source data.
		/// </summary>
		/// <param name="server">smtp server object</param>
		/// <param name="mailData">RFC 821 message content</param>
		/// <param name="sender">MAIL command(Mail Sender Address)</param>
        /// <param name="recipients">RCPT command（Mail receiver address collection）</param>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginSendRawMail(SmtpServer server, byte[] mailData, MailAddress sender, AddressCollection recipients, AsyncCallback callback, object state)
		{
            return SmtpClientAsyncResult.BeginSendRawMail(this, server, mailData, sender, recipients, callback, state);
		}

		/// <summary>
		/// Begins an asynchronous operation to send raw mail source data by first smtp server of SmtpServer collection.
		/// </summary>
		/// <param name="mailData">RFC 821 message content</param>
		/// <param name="sender">MAIL command(Mail Sender Address)</param>
        /// <param name="recipients">RCPT command（Mail receiver address collection）</param>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginSendRawMail(byte[] mailData, MailAddress sender, AddressCollection recipients, AsyncCallback callback, object state)
		{
			return SmtpClientAsyncResult.BeginSendRawMail(this, mailData, sender, recipients, callback, state);
		}

		/// <summary>
		/// Asynchronously send raw mail source data.
		/// </summary>
        /// <param name="asyncResult">The SmtpClientAsyncResult that stores state information for this asynchronous operation</param>
        public void EndSendRawMail(SmtpClientAsyncResult asyncResult)
		{	
            SmtpClientAsyncResult.EndSendRawMail(asyncResult, this);
		}

		/// <summary>
        /// Begins an asynchronous operation to test recipient collection by EHLO or HELO command.
		/// </summary>
		/// <param name="server">smtp server object</param>
		/// <param name="mail">mail object</param>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginTestRecipients(SmtpServer server, SmtpMail mail, AsyncCallback callback, object state)
        {
            return SmtpClientAsyncResult.BeginTestRecipients(this, server, mail, callback, state);
        }
        
		/// <summary>
        /// Asynchronously test recipient collection.
		/// </summary>
        /// <param name="asyncResult">The SmtpClientAsyncResult that stores state information for this asynchronous operation</param>
        public void EndTestRecipients(SmtpClientAsyncResult asyncResult)
		{
            SmtpClientAsyncResult.EndTestRecipients(asyncResult, this);
		}


		/// <summary>
		/// Begins an asynchronous operation to Quit SMTP session.
		/// </summary>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginQuit(AsyncCallback callback, object state)
		{
            return SmtpClientAsyncResult.BeginQuit(this, callback, state);
		}

		/// <summary>
		/// Asynchronously Quit SMTP session.
		/// </summary>
		/// <param name="asyncResult">The SmtpClientAsyncResult that stores state information for this asynchronous operation</param>
        public void EndQuit(SmtpClientAsyncResult asyncResult)
		{
            SmtpClientAsyncResult.EndQuit(asyncResult, this);
		}


		/// <summary>
		/// Begins an asynchronous operation to Reset SMTP session.
		/// </summary>
		/// <param name="callback">The AsyncCallback delegate that is executed when Begin... completes. Pass a null reference (Nothing in Visual Basic) if you do not want to be notified.</param>
		/// <param name="state">A user-defined object that qualifies or contains information about an asynchronous operation. </param>
		/// <return>A IAsyncResult object that references the posted action.</return>
        public SmtpClientAsyncResult BeginReset(AsyncCallback callback, object state)
		{
            return SmtpClientAsyncResult.BeginReset(this, callback, state);
		}

		/// <summary>
		/// Asynchronously Reset SMTP session
		/// </summary>
		/// <param name="asyncResult">The SmtpClientAsyncResult that stores state information for this asynchronous operation</param>
        public void EndReset(SmtpClientAsyncResult asyncResult)
		{
            SmtpClientAsyncResult.EndReset(asyncResult, this);
		}

		/// <summary>
		/// Sends a mail to mail queue for background sending.
		/// A Windows service EASendMailService is responsible for mail sending. 
		/// </summary>
		/// <param name="instance">The instance is the queue instance name.  EASendMailService service is able to monitor multiple instances. If you specify an instance name, the service only send the mail in the specified instance, and it used to speed up the mail sending because multiple processes are able to used to sending mails. You can specify instance name by change EASendMailService registry</param>
		/// <param name="server">smtp server object</param>
		/// <param name="mail">mail object</param>
        public void SendMailToQueueEx(string instance, SmtpServer server, SmtpMail mail)
		{
			MailQueueClient.SendToLocalQueue(this, server, mail, instance);
		}

		/// <summary>
		/// Sends a mail to mail queue for background sending.
		/// A Windows service EASendMailService is responsible for mail sending. 
		/// </summary>
		/// <param name="server">smtp server object</param>
		/// <param name="mail">mail object</param>
        public void SendMailToQueue(SmtpServer server, SmtpMail mail)
		{
			MailQueueClient.SendToLocalQueue(this, server, mail, "");
		}

		/// <summary>
		/// Cancel Mail Job in Queue
		/// </summary>
		/// <param name="messageId">Mail MessageID</param>
		/// <param name="instance">Queue Instance name</param>
        public void CancelMailInQueue(string messageId, string instance)
		{
			MailQueueClient.CancelMail(messageId, instance);
		}

        /// <summary>
        /// Send mail to remote mail queue for background sending.
        /// </summary>
        /// <param name="url">the url of the remote queue</param>
        /// <param name="user">the user name to access the service</param>
        /// <param name="password">the password to access the service</param>
        public void PostToRemoteQueue(SmtpServer server, SmtpMail mail, string instance, string url, string user, string password)
        {
            MailQueueClient.PostToRemoteQueue(this, server, mail, instance, url, user, password);
        }

		private void ValidateServer(SmtpServer server,bool smtpOnly)
		{
			// A null server skips every check, including the ESMTP requirement.
			if( server == null )
				return;
			if( smtpOnly )
			{
				// With smtpOnly set, any protocol other than ESMTP is refused before
				// server.Validate runs.
				if (server.Protocol != ServerProtocol.SMTP)
					throw new System.NotSupportedException(hdrvvqk.zowyhdpz(29726));
			}
			
			server.Validate();
		}

        private void OpenConnection(SmtpServer server, SmtpMail mail)
		{
			
			// Per-connection state is cleared before connecting, so a previous session's SSL flag
			// and rejected recipients do not carry over.
			IsSSLConnection = false;
			RecipientsFailed.Clear();

            // With no usable host name, the target comes from the first recipient's address via
            // QueryMXServers, so at least one recipient is required.
            if ((server == null || string.IsNullOrEmpty(server.Server)) && mail != null)
            {
                if (mail.Recipients.Count == 0)
                    throw new System.Exception(hdrvvqk.zowyhdpz(29797));
                _transport = SmtpConnector.ConnectServers(this, QueryMXServers(server, mail.Recipients[0].Address));
            }
			else
			     _transport = SmtpConnector.ConnectServer(this, server);
		}

		private void OpenServerConnection(SmtpServer server)
		{
			IsSSLConnection = false;
			RecipientsFailed.Clear();
			_transport = SmtpConnector.ConnectServer(this, server);
		}

        private void OpenConnectionForRecipient(SmtpServer server,string recipient)
		{
			IsSSLConnection = false;
			RecipientsFailed.Clear();

			if ( server == null || string.IsNullOrEmpty(server.Server))
			{
				// A missing host name needs a recipient address to derive the target from; null or
				// empty throws.
				if (string.IsNullOrEmpty(recipient))
					throw new System.Exception(hdrvvqk.zowyhdpz(29767));

				_transport = SmtpConnector.ConnectServers(this, QueryMXServers(server, recipient));
			}
			else
				_transport = SmtpConnector.ConnectServer(this, server);
		}
		
		private void ReadPositiveResponse()
		{
			string sResponse,sResponseMsg;
			GetResponse(out sResponse, out sResponseMsg);
            if (sResponse[0] != '2')
				ThrowServerException(sResponse,sResponseMsg);
		}

        private void ThrowServerException(string response,string responseMsg)
        {
            // PreviousCommand takes _lastCommand, so each command must be stored there before it is
            // written for the exception to name the right one.
            throw new SmtpServerException(response, responseMsg) { PreviousCommand = _lastCommand, SmtpConversation = _sessionState.GetText() };            
        }

		/// <summary>
		/// Returns false only when EHLO is off, User and Password are not both non-empty, no
		/// delivery notification is requested, PIPELINING is off and UseDefaultCredentials is
		/// false. A null server always yields true. With EHLO off, User and Password must be
		/// non-null.
		/// </summary>
		private bool RequiresEhlo()
		{
			SmtpServer server = CurrentSmtpServer;
			if (server == null)
				return true;
			
			if (!server.EHLO)
			{
				if (server.User.Length > 0 && server.Password.Length > 0)
                        return true;

				if (server.DeliveryNotification == DeliveryNotificationOptions.None)
				{
					if (!server.PIPELINING)
						return server.UseDefaultCredentials;
				}
			}
			return true;
		}

        /// <summary>
        /// Specify the available SSL protocol when connecting to SSL port
        /// </summary>
        public SslProtocols EnabledSslProtocols
        {
            get { return _sslProtocols; }
            set { _sslProtocols = value; }
        }

        /// <summary>
        /// If you use SmtpClient.EnabledSslProtocols to specify the open
        /// security layer protocols, Use the LastUsedSslProtocol to
        /// determine the SSL Protocol which is actually used to communicate with Smtp server
        /// </summary>
        public SslProtocols LastUsedSslProtocol
        {
            get { return _lastUsedSslProtocol; }
            internal set { _lastUsedSslProtocol = value; }
        }

		private void StartSslLayer()
		{
            RaiseSecuring();

			// EnabledSslProtocols is passed as its integer flag value. IsSSLConnection is set
			// before RaiseSecured runs.
			_transport.StartTls(NativeSSLMode,(int)_sslProtocols);
			IsSSLConnection = true;

            if (NativeSSLMode)
            {
                // In native mode no stream is handed on. Otherwise the stream is cast with as,
                // which gives null if it is not an SslStream.
                RaiseSecured(null);
            }
            else
            {
                RaiseSecured(_transport.BaseStream as SslStream);
            }
		}

		private void ConnectDirectSsl()
		{
			// The secure layer starts before the greeting is read, so ConnectPlain reads the
			// greeting and everything after it over SSL.
			StartSslLayer();
			ConnectPlain();
		}
		
		private void ConnectStartTls()
		{
			string sResponse = "";
			ReadPositiveResponse();
			SendEHLO(true);

            // _supportsStartTls is set only by ParseEhloResponse when the matching capability line is
            // listed. Without it this mode throws instead of continuing.
            if (!_supportsStartTls)
                ThrowServerException(hdrvvqk.zowyhdpz(29863), hdrvvqk.zowyhdpz(29859));

			_lastCommand = hdrvvqk.zowyhdpz(29949);
			SendCommand();
				
			string sResponseMsg;

			GetResponse(out sResponse,out sResponseMsg);

			if (sResponse[0] == '2' )	{
				StartSslLayer();
				SendEHLO(true);
			}
			else
				ThrowServerException(sResponse,sResponseMsg);
			
			Authenticate();
		}
		
		private void ConnectTryTls()
		{
			string sResponse = "";
			ReadPositiveResponse();
			
			// SendHELO runs only when SendEHLO reports false.
			if (!SendEHLO(false))
				SendHELO();

			// Unlike ConnectStartTls, a missing capability or a non-2xx reply leaves the session
			// on the plain link without raising an error.
			if ( _supportsStartTls == true)	{
				
				_lastCommand = hdrvvqk.zowyhdpz(29922);
				SendCommand();
				
				string sResponseMsg;

				GetResponse(out sResponse,out sResponseMsg);

				if (sResponse[0] == '2'  )	{
					StartSslLayer();
					SendEHLO(true);
				}
			}

			Authenticate();
		}
		
		private void ConnectPlain()
		
		{
			ReadPositiveResponse();

			if (!SendEHLO(false))
				SendHELO();
			
			Authenticate();
		}
		
		private void NegotiateConnection()
		{
			// CurrentSmtpServer is dereferenced without a check, so it must be set before
			// negotiation.
			SmtpServer server = CurrentSmtpServer;

			switch( server.ConnectType )	{
				case SmtpConnectType.ConnectDirectSSL:
						ConnectDirectSsl();
						break;
				case SmtpConnectType.ConnectSSLAuto:
                        // Ports 25, 587 and 2525 upgrade a plain link; any other port, for example
                        // 465, gets SSL from the first byte.
                        if (server.Port == 25 || server.Port == 587 || server.Port == 2525 )
                            ConnectStartTls();
                        else
                            ConnectDirectSsl();
						break;
                case SmtpConnectType.ConnectSTARTTLS:
                        ConnectStartTls();
						break;
				case SmtpConnectType.ConnectTryTLS:
						ConnectTryTls();
						break;
				default:
						ConnectPlain();
						break;
			}
		}
		
		private void ParseEhloResponse(IEnumerable<string> lines)
		{
            foreach (string response in lines)
            {
                // Each line is split at its first character from the separator set. Lines
                // containing none of them are skipped.
                int nPos = response.IndexOfAny(hdrvvqk.zowyhdpz(30173).ToCharArray());
                if ( nPos == -1 )
                    continue;
                string sItem = response.Substring(nPos + 1).Trim();

                // Keywords match case-insensitively as prefixes of the item, and the first
                // matching branch wins. Flags are only ever set to true here, never cleared. For
                // the last keyword, the text after it is stored upper-cased and the keyword itself
                // is dropped.
                if (string.Compare(sItem, 0, hdrvvqk.zowyhdpz(30082), 0, hdrvvqk.zowyhdpz(30082).Length, true) == 0)
                {
                    _supportsStartTls = true;
                }
                else if (string.Compare(sItem, 0, hdrvvqk.zowyhdpz(26867), 0, hdrvvqk.zowyhdpz(26867).Length, true) == 0)
                    zblcvitq = true;
                else if (string.Compare(sItem, 0, hdrvvqk.zowyhdpz(26872), 0, hdrvvqk.zowyhdpz(26872).Length, true) == 0)
                    zblcvitr = true;
                else if (string.Compare(sItem, 0, hdrvvqk.zowyhdpz(26988), 0, hdrvvqk.zowyhdpz(26988).Length, true) == 0)
                    _authMethods = sItem.Substring(hdrvvqk.zowyhdpz(26988).Length).ToUpper();

            }
		}

    }
}
