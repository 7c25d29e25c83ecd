/*
 * Builds an XML SOAP envelope for a CreateItem request that carries a mail message as base64 MIME
 * content, and returns it as a string. Each static entry point makes a fresh instance, because
 * every part is appended to one shared StringBuilder in a fixed order: declaration and envelope
 * start, header, body with the CreateItem element, then the closing tags. zpjhprxl and zpjhprxm
 * embed the content bytes, while zpjhprxn writes the literal text "[DATA]" in their place.
 */
using System;
using System.Text;
using EASendMail;

internal class zlyaxtlw
{
    private StringBuilder envelope = new StringBuilder();

    private zlyaxtlw()
    {
    }

    public static string zpjhprxl(SmtpMail mail, string toUser, bool useSendAndSaveCopy)
    {
        return zpjhprxm(mail.EncodedContent, toUser, useSendAndSaveCopy);
    }

    public static string zpjhprxm(byte[] content, string toUser, bool useSendAndSaveCopy)
    {
        zlyaxtlw request = new zlyaxtlw();
        return request.BuildEnvelope(content, toUser, useSendAndSaveCopy);
    }

    public static string zpjhprxn(SmtpMail mail, string toUser, bool useSendAndSaveCopy)
    {
        zlyaxtlw request = new zlyaxtlw();
        return request.BuildFromMail(mail, toUser, useSendAndSaveCopy, false);
    }

    private string BuildFromMail(SmtpMail mail, string toUser, bool useSendAndSaveCopy, bool hasContent = true)
    {		
		return BuildEnvelope(mail.EncodedContent, toUser, useSendAndSaveCopy, hasContent);
    }

    /// <summary>
    /// Appends to the instance's builder without clearing it, so a second call on the same instance
    /// would return both envelopes joined together.
    /// </summary>
    private string BuildEnvelope(byte[] bytes, string toUser, bool useSendAndSaveCopy, bool hasContent = true)
    {
        envelope.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
        envelope.Append(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">");

        AppendHeader(toUser);

        envelope.Append(@"<s:Body>");

        AppendCreateItem(bytes, toUser, useSendAndSaveCopy, hasContent);

        envelope.Append(@"</s:Body></s:Envelope>");
		
        return envelope.ToString();
    }

    private void AppendCreateItem(byte[] bytes, string toUser, bool useSendAndSaveCopy, bool hasContent)
    {
        // SendAndSaveCopy also gets a SavedItemFolderId pointing at the sentitems folder; SendOnly
        // gets none.
        envelope.Append(string.Format(@"<CreateItem MessageDisposition=""{0}"" xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"" >", useSendAndSaveCopy ? "SendAndSaveCopy":"SendOnly"));
        if (useSendAndSaveCopy)
        {
            envelope.Append(@"<SavedItemFolderId>");                                
            envelope.Append(@"<t:DistinguishedFolderId Id=""sentitems"">");            
			// toUser must not be null, and an empty string leaves out the mailbox element.
			if(toUser.Length > 0)
            {
                // toUser goes into the XML escaped, and trimmed as in the header.
                envelope.Append(string.Format(@"<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", System.Security.SecurityElement.Escape(toUser.Trim(" \t<>".ToCharArray()))));
            }
            envelope.Append(@"</t:DistinguishedFolderId>");
            envelope.Append(@"</SavedItemFolderId>");
        }
        envelope.Append(@"<Items><t:Message>");
        envelope.Append(@"<t:MimeContent CharacterSet=""utf-8"" >");
        if (hasContent)
        {
            envelope.Append(Convert.ToBase64String(bytes));
        }
        else
        {
            envelope.Append("[DATA]");
        }
        envelope.Append(@"</t:MimeContent>");
        envelope.Append(@"</t:Message></Items>");        
        envelope.Append(@"</CreateItem>");
    }

    private void AppendHeader(string toUser)
    {
        envelope.Append(@"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/>");
		if(toUser.Length > 0)
        {
            envelope.Append(@"<t:ExchangeImpersonation>");
            envelope.Append(@"<t:ConnectingSID>");			
            envelope.Append(string.Format(@"<t:PrincipalName>{0}</t:PrincipalName>", System.Security.SecurityElement.Escape(toUser.Trim(" \t<>".ToCharArray()))));
            envelope.Append(@"</t:ConnectingSID>");
            envelope.Append(@"</t:ExchangeImpersonation>");         
        }
        envelope.Append(@"</s:Header>");
    }
}
