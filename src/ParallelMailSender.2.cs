/*
 * Sends an array of mails on several threads, each mail through a new client that copies the
 * owner's settings. Workers claim indexes under a lock on this instance and skip null mails. A
 * true result from the owner's zxomelpx stops all workers after their current send.
 */
using System;
using System.Threading;

internal class ParallelMailSender
{
	private EASendMail.SmtpClient ownerClient;

	private EASendMail.SmtpServer[] servers;

	private EASendMail.SmtpMail[] mails;

	private int threadCount = 1;

	private int nextIndex = 0;

	private bool stopped = false;

	public ParallelMailSender(EASendMail.SmtpClient client, int threadCount, EASendMail.SmtpServer[] servers, EASendMail.SmtpMail[] mails)
	{
		ownerClient = client;
		this.threadCount = threadCount;
		this.servers = servers;
		this.mails = mails;
	}

	~ParallelMailSender()
	{
		servers = null;
		mails = null;
		ownerClient = null;
	}

	public void Start()
	{
		int num = 0;
		stopped = false;
		for (; num < threadCount; num++)
		{
			new Thread(Worker)
			{
				// Foreground threads keep the process alive until every worker has finished.
				IsBackground = false
			}.Start();
		}
	}

	private void Worker()
	{
		int num;
		EASendMail.SmtpMail smtpMail;
		EASendMail.SmtpServer smtpServer;
		while (!stopped)
		{
			object obj = this;
			lock (obj)
			{
				if (nextIndex >= mails.Length)
				{
					break;
				}
				// The index is claimed under the lock, so no two workers send the same mail.
				num = nextIndex++;
			}
			smtpMail = mails[num];
			if (smtpMail != null)
			{
				smtpServer = GetServer(num);
				if (SendOne(smtpServer, smtpMail))
					stopped = true;
			}
		}
	}

	private EASendMail.SmtpServer GetServer(int index)
	{
		EASendMail.SmtpServer result = null;
		if (servers != null && servers.Length != 0)
		{
			// Indexes past the end reuse the last server: with two servers, index 5 gets
			// servers[1].
			result = ((index < servers.Length) ? servers[index] : servers[servers.Length - 1]);
		}
		return result;
	}

	private bool SendOne(EASendMail.SmtpServer server, EASendMail.SmtpMail mail)
	{
		EASendMail.SmtpClient smtpClient = new EASendMail.SmtpClient();
		try
		{
			smtpClient.BindEndPoint = ownerClient.BindEndPoint;
			smtpClient.BindEndPoint6 = ownerClient.BindEndPoint6;
			smtpClient.DnsServerIP = ownerClient.DnsServerIP;
			smtpClient.RcptToErrorContinue = ownerClient.RcptToErrorContinue;
			smtpClient.Timeout = ownerClient.Timeout;
			smtpClient.SendMail(server, mail);
			return ownerClient.zxomelpx(smtpClient, server, mail, null);
		}
		catch (Exception ex)
		{
			// A send failure goes to the same handler with its exception instead of being
			// rethrown.
			return ownerClient.zxomelpx(smtpClient, server, mail, ex);
		}
	}
}
