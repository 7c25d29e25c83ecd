/*
 * Builds the SOAP XML for an Exchange Web Services CreateItem request that sends a MIME message,
 * optionally saving a copy to Sent Items and impersonating a mailbox. Each public static entry
 * point creates a fresh builder whose buffer is filled in a fixed order: XML declaration,
 * envelope, header, then body. BuildTemplate writes a placeholder where the base64 MIME content
 * would go.
 */
using System;
using System.Text;

class EwsSendRequestBuilder
{
	/// <summary>
	/// Holds the whole request. It is never cleared, so each instance must serve only one Build
	/// call.
	/// </summary>
	private StringBuilder soap = new StringBuilder();

	private EwsSendRequestBuilder()
	{
			
	}

	public static string BuildRequest(EASendMail.SmtpMail mail,
						string mailbox, bool saveCopy)
	{
        return BuildRequest(mail.EncodedContent, mailbox, saveCopy);
	}

    public static string BuildRequest(byte[] content, string mailbox, bool saveCopy)
    {
        // A new instance per request starts with an empty buffer; reusing one would join two
        // envelopes together.
        EwsSendRequestBuilder XmlCreateMessageItem = new EwsSendRequestBuilder();
        return XmlCreateMessageItem.Build(content, mailbox, saveCopy);
    }

    public static string BuildTemplate(EASendMail.SmtpMail mail,
                        string mailbox, bool saveCopy)
    {
        EwsSendRequestBuilder XmlCreateMessageItem = new EwsSendRequestBuilder();
        // Passing false for includeContent writes "[DATA]" instead of the encoded message.
        return XmlCreateMessageItem.Build(mail, mailbox, saveCopy, false);
    }

    private string Build(EASendMail.SmtpMail mail,
                        string mailbox, bool saveCopy, bool includeContent = true)
    {
        return Build(mail.EncodedContent, mailbox, saveCopy, includeContent);
    }

	private string Build(byte[] content,
						string mailbox, bool saveCopy, bool includeContent = true)
	{
            soap.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            soap.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");

		AppendHeader(mailbox);

		soap.Append("<s:Body>");

		AppendCreateItem(content, mailbox, saveCopy, includeContent);

            soap.Append("</s:Body></s:Envelope>");

		string soapBody = soap.ToString();
		return soapBody;
	}

	private void AppendCreateItem(byte[] content,
		string mailbox, bool saveCopy,
		bool includeContent)
	{
            // saveCopy picks SendAndSaveCopy or SendOnly, and it also decides whether a
            // SavedItemFolderId is written below.
            soap.Append(String.Format("<CreateItem MessageDisposition=\"{0}\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >",
								saveCopy ? "SendAndSaveCopy" : "SendOnly"));

		if (saveCopy)
		{
                soap.Append("<SavedItemFolderId>");

                    soap.Append("<t:DistinguishedFolderId Id=\"sentitems\">");

                        // With an empty mailbox, the sentitems folder is written without a Mailbox
                        // element naming its owner.
                        if (mailbox.Length > 0)
                        {
                                soap.Append(String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", System.Security.SecurityElement.Escape(mailbox.Trim(" \t<>".ToCharArray()))));
                        }

                    soap.Append("</t:DistinguishedFolderId>");

                soap.Append("</SavedItemFolderId>");
		}

            soap.Append("<Items><t:Message>");

                soap.Append("<t:MimeContent CharacterSet=\"utf-8\" >");

				if (includeContent)
					soap.Append(System.Convert.ToBase64String(content));
				else
					soap.Append("[DATA]");

                soap.Append("</t:MimeContent>");

            soap.Append("</t:Message></Items>");

		soap.Append("</CreateItem>");
	}

	private void AppendHeader(string mailbox)
	{
        	soap.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");

		// The impersonation block appears only for a non-empty mailbox and uses the same trimming
		// and escaping as the folder owner.
		if (mailbox.Length > 0)
		{
           		soap.Append("<t:ExchangeImpersonation>");
			soap.Append("<t:ConnectingSID>");
			soap.Append(String.Format("<t:PrincipalName>{0}</t:PrincipalName>", System.Security.SecurityElement.Escape(mailbox.Trim(" \t<>".ToCharArray()))));
			soap.Append("</t:ConnectingSID>");
			soap.Append("</t:ExchangeImpersonation>");
		}

		soap.Append("</s:Header>");
	}
}
