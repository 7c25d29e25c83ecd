/*
 * Builds an Exchange Web Services SOAP request, as an XML string, that creates and sends a message
 * from raw MIME bytes. Each static entry point makes a fresh builder, because every instance
 * appends into one StringBuilder. The XML declaration comes first. Envelope then writes the
 * header, opens the body and adds the CreateItem element. The body and envelope are closed last.
 */
using System;
using System.Text;

namespace EASendMail
{
    class EwsSoapEnvelopeBuilder
    {
        /// <summary>
        /// Holds the whole envelope text; a second build on the same instance would append another
        /// document after the first.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Private, so callers must go through the static methods, which each create a new
        /// instance.
        /// </summary>
        private EwsSoapEnvelopeBuilder(){
        }

        public static string createSOAPEnvelope(SmtpMail oMail, string strDomain, bool saveToSentfolder)
        {
            return createSOAPEnvelope(oMail.EncodedContent, strDomain, saveToSentfolder);
        }

        public static string createSOAPEnvelope(byte[] eml, string strDomain, bool saveToSentfolder)
        {
            EwsSoapEnvelopeBuilder xsend = new EwsSoapEnvelopeBuilder();
            return xsend.createSOAPEnvelope(eml, strDomain, saveToSentfolder, true);
        }

        /// <summary>
        /// Passes false for fullContent, so the literal text [DATA] is written where the base64
        /// MIME content would go.
        /// </summary>
        public static string createSmartSOAPEnvelope(SmtpMail oMail, string strDomain, bool saveToSentfolder)
        {
            EwsSoapEnvelopeBuilder xsend = new EwsSoapEnvelopeBuilder();
            return xsend.createSOAPEnvelope(oMail, strDomain, saveToSentfolder, false);
        }

        string createSOAPEnvelope(SmtpMail oMail, string strDomain, bool saveToSentfolder, bool fullContent = true)
        {
            return createSOAPEnvelope(oMail.EncodedContent, strDomain, saveToSentfolder, fullContent);
        }

        /// <summary>
        /// Envelope leaves s:Envelope and s:Body open, and they are closed here after CreateItem,
        /// so these three steps must stay in this order.
        /// </summary>
        string createSOAPEnvelope(byte[] eml, string strDomain, bool saveToSentfolder, bool fullContent = true)
        {
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            Envelope(eml, strDomain, saveToSentfolder, fullContent);
            sb.Append("</s:Body></s:Envelope>");
            return sb.ToString();
        }

        void Envelope(byte[] eml, string strDomain, bool saveToSentfolder, bool fullContent)
        {
            sb.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
            Header(strDomain);
            Body();
            BasicContent(eml, strDomain, saveToSentfolder, fullContent);
        }

        void Header(string strDomain)
        {
            sb.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");
            if (strDomain.Length > 0)
            {
                sb.Append("<t:ExchangeImpersonation>");
                sb.Append("<t:ConnectingSID>");
                sb.Append(string.Format("<t:PrincipalName>{0}</t:PrincipalName>", System.Security.SecurityElement.Escape(strDomain.Trim(" \t<>".ToCharArray()))));
                sb.Append("</t:ConnectingSID>");
                sb.Append("</t:ExchangeImpersonation>");
            }
            sb.Append("</s:Header>");
        }

        void BasicContent(byte[] eml, string strDomain, bool saveToSentfolder, bool fullContent)
        {
            sb.Append(string.Format("<CreateItem MessageDisposition=\"{0}\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >", saveToSentfolder ? "SendAndSaveCopy" : "SendOnly"));
            if (saveToSentfolder == true)
            {
                sb.Append("<SavedItemFolderId>");
                sb.Append("<t:DistinguishedFolderId Id=\"sentitems\">");
                // The same trimmed, escaped address names the mailbox whose sentitems folder gets
                // the saved copy.
                if (strDomain.Length > 0)
                {
                    sb.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", System.Security.SecurityElement.Escape(strDomain.Trim(" \t<>".ToCharArray()))));
                }
                sb.Append("</t:DistinguishedFolderId>");
                sb.Append("</SavedItemFolderId>");
            }
            sb.Append("<Items><t:Message>");
            sb.Append("<t:MimeContent CharacterSet=\"utf-8\" >");

            // With fullContent false, eml is not read at all.
            if (fullContent == true)
            {
                sb.Append(Convert.ToBase64String(eml));
            }
            else
            {
                sb.Append("[DATA]");
            }
            sb.Append("</t:MimeContent>");
            sb.Append("</t:Message></Items>");
            sb.Append("</CreateItem>");
        }

        void Body()
        {
            sb.Append("<s:Body>");
        }
    }
}
