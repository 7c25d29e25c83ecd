/*
 * Builds an Exchange Web Services SOAP request, as a string, that creates and sends one message
 * from its MIME content. Each static entry point makes a new instance, whose buffer collects the
 * envelope in order: XML declaration, header, body, then closing tags. The header adds
 * impersonation, and the body names the sent-items mailbox, only when the sender string is
 * non-empty. The MAPI variant writes a literal placeholder instead of Base64 data.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using EASendMail;

internal class SoapExchange
{
        /// <summary>
        /// Nothing ever clears this buffer, so an instance serves one request; a second build on
        /// the same instance would join two envelopes into one string.
        /// </summary>
        private StringBuilder m_Soap = new StringBuilder();

        /// <summary>
        /// Private, so callers go through the static methods, each of which gets a fresh, empty
        /// buffer.
        /// </summary>
        private SoapExchange() { }

        public static string ParseRequest(SmtpMail oMail, string from, bool saveCopy)
        {
            // The message's encoded MIME bytes go through the byte overload, so Base64 content is
            // used.
            return ParseRequest(oMail.EncodedContent, from, saveCopy);
        }

        public static string ParseRequest(byte[] mimeData, string from, bool saveCopy)
        {
            SoapExchange oSoapExchange = new SoapExchange();
            return oSoapExchange.ParseRequestSoap(mimeData, from, saveCopy, true);
        }

        public static string ParseRequestMapi(SmtpMail oMail, string from, bool saveCopy)
        {
            SoapExchange oSoapExchange = new SoapExchange();
            // Passing false makes MimeContent hold the literal text "[DATA]" rather than the
            // encoded message.
            return oSoapExchange.ParseRequestSoap(oMail, from, saveCopy, false);
        }

        private string ParseRequestSoap(SmtpMail oMail, string from, bool saveCopy, bool useBase64 = true)
        {
            return ParseRequestSoap(oMail.EncodedContent, from, saveCopy, useBase64);
        }

        private string ParseRequestSoap(byte[] mimeData, string from, bool saveCopy, bool useBase64 = true)
        {
            m_Soap.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            m_Soap.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
            ParseSoapHeader(from);
            m_Soap.Append("<s:Body>");
            ParseSoapBody(mimeData, from, saveCopy, useBase64);
            m_Soap.Append("</s:Body></s:Envelope>");

            return m_Soap.ToString();
        }

        private void ParseSoapBody(byte[] mimeData, string sendMailbox, bool saveCopy, bool useBase64 = true)
        {
            // A false saveCopy gives "SendOnly"; a true one gives "SendAndSaveCopy" and adds the
            // sent-items folder below.
            m_Soap.Append(String.Format(@"<CreateItem MessageDisposition=""{0}"" xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"" >",
                                        (!saveCopy) ? "SendOnly" : "SendAndSaveCopy"));

            if (saveCopy)
            {
                m_Soap.Append(@"<SavedItemFolderId>");
                m_Soap.Append(@"<t:DistinguishedFolderId Id=""sentitems"">");

                // An empty sender leaves the folder element without a Mailbox child; a null sender
                // throws here, because Length is read.
                if (sendMailbox.Length > 0)
                {
                    m_Soap.Append(
                        String.Format(@"<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", System.Security.SecurityElement.Escape(sendMailbox.Trim(" \t<>".ToCharArray()))));
                }

                m_Soap.Append(@"</t:DistinguishedFolderId>");
                m_Soap.Append(@"</SavedItemFolderId>");
            }

            m_Soap.Append(@"<Items><t:Message>");

            m_Soap.Append(@"<t:MimeContent CharacterSet=""utf-8"" >");
            if (useBase64)
            {
                // The whole MIME byte array is encoded; an empty array leaves the element empty.
                m_Soap.Append(Convert.ToBase64String(mimeData));
            }
            else
            {
                m_Soap.Append("[DATA]");
            }

            m_Soap.Append(@"</t:MimeContent>");

            m_Soap.Append(@"</t:Message></Items>");

            m_Soap.Append(@"</CreateItem>");
        }

        private void ParseSoapHeader(string sendMailbox)
        {
            m_Soap.Append(@"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/>");

            // The same Length check applies here: an empty sender skips impersonation, and a null
            // one throws before the body is built.
            if (sendMailbox.Length > 0)
            {
                m_Soap.Append(@"<t:ExchangeImpersonation>");
                m_Soap.Append(@"<t:ConnectingSID>");
                // Angle brackets, spaces and tabs are trimmed so a value such as "<user@host>"
                // yields a bare principal name. The value is XML-escaped.
                m_Soap.Append(String.Format(@"<t:PrincipalName>{0}</t:PrincipalName>", System.Security.SecurityElement.Escape(sendMailbox.Trim(" \t<>".ToCharArray()))));
                m_Soap.Append(@"</t:ConnectingSID>");
                m_Soap.Append(@"</t:ExchangeImpersonation>");
            }

            m_Soap.Append(@"</s:Header>");

        }
}
