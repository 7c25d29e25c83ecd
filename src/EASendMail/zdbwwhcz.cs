/*
 * Declares zdbwwhcz, an internal class with no members.
 */
using System.Security.Cryptography;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using EASendMail;

namespace EASendMail
{
	internal class zdbwwhcz
	{
	}
}
