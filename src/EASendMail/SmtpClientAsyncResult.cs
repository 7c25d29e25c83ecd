using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace EASendMail
{
	/// <summary>
	/// The IAsyncResult of the SmtpClient Begin... calls: the synchronous call runs on a pool
	/// thread; End... waits for it and throws the exception it ended with.
	/// </summary>
	public class SmtpClientAsyncResult : IAsyncResult
	{
		private readonly AsyncCallback _callback;
		private readonly object _state;
		private readonly ManualResetEvent _done = new ManualResetEvent(false);
		private volatile bool _completed;
		private Exception _error;

		private SmtpClientAsyncResult(Action call, AsyncCallback callback, object state)
		{
			_callback = callback;
			_state = state;
			// The work is queued from the constructor, so every Begin call returns before the SMTP
			// call starts. This is why CompletedSynchronously can always be false.
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					call();
				}
				catch (Exception ep)
				{
					// The exception is only stored here. End rethrows it through
					// ExceptionDispatchInfo, which keeps the original stack trace.
					_error = ep;
				}
				// Both flags are set before the callback runs. A callback that calls End or checks
				// IsCompleted therefore sees the call as finished and does not block.
				_completed = true;
				_done.Set();
				// The callback runs on the pool thread, not on the thread that called Begin.
				if (_callback != null)
					_callback(this);
			});
		}

		public object AsyncState
		{
			get { return _state; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return _done; }
		}

		public bool CompletedSynchronously
		{
			get { return false; }
		}

		public bool IsCompleted
		{
			get { return _completed; }
		}

		public static SmtpClientAsyncResult BeginConnect(SmtpClient client, SmtpServer server, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(delegate { client.Connect(server); }, callback, state);
		}

		public static SmtpClientAsyncResult BeginSendMail(SmtpClient client, SmtpServer server, SmtpMail mail, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(delegate { client.SendMail(server, mail); }, callback, state);
		}

		public static SmtpClientAsyncResult BeginSendMail(SmtpClient client, SmtpMail mail, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(delegate { client.SendMail(mail); }, callback, state);
		}

		public static SmtpClientAsyncResult BeginSendRawMail(SmtpClient client, SmtpServer server, byte[] mailData, MailAddress sender, AddressCollection recipients, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(delegate { client.SendRawMail(server, mailData, sender, recipients); }, callback, state);
		}

		public static SmtpClientAsyncResult BeginSendRawMail(SmtpClient client, byte[] mailData, MailAddress sender, AddressCollection recipients, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(delegate { client.SendRawMail(mailData, sender, recipients); }, callback, state);
		}

		public static SmtpClientAsyncResult BeginTestRecipients(SmtpClient client, SmtpServer server, SmtpMail mail, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(delegate { client.TestRecipients(server, mail); }, callback, state);
		}

		public static SmtpClientAsyncResult BeginQuit(SmtpClient client, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(client.Quit, callback, state);
		}

		public static SmtpClientAsyncResult BeginReset(SmtpClient client, AsyncCallback callback, object state)
		{
			return new SmtpClientAsyncResult(client.Reset, callback, state);
		}

		public static void EndSendMail(SmtpClientAsyncResult asyncResult, SmtpClient client)
		{
			asyncResult.WaitAndThrow();
		}

		public static void EndSendRawMail(SmtpClientAsyncResult asyncResult, SmtpClient client)
		{
			asyncResult.WaitAndThrow();
		}

		public static void EndTestRecipients(SmtpClientAsyncResult asyncResult, SmtpClient client)
		{
			asyncResult.WaitAndThrow();
		}

		public static void EndQuit(SmtpClientAsyncResult asyncResult, SmtpClient client)
		{
			asyncResult.WaitAndThrow();
		}

		public static void EndReset(SmtpClientAsyncResult asyncResult, SmtpClient client)
		{
			asyncResult.WaitAndThrow();
		}

		private void WaitAndThrow()
		{
			// The event is never reset, so a second End call returns at once and throws the same
			// stored exception again.
			_done.WaitOne();
			if (_error != null)
				ExceptionDispatchInfo.Capture(_error).Throw();
		}
	}
}
