/*
 * Routes SMTP session events to user-supplied handlers and holds the client's current connection.
 * The public events store their subscribers in private delegate fields, and the Raise methods
 * invoke those fields during the session. Most Raise methods share one pattern: with no handler
 * they return at once; otherwise they pass a cancel flag by reference, and if the handler sets it
 * they close the client and throw SmtpTerminatedException. Outgoing commands and incoming replies
 * are also written to the session state before any handler is checked. The Transport property
 * holds a single connection, closing the old one when a new one is assigned and handing it off
 * when read.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using EASendMail;
using System.Net.Security;
using System.Security.Authentication.ExtendedProtection;
using System.Collections.Concurrent;

namespace EASendMail
{
    public partial class SmtpClient : IDisposable
    {
        /// <summary>
        /// Event for verifying whether a validate a certificate or not when this client setup SSL/TLS connection.
        /// </summary>
        public event OnValidateServerCertificateEventHandler OnValidateServerCertificate
        {
            // Subscribing combines the handler into the private delegate field; the Raise methods
            // treat a null field as having no subscribers.
            add { _onValidateServerCertificate += value; }
            remove { _onValidateServerCertificate -= value; }
        }

        /// <summary>
        /// Event for quiting SMTP protocol
        /// </summary>
        public event OnQuitEventHandler OnQuit
        {
            add { _onQuit += value; }
            remove { _onQuit -= value; }
        }

        /// <summary>
        /// Event for sending data error during RCPT TO
        /// </summary>
        public event OnRcptToErrorEventHandler OnRcptToError
        {
            add { _onRcptToError += value; }
            remove { _onRcptToError -= value; }
        }

        /// <summary>
        /// Event for batch sending email
        /// </summary>
        public event OnBatchSendMailEventHandler OnBatchSendMail
        {
            add { _onBatchSendMail += value; }
            remove { _onBatchSendMail -= value; }
        }

        /// <summary>
        /// The cancel flag starts false on every call, so only the handler's own assignment through
        /// the ref parameter can stop the session.
        /// </summary>
        internal void RaiseConnected()
        {
            bool cancel = false;

            if (_onConnected == null)
            {
                return;
            }

            _onConnected(this, ref cancel);

            if (cancel)
            {
                // Close runs before the throw so the connection is released even if the caller
                // catches SmtpTerminatedException and carries on.
                Close();
                throw new SmtpTerminatedException();
            }
        }

        internal void RaiseSendCommand(string command)
        {
            // WriteClient is called before the handler check, so it runs even when no handler is
            // attached.
            _sessionState.WriteClient(command);
            bool cancel = false;

            if (_onSendCommand == null)
            {
                return;
            }

            // The command text is encoded as UTF-8 and sent with the flag false; RaiseSendData
            // passes true, so one handler can tell commands from message data.
            _onSendCommand(this, Encoding.UTF8.GetBytes(command), false, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }

        }


        /// <summary>
        /// Unlike RaiseSendCommand, nothing is written to the session state here; only the handler
        /// sees the message data.
        /// </summary>
        internal void RaiseSendData(byte[] buf, int offset, int size)
        {
            if (_onSendCommand == null)
            {
                return;
            }

            bool cancel = false;
            // The handler gets a fresh array holding just the sent slice. For example, offset 10
            // and size 5 give a 5-byte array with buf[10] through buf[14], so changes the handler
            // makes never reach the caller's buffer.
            byte[] outBuf = new byte[size];
            Buffer.BlockCopy(buf, offset, outBuf, 0, outBuf.Length);
            _onSendCommand(this, outBuf, true, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }

        }

        private void RaiseReceiveResponse(string[] buffers)
        {
            // As with commands, WriteServerLines is called whether or not a handler is attached; the reply
            // lines are then joined without separators and passed as UTF-8 bytes.
            _sessionState.WriteServerLines(buffers);
            bool cancel = false;

            if (_onReceiveResponse == null)
            {
                return;
            }

            _onReceiveResponse(this, Encoding.UTF8.GetBytes(String.Join("", buffers)), ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        internal void RaiseIdle()
        {
            bool cancel = false;

            if (_onIdle == null)
            {
                return;
            }

            _onIdle(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        internal void RaiseAuthorized()
        {
            bool cancel = false;

            if (_onAuthorized == null)
            {
                return;
            }

            _onAuthorized(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        private void RaiseSecuring()
        {
            bool cancel = false;

            if (_onSecuring == null)
            {
                return;
            }

            _onSecuring(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        private void RaiseSecured(SslStream sslStream)
        {
            bool cancel = false;

            if (_onSecured == null)
            {
                return;
            }

            _onSecured(this, sslStream, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        /// <summary>
        /// This method has no cancel flag. With no handler, a certificate is accepted only when
        /// there are no policy errors. With a handler, its return value alone decides, so it can
        /// accept or reject a certificate whatever the policy errors are.
        /// </summary>
        internal bool RaiseValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (_onValidateServerCertificate == null)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }
            return _onValidateServerCertificate(this, sender, certificate, chain, sslPolicyErrors);
        }

        internal void RaiseSendingDataStream(int sent, int total)
        {
            bool cancel = false;
            if (_onSendingDataStream == null)
            {
                return;
            }

            // The total is raised to match sent so the handler never sees progress above 100
            // percent; sent 1200 with total 1000 is reported as 1200 of 1200.
            if (sent > total)
                total = sent;

            _onSendingDataStream(this, sent, total, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        private void RaiseQuit()
        {
            bool cancel = false;
            if (_onQuit == null)
            {
                return;
            }

            _onQuit(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        /// <summary>
        /// The return value tells the caller whether to go on after a rejected recipient. It starts
        /// from RcptToErrorContinue, and a handler can override it through continueSend.
        /// </summary>
        private bool RaiseRcptToError(string mail, string recipient)
        {
            bool continueSend = RcptToErrorContinue;

            if (_onRcptToError == null)
            {
                return continueSend;
            }

            bool cancel = false;
            _onRcptToError(this, mail, recipient, ref continueSend, ref cancel);
            // Cancel takes precedence over continueSend: if the handler sets both, the session is
            // closed and the exception is thrown, so no value is returned.
            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }

            return continueSend;
        }


        internal SmtpStream Transport
        {
            set
            {
                // Assigning a new connection first calls Close on any one still held, so the
                // client never keeps two at once; assigning null just releases the current one.
                if (_transport != null)
                {
                    _transport.Close();
                    _transport = null;
                }

                _transport = value;
            }
            // The getter transfers ownership: once read, the client no longer calls Close on
            // the returned object, and the caller must do so.
            get
            {
                SmtpStream h = _transport;
                _transport = null;
                return h;
            }
        }
    }
}
