/*
 * Carries eight byte arrays and a loop flag through plain get/set properties; nothing here checks,
 * copies or allocates, so each array starts null and a caller gets back the same reference it
 * stored.
 */
using System.Security;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;

using System.Xml.Serialization;

namespace EASendMail
{
    /// <summary>
    /// Every property reads and writes its backing field directly, so two users that set the same
    /// array share one buffer and see each other's changes.
    /// </summary>
    class CmdState
    {
        private byte[] m_command;
        private byte[] m_block;
        private byte[] m_retLine;
        private byte[] m_retBuffer;
        private byte[] m_sendBuffer;
        private byte[] m_buffer;
        private byte[] m_readBuffer;
        private byte[] m_sslStreamBuffer;
        /// <summary>
        /// Starts false like any bool field and changes only when a caller sets bInLoop.
        /// </summary>
        private bool m_bInLoop;

        public byte[] command
        {
            get { return m_command; }
            set { m_command = value; }
        }

        public byte[] block
        {
            get { return m_block; }
            set { m_block = value; }
        }

        public byte[] retLine
        {
            get { return m_retLine; }
            set { m_retLine = value; }
        }

        public byte[] retBuffer
        {
            get { return m_retBuffer; }
            set { m_retBuffer = value; }
        }

        public byte[] sendBuffer
        {
            get { return m_sendBuffer; }
            set { m_sendBuffer = value; }
        }

        public byte[] buffer
        {
            get { return m_buffer; }
            set { m_buffer = value; }
        }

        public byte[] readBuffer
        {
            get { return m_readBuffer; }
            set { m_readBuffer = value; }
        }

        public byte[] sslStreamBuffer
        {
            get { return m_sslStreamBuffer; }
            set { m_sslStreamBuffer = value; }
        }

        public bool bInLoop
        {
            get { return m_bInLoop; }
            set { m_bInLoop = value; }
        }
    }
}
