using System;
using System.Net.Sockets;
using System.Security;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Principal;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace EASendMail
{
	/// <summary>
	/// SMTP component makes you quickly develop SMTP client programs to send email to recipient via SMTP protocol
	/// </summary>
	public partial class SmtpClient : IDisposable
	{
		/// <summary>
		/// OnSecured event fires after SSL tunnel is created. 
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="stream">SslStream object</param>
		/// <param name="cancel">A boolean value to cancel SMTP client connection. If you set it as true, SMTP component will cancel the connection and throw an exception.</param>
		public delegate void OnSecuredEventHandler(Object sender, SslStream stream, ref bool cancel);

		/// <summary>
		/// OnReceiveResponse event fires after response from SMTP server received by component.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="data">SMTP response. It is a byte array.</param>
		/// <param name="cancel">You can save the SMTP response to file or others at here.</param>
		public delegate void OnReceiveResponseEventHandler(Object sender, Byte[] data, ref bool cancel);

		/// <summary>
		/// OnSendCommand event fires before the component sends a SMTP command to server.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="data">SMTP command. It is a byte array.</param>
		/// <param name="isDataStream">Indicate the command will send an Email data stream otherwise not.</param>
		/// <param name="cancel">You can save the data to somewhere at here.</param>
		public delegate void OnSendCommandEventHandler(Object sender, Byte[] data, bool isDataStream, ref bool cancel);

		/// <summary>
		/// OnValidateServerCertificate event fires after SMTP client established a SSL connection to SMTP server.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="sslStream">SslStream object is passed as the sender</param>
		/// <param name="certificate">X509Certificate of server</param>
		/// <param name="chain">X509Chain</param>
		/// <param name="sslPolicyErrors">SslPolicyErrors</param>
		/// <returns>If validated successfully, return true. It would throw an exception otherwise.</returns>
		public delegate bool OnValidateServerCertificateEventHandler(object sender, object sslStream,
													 X509Certificate certificate, X509Chain chain,
													 SslPolicyErrors sslPolicyErrors);

		/// <summary>
		/// OnSendingDataStream event fires after Email data is transfered to server successfully.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="sent">Amount of bytes the component has sent</param>
		/// <param name="total">Total bytes of the data</param>
		/// <param name="cancel">A boolean value to cancel SMTP client to send email. If you set it as true, SMTP component will cancel this sending.</param>
		public delegate void OnSendingDataStreamEventHandler(object sender, int sent, int total, ref bool cancel);

		/// <summary>
		/// OnRcptToError event fires on not all of recipients accepted by SMTP server.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="error">SMTP error message of "RCPT TO" for current recipient</param>
		/// <param name="rcpt">Invalid recipient email address</param>
		/// <param name="sendnext">A boolean value to cancel sending mail to valid recipients. If you set it as true, SMTP component will not send email to any recipients. </param>
		/// <param name="cancel">A boolean value to cancel SMTP client to send email. If you set it as true, SMTP component will cancel this sending.</param>
		public delegate void OnRcptToErrorEventHandler(object sender, string error, string rcpt, ref bool sendnext, ref bool cancel);

		/// <summary>
		/// OnQuit event fires when SMTP component is sending quit command.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="cancel">A boolean value to cancel SMTP client to quit. If you set it as true, SMTP component will not send QUIT command.</param>
		public delegate void OnQuitEventHandler(Object sender, ref bool cancel);

		/// <summary>
		/// OnConnected event fires when SMTP component just connected to SMTP server.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="cancel">A boolean value to cancel SMTP client operation. If you set it as true, SMTP client will disconnect from SMTP server.</param>
		public delegate void OnConnectedEventHandler(Object sender, ref bool cancel);

		/// <summary>
		/// OnAuthorized event fires when something wrong with authorization.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="cancel">A boolean value to cancel SMTP client operation. If you set it as true, SMTP client will disconnect from SMTP server.</param>
		public delegate void OnAuthorizedEventHandler(Object sender, ref bool cancel);

		/// <summary>
		/// OnSecuring event fires before execute STARTTLS or NTLM authentication with Negotiate
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="cancel">A boolean value to cancel SMTP client operation. If you set it as true, SMTP client will disconnect from SMTP server.</param>
		public delegate void OnSecuringEventHandler(Object sender, ref bool cancel);

		/// <summary>
		/// OnBatchSendMail event fires when using SendMail(SmtpServer, MailAddress[], MailAddress[], Mail[])
		/// to send multiple emails with one SMTP connection. You are able to change the details of delivering
		/// parameters and continue or cancel next email delivery
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="server">Current SMTP server information</param>
		/// <param name="mail">Current Email</param>
		/// <param name="ep">Exception if failed to send. If it is null, it's said the current email was sent successfully.</param>
		/// <param name="cancel">A boolean value to cancel SMTP client operation. If you set it as true, SMTP client will disconnect from SMTP server.</param>
		public delegate void OnBatchSendMailEventHandler(object sender, SmtpServer server, SmtpMail mail, Exception ep, ref bool cancel);

		/// <summary>
		/// OnIdle event fires when component is waiting the response from server.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="cancel">A boolean value to cancel SMTP client operation. If you set it as true, SMTP client will disconnect from SMTP server.</param>
		public delegate void OnIdleEventHandler(Object sender, ref bool cancel);


        /// <summary>
        /// This method sends a sending command to the SMTP server and receives response from the SMTP server.
        /// Use it very carefully unless you understand SMTP commands completly.
        /// </summary>
        /// <param name="cmdLine">SMTP command you want to send to SMTP server</param>
        public async Task SendRawCommandTaskAsync(string cmdLine)
        {
            // Task is built cold rather than by Task.Run, so nothing runs until Start below;
            // constructing it alone would leave the await pending forever.
            Task t = new Task(() =>
            {
                // SendRawCommand blocks the pool thread for the whole send and receive of the
                // server reply; the caller's thread is freed, but a worker thread is still held
                // until the server answers.
                SendRawCommand(cmdLine);
            });

            // Start queues the task on the current TaskScheduler, not necessarily the thread pool;
            // called from a context whose scheduler is a UI scheduler, the blocking send would run
            // on that thread.
            t.Start();
            // Awaiting resumes on the captured synchronization context, so code after this method
            // in a UI app continues on the UI thread once the reply has arrived.
            await t;
        }

    }


}
