namespace EASendMail
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.IO.Compression;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Authentication;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// EASendMail smtp client class
    /// </summary>
    public partial class SmtpClient : IDisposable
    {
        private bool SendEHLO(bool throwOnError)
        {
            _lastCommand = String.Format(StringTable.Get(26961), CurrentSmtpServer.HeloDomain);

            SendCommand();

            string sCode;
            string sResp;
            string[] resps = GetResponse(out sCode, out sResp);

            if (sCode[0] != '2')
            {
                // Returns false only when neither the caller nor RequiresEhlo asks for an
                // exception. This lets the caller react without an exception.
                if (!throwOnError && !RequiresEhlo())
                {
                    return false;
                }

                ThrowException(sCode, sResp);
                return false;
            }

            // Parsed only after a 2xx reply, so a failed greeting leaves the parsed state
            // untouched.
            ParseEhloResponse(resps);

            return true;
        }

        private void SendHELO()
        {
            _lastCommand = String.Format(StringTable.Get(27067), CurrentSmtpServer.HeloDomain);
            
            SendCommand();

	        string sCode; string sResp;
	        GetResponse(out sCode,out sResp);

	        // Unlike SendEHLO, this has no non-throwing path, and the reply lines are not parsed
	        // here.
	        if(sCode[0] != '2')
	        {
                ThrowException(sCode, sResp);
	        }
        }

        private void CheckHeloResp(string sKey)
        {
            if (HeloRespContains(sKey))
            {
                return;
            }

            ThrowException(StringTable.Get(27134), String.Format(StringTable.Get(27115), sKey));
        }

        private bool HeloRespContains(string keyWord)
        {
            return _authMethods.IndexOf(keyWord) != -1;
        }

        private SmtpAuthType CheckHeloResp(SmtpServer server)
        {
            SmtpAuthType authType = SmtpAuthType.AuthLogin;

            // Default credentials force this mechanism, whatever else the server offers. The
            // server must list the keyword, or ThrowException is called.
            if (server.UseDefaultCredentials)
            {
                CheckHeloResp(StringTable.Get(28200));

                return SmtpAuthType.AuthNTLM;
            }            

            // The order of these checks is the order of preference when AuthAuto is set. The first
            // keyword found wins, so reordering changes the chosen method.
            if (HeloRespContains(StringTable.Get(28179)))
            {
                return SmtpAuthType.AuthLogin;
            }

            if (HeloRespContains(StringTable.Get(28189)))
            {
                return SmtpAuthType.AuthCRAM5;
            }

            if (HeloRespContains(StringTable.Get(28200)))
            {
                return SmtpAuthType.AuthNTLM;
            }

            if (HeloRespContains(StringTable.Get(28164)))
            {
                return SmtpAuthType.AuthPlain;
            }

            if (HeloRespContains(StringTable.Get(28174)))
            {
                return SmtpAuthType.AuthMSN;
            }

            if (HeloRespContains(StringTable.Get(28275)))
            {
                return SmtpAuthType.XOAUTH2;
            }

            ThrowException(StringTable.Get(28281), StringTable.Get(28261));

            // Reached only if ThrowException returns instead of throwing.
            return authType;
        }

        private AuthSession ReturnAuthSession(SmtpServer server)
        {
            SmtpAuthType authType = server.AuthType;

            if (authType == SmtpAuthType.AuthAuto)
            {
                authType = CheckHeloResp(server);
            }

            AuthSession authSession = null;

            switch (authType)
            {
                case SmtpAuthType.AuthLogin:
                    // Each branch checks its own keyword, so an explicitly configured method the
                    // server does not list is reported before any command is sent.
                    CheckHeloResp(StringTable.Get(28310));
                    authSession = new AuthSessionLogin();
                    break;
                case SmtpAuthType.AuthPlain:
                    CheckHeloResp(StringTable.Get(27889));
                    authSession = new AuthSessionPlain();
                    break;
                case SmtpAuthType.AuthCRAM5:
                    CheckHeloResp(StringTable.Get(27853));
                    authSession = new AuthSessionCram5();
                    break;
                case SmtpAuthType.XOAUTH2:
                    CheckHeloResp(StringTable.Get(27927));
                    authSession = new AuthSessionXOauth2();
                    break;
                case SmtpAuthType.AuthNTLM:
                    CheckHeloResp(StringTable.Get(27935));
                    authSession = new AuthSessionNTLM();
                    break;
                case SmtpAuthType.AuthMSN:
                    CheckHeloResp(StringTable.Get(27930));
                    authSession = new AuthSessionMsn();
                    break;
                default:
                    ThrowException(StringTable.Get(27910), StringTable.Get(27906));
                    break;
            }

            return authSession;
        }

        private void Authenticate()
        {
            String user, password;
            SmtpServer server = CurrentSmtpServer;

            // Authentication is skipped without error when no user is set, or when there is no
            // password and default credentials are off. With default credentials on, an empty
            // password is allowed.
            if (server.User.Length == 0 || (server.Password.Length == 0 && !server.UseDefaultCredentials))
            {
                return;
            }

            // An empty value here means there is nothing for the method checks to search.
            if (_authMethods.Length == 0)
            {
                ThrowException(StringTable.Get(27974), StringTable.Get(27970));
                return;
            }

            AuthSession authSession = ReturnAuthSession(server);

            try
            {
                user = server.User;
                password = server.Password;

                // With default credentials, the NTLM session gets empty user and password, so it
                // does not use the configured ones.
                if (server.UseDefaultCredentials && authSession is AuthSessionNTLM)
                {
                    user = "";
                    password = "";
                }

                _lastCommand = authSession.PostUser(user, password);

                SendCommand();

                while (true)
                {
                    string sCode; string sResp;

                    GetResponse(out sCode, out sResp);

                    // A 3xx reply means the server wants another step, which is answered from the
                    // session using the reply line. A 2xx reply ends the loop as authenticated.
                    // Anything else is passed to ThrowException.
                    if (sCode[0] != '3')
                    {                     
                        if (sCode[0] == '2')
                        {
                            RaiseAuthorized();
                            return;
                        }

                        ThrowException(sCode, sResp);
                    }
                    else
                    {
                        _lastCommand = authSession.PostPwd(sResp);
                        // send 334 base64 data command.
                        SendCommand();
                    }

                }
            }
            finally
            {
                // Runs whether the exchange succeeded or threw, so the session is always closed
                // once created.
                if (authSession != null)
                {
                    authSession.Close();
                }
            }
        }

        private string ReturnMailFrom(MailAddress sender)
        {
            string mailFrom = CurrentSmtpServer.MailFrom;

            // With no configured MailFrom, the sender address is used, plus sender.Additional when
            // present. A configured MailFrom never carries Additional.
            if (string.IsNullOrEmpty(mailFrom))
            {
                mailFrom = string.IsNullOrEmpty(sender.Additional)
                    ? string.Format(StringTable.Get(28153), sender.Address)
                    : string.Format(StringTable.Get(28147), sender.Address, sender.Additional);
            }
            else
            {
                // The configured value is trimmed of the table's characters, then passed through
                // the same format as the sender address.
                mailFrom = mailFrom.Trim(StringTable.Get(28131).ToCharArray());
                mailFrom = string.Format(StringTable.Get(28153), mailFrom);
            }

            return string.Format(StringTable.Get(28128), mailFrom);
        }

        private string ReturnRcptTo(MailAddress recipient, DeliveryNotificationOptions options)
        {
            string notify = ReturnNotifyParam(options);

            if (string.IsNullOrEmpty(notify))
            {
                return recipient.ToRcptToString();
            }

            // The recipient address fills two slots of the format.
            return string.Format(StringTable.Get(28098), recipient.Address, notify, recipient.Address);
        }

        private static string ReturnNotifyParam(DeliveryNotificationOptions options)
        {
            if (options == DeliveryNotificationOptions.None)
            {
                return "";
            }

            // Never wins over every other flag. Never combined with OnSuccess still yields only
            // the Never parameter.
            if ((options & DeliveryNotificationOptions.Never) == DeliveryNotificationOptions.Never)
            {
                return StringTable.Get(25103);
            }

            StringBuilder notify = new StringBuilder();

            if ((options & DeliveryNotificationOptions.OnSuccess) == DeliveryNotificationOptions.OnSuccess)
            {
                notify.Append(StringTable.Get(26586));
            }

            if ((options & DeliveryNotificationOptions.OnFailure) == DeliveryNotificationOptions.OnFailure)
            {
                notify.Append(StringTable.Get(26561));
            }

            if ((options & DeliveryNotificationOptions.Delay) == DeliveryNotificationOptions.Delay)
            {
                notify.Append(StringTable.Get(26568));
            }

            // Options that carry none of the three checked flags produce an empty string. The
            // caller then falls back to the plain recipient form.
            if (notify.Length == 0)
            {
                return "";
            }

            // Drops the final character of the joined pieces before formatting. For example, with
            // OnSuccess and OnFailure set, the two table pieces are joined and one trailing
            // character is cut.
            return string.Format(StringTable.Get(25649), notify.ToString(0, notify.Length - 1));
        }

        private SmtpServer[] QueryMXServers(SmtpServer template, string domain)
        {
            _sessionState.WriteVerbose(string.Format(StringTable.Get(26072), domain));

            // Uses the system resolver unless DnsServerIP names a DNS server.
            SmtpServer[] servers = string.IsNullOrEmpty(DnsServerIP)
                ? DnsQueryEx.QueryServers(domain)
                : DnsQueryEx.QueryServers(domain, DnsServerIP);

            if (template == null)
            {
                return servers;
            }

            // Each result is replaced, in the same array, by a copy of the template. Only host and
            // MX preference come from DNS, and every other setting comes from the template.
            for (int i = 0; i < servers.Length; i++)
            {
                string host = servers[i].Server;
                ushort preference = servers[i].MXPreference;

                SmtpServer server = template.Copy();
                server.Server = host;
                server.MXPreference = preference;

                servers[i] = server;
            }

            return servers;
        }

        private void CheckConnected()
        {
            if (_transport == null)
            {
                // Every command and response goes through this check, so using the client before
                // connecting, or after Close, throws a SocketException.
                throw new SocketException((int)SocketError.NotConnected);
            }
        }

        private void SendCommand()
        {
            CheckConnected();

            RaiseSendCommand(_lastCommand);
            _transport.WriteString(_lastCommand);
        }

        private string[] GetResponse(out string sCode, out string sResp)
        {
            CheckConnected();

            string[] lines = _transport.ReadResponse();
            RaiseReceiveResponse(lines);

            // Assumes ReadResponse returns at least one line.
            string lastLine = lines[lines.Length - 1];
            int pos = lastLine.IndexOf(' ');

            // The code is the last line up to its first space, or the whole trimmed line if there
            // is no space. For example, "250 OK" gives "250". Only the last line of a multi-line
            // reply decides the code.
            sCode = (pos == -1) ? lastLine.Trim() : lastLine.Substring(0, pos).Trim();
            // An empty code is replaced by a table value. Callers index sCode[0], which would
            // throw on an empty string.
            if (sCode.Length == 0)
            {
                sCode = StringTable.Get(6680);
            }

            sResp = lastLine;
            return lines;
        }

        /// <summary>
        /// Close connection with SMTP server immediately
        /// </summary>
        public void Close()
        {
            // Drops only the connection. The object is not marked disposed, so it can connect
            // again.
            if (_transport != null)
            {
                _transport.Dispose();
                _transport = null;
            }
        }

        /// <summary>
        /// Destructor. Calls Dispose.
        /// </summary>
        ~SmtpClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Free and clear SmtpClient object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Called after cleanup, so the finalizer does not run a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Free and clear SmtpClient object
        /// </summary>
        /// <param name="disposing">bool value indicate if dispose called</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, and the finalizer after an explicit Dispose,
            // do nothing.
            if (!_disposed)
            {

                // Managed members are released only on an explicit Dispose. The finalizer path
                // leaves them alone.
                if (disposing)
                {
                    if (_transport != null)
                    {
                        _transport.Dispose();
                        _transport = null;
                    }

                    if (Tag != null)
                    {
                        Tag = null;
                    }

                    _sessionState.Clear();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Connect to smtp server with specified smtp server server and port asynchronously
        /// </summary>
        /// <param name="server">SmtpServer object to connect</param>
        /// <exception cref="InvalidSmtpServerException">invalid smtp server exception</exception>
        /// <exception cref="TimeoutException">time out</exception>
        public async Task ConnectAsync(SmtpServer server)
        {
            // Runs the blocking Connect on a thread-pool thread. Its exceptions are raised at the
            // await. There is no cancellation, so the wait ends only when Connect returns or
            // throws.
            await Task.Run(() =>
            {
                Connect(server);
            });
        }

        /// <summary>
        /// Send email in synchronized mode asynchronously with specified smtp server object and SmtpMail object
        /// </summary>
        /// <param name="server">SmtpServer object to send email thought</param>
        /// <param name="mail">SmtpMail object to send</param>
        /// <exception cref="InvalidSmtpServerException">invalid smtp server exception</exception>
        /// <exception cref="TimeoutException">time out</exception>
        /// <exception cref="ServerException">invalid server response exception</exception>
        /// <exception cref="FileNotFoundException">attachment file not found exception</exception>
        /// <exception cref="ProtocolViolationException">unable to retrieve email address from SmtpMail.From value</exception>
        public async Task SendMailAsync(SmtpServer server, SmtpMail mail)
        {
            // Like the other async methods below, this wraps the blocking call on the thread pool
            // with the same exceptions and no cancellation.
            await Task.Run(() =>
            {
                SendMail(server, mail);
            });
        }

        /// <summary>
        /// Save email to draft folder of IMAP account in synchronized mode asynchronously with specified server object and SmtpMail object
        /// </summary>
        /// <param name="server">IMAP account to save email thought to draft folder</param>
        /// <param name="mail">SmtpMail object to save as draft</param>
        /// <exception cref="InvalidSmtpServerException">invalid smtp server exception</exception>
        /// <exception cref="TimeoutException">time out</exception>
        /// <exception cref="ServerException">invalid server response exception</exception>
        /// <exception cref="FileNotFoundException">attachment file not found exception</exception>
        /// <exception cref="ProtocolViolationException">unable to retrieve email address from SmtpMail.From value</exception>
        public async Task SaveAsDraftAsync(SmtpServer server, SmtpMail mail)
        {
            await Task.Run(() =>
            {
                SaveAsDraft(server, mail);
            });
        }

        /// <summary>
        /// Send email with unencrypted TCP-based connection on port 25 in synchronized mode asynchronously SmtpMail object
        /// </summary>
        /// <param name="mail">SmtpMail object to send</param>
        /// <exception cref="InvalidSmtpServerException">invalid smtp server exception</exception>
        /// <exception cref="TimeoutException">time out</exception>
        /// <exception cref="ServerException">invalid server response exception</exception>
        /// <exception cref="FileNotFoundException">attachment file not found exception</exception>
        /// <exception cref="ProtocolViolationException">unable to retrieve email address from SmtpMail.From value</exception>
        public async Task SendMailAsync(SmtpMail mail)
        {
            await Task.Run(() =>
            {
                SendMail(mail);
            });
        }
        
        /// <summary>
        /// Send raw email with specified smtp server object, mail data, and recipients asynchronously
        /// </summary>
        /// <param name="server">SmtpServer server</param>
        /// <param name="mailData">byte array of mail raw data</param>
        /// <param name="sender">Mail sender email address</param>
        /// <param name="recipients">Recipients email address in addresscollection</param>
        /// <exception cref="InvalidSmtpServerException">invalid smtp server exception</exception>
        /// <exception cref="ServerException">invalid server response exception</exception>
        /// <exception cref="TimeoutException">time out</exception>
        /// <exception cref="UnauthorizedAccessException">thrown when unauthorized to access this server.</exception>
        public async Task SendRawMailAsync(SmtpServer server, byte[] mailData, MailAddress sender, AddressCollection recipients)
        {
            await Task.Run(() =>
            {
                SendRawMail(server, mailData, sender, recipients);
            });            
        }

        /// <summary>
        /// Send raw email with specified mail data, sender and recipients on port 25 without encryption asynchronously
        /// </summary>
        /// <param name="mailData">byte array of mail raw data</param>
        /// <param name="sender">Mail sender email address</param>
        /// <param name="recipients">Recipients email address in addresscollection</param>
        /// <exception cref="InvalidSmtpServerException">invalid smtp server exception</exception>
        /// <exception cref="ServerException">invalid server response exception</exception>
        /// <exception cref="TimeoutException">time out</exception>
        /// <exception cref="UnauthorizedAccessException">thrown when unauthorized to access this server.</exception>
        public async Task SendRawMailAsync(byte[] mailData, MailAddress sender, AddressCollection recipients)
        {
            await Task.Run(() =>
            {
                SendRawMail(mailData, sender, recipients);
            });
        }

        /// <summary>
        /// Test recipients of smtp server asynchronously
        /// </summary>
        /// <param name="server">SmtpServer object to send email thought</param>
        /// <param name="mail">Mail object to test</param>
        /// <exception cref="ServerException">invalid server response exception</exception>
        /// <exception cref="ProtocolViolationException">unable to retrieve email address from SmtpMail.From value</exception>
        public async Task TestRecipientsAsync(SmtpServer server, SmtpMail mail)
        {
            await Task.Run(() =>
            {
                TestRecipients(server, mail);
            });
        }
    }
}
