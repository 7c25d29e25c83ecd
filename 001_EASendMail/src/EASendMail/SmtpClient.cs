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
            add { zblcvisr += value; }
            remove { zblcvisr -= value; }
        }

        /// <summary>
        /// Event for quiting SMTP protocol
        /// </summary>
        public event OnQuitEventHandler OnQuit
        {
            add { zblcviss += value; }
            remove { zblcviss -= value; }
        }

        /// <summary>
        /// Event for sending data error during RCPT TO
        /// </summary>
        public event OnRcptToErrorEventHandler OnRcptToError
        {
            add { zblcvist += value; }
            remove { zblcvist -= value; }
        }

        /// <summary>
        /// Event for batch sending email
        /// </summary>
        public event OnBatchSendMailEventHandler OnBatchSendMail
        {
            add { zblcvisu += value; }
            remove { zblcvisu -= value; }
        }

        /// <summary>
        /// Every Raise method follows one rule: if a handler sets cancel, the client is closed
        /// first and then SmtpTerminatedException is thrown, so the session cannot be reused
        /// afterwards.
        /// </summary>
        internal void RaiseConnected()
        {
            bool cancel = false;

            if (zblcvisj == null)
            {
                return;
            }

            zblcvisj(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        internal void RaiseSendCommand(string command)
        {
            // zdawctfk is called before the handler check, so it runs even when no handler is
            // attached.
            ztnncsge.zdawctfk(command);
            bool cancel = false;

            if (zblcvisk == null)
            {
                return;
            }

            // False marks a protocol command; RaiseSendData passes true for message data on the
            // same event.
            zblcvisk(this, Encoding.UTF8.GetBytes(command), false, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }

        }


        internal void RaiseSendData(byte[] buf, int offset, int size)
        {
            if (zblcvisk == null)
            {
                return;
            }

            bool cancel = false;
            // The handler receives its own copy of exactly size bytes from offset, so it never
            // sees the rest of the caller's buffer.
            byte[] outBuf = new byte[size];
            Buffer.BlockCopy(buf, offset, outBuf, 0, outBuf.Length);
            zblcvisk(this, outBuf, true, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }

        }

        private void RaiseReceiveResponse(string[] buffers)
        {
            // As with commands, zdawctfm is called whether or not a handler is attached; the reply
            // lines are then joined without separators and passed as UTF-8 bytes.
            ztnncsge.zdawctfm(buffers);
            bool cancel = false;

            if (zblcvisl == null)
            {
                return;
            }

            zblcvisl(this, Encoding.UTF8.GetBytes(String.Join("", buffers)), ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        internal void RaiseIdle()
        {
            bool cancel = false;

            if (zblcvism == null)
            {
                return;
            }

            zblcvism(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        internal void RaiseAuthorized()
        {
            bool cancel = false;

            if (zblcviso == null)
            {
                return;
            }

            zblcviso(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        private void RaiseSecuring()
        {
            bool cancel = false;

            if (zblcvisp == null)
            {
                return;
            }

            zblcvisp(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        private void RaiseSecured(SslStream sslStream)
        {
            bool cancel = false;

            if (zblcvisq == null)
            {
                return;
            }

            zblcvisq(this, sslStream, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        /// <summary>
        /// With no handler attached, a certificate is accepted only when the platform reported no
        /// policy errors; a handler's answer replaces that check entirely.
        /// </summary>
        internal bool RaiseValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (zblcvisr == null)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }
            return zblcvisr(this, sender, certificate, chain, sslPolicyErrors);
        }

        internal void RaiseSendingDataStream(int sent, int total)
        {
            bool cancel = false;
            if (zblcvisn == null)
            {
                return;
            }

            // Total is raised to match sent so a handler never sees progress above 100%, e.g. sent
            // 5000 with total 4096 is reported as 5000 of 5000.
            if (sent > total)
                total = sent;

            zblcvisn(this, sent, total, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        private void RaiseQuit()
        {
            bool cancel = false;
            if (zblcviss == null)
            {
                return;
            }

            zblcviss(this, ref cancel);

            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }
        }

        /// <summary>
        /// Returns whether sending goes on after a rejected recipient. RcptToErrorContinue is the
        /// default, and a handler may change it through the ref argument.
        /// </summary>
        private bool RaiseRcptToError(string mail, string recipient)
        {
            bool continueSend = RcptToErrorContinue;

            if (zblcvist == null)
            {
                return continueSend;
            }

            bool cancel = false;
            zblcvist(this, mail, recipient, ref continueSend, ref cancel);
            if (cancel)
            {
                Close();
                throw new SmtpTerminatedException();
            }

            return continueSend;
        }


        /// <summary>
        /// Handing over the connection: reading this property gives the caller the current object
        /// and clears the field, so a second read returns null until a new value is set.
        /// </summary>
        internal SmtpStream Transport
        {
            set
            {
                // Assigning a new connection first calls Close on any one still held, so the
                // client never keeps two at once; assigning null just releases the current one.
                if (zblcvitk != null)
                {
                    zblcvitk.Close();
                    zblcvitk = null;
                }

                zblcvitk = value;
            }
            // The getter transfers ownership: once read, the client no longer calls Close on
            // the returned object, and the caller must do so.
            get
            {
                SmtpStream h = zblcvitk;
                zblcvitk = null;
                return h;
            }
        }
    }
}
