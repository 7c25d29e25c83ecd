/*
 * Builds the SOAP envelope text for an Exchange Web Services CreateItem request that sends one
 * MIME message, optionally saving a copy to Sent Items under an impersonated mailbox. Each public
 * static entry point makes a fresh instance, because Build appends to the instance's one builder
 * and returns all of its text. Build writes the header first and then the CreateItem body.
 */
using System;
using System.Security;
using System.Text;
using EASendMail;

internal class EwsCreateItemXml
{
    private StringBuilder _builder = new StringBuilder();

    /// <summary>
    /// Private so that callers go through the static builders, each of which uses a new, empty
    /// builder.
    /// </summary>
    private EwsCreateItemXml() { }

    public static string BuildFromMail(EASendMail.SmtpMail mail, string mailbox, bool saveCopy)
    {
        return BuildFromContent(mail.EncodedContent, mailbox, saveCopy);
    }

    public static string BuildFromContent(byte[] content, string mailbox, bool saveCopy)
    {
        EwsCreateItemXml request = new EwsCreateItemXml();
        return request.Build(content, mailbox, saveCopy);
    }

    /// <summary>
    /// Produces the same envelope, but the MimeContent element holds the literal text "[DATA]"
    /// instead of the base64 message.
    /// </summary>
    public static string BuildTemplateFromMail(EASendMail.SmtpMail mail, string mailbox, bool saveCopy)
    {
         EwsCreateItemXml request = new EwsCreateItemXml();
         return request.BuildMail(mail, mailbox, saveCopy, false);
    }

    private string BuildMail(EASendMail.SmtpMail mail, string mailbox, bool saveCopy, bool includeContent = true)
    {
        return Build(mail.EncodedContent, mailbox, saveCopy, includeContent);
    }

    private string Build(byte[] content, string mailbox, bool saveCopy, bool includeContent = true)
    {
        _builder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        _builder.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
        AppendHeader(mailbox);
        _builder.Append("<s:Body>");
        AppendCreateItem(content, mailbox, saveCopy, includeContent);
        _builder.Append("</s:Body></s:Envelope>");
        return _builder.ToString();
    }

    private void AppendCreateItem(byte[] content, string mailbox, bool saveCopy, bool includeContent)
    {
        // saveCopy picks the disposition: true gives SendAndSaveCopy, false gives SendOnly.
        _builder.Append("<CreateItem MessageDisposition=\"" + (saveCopy ? "SendAndSaveCopy" : "SendOnly") + "\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >");

        if (saveCopy)
        {
            _builder.Append("<SavedItemFolderId>");
            _builder.Append("<t:DistinguishedFolderId Id=\"sentitems\">");
            if (mailbox.Length > 0)
            {
                _builder.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", SecurityElement.Escape(mailbox.Trim(" \t<>".ToCharArray()))));
            }
            _builder.Append("</t:DistinguishedFolderId>");
            _builder.Append("</SavedItemFolderId>");
        }
        _builder.Append("<Items><t:Message>");

        _builder.Append("<t:MimeContent CharacterSet=\"utf-8\" >");

        if (includeContent)
        {
            // The raw MIME bytes are base64-encoded so that they fit as element text.
            _builder.Append(Convert.ToBase64String(content));
        }
        else
        {
            // optimize for large storage resource consuming
            _builder.Append("[DATA]");
        }
        _builder.Append("</t:MimeContent>");
        _builder.Append("</t:Message></Items>");
        _builder.Append("</CreateItem>");
    }

    private void AppendHeader(string mailbox)
    {
        _builder.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");
        // An empty mailbox writes no impersonation block, leaving only the version element in the
        // header.
        if (mailbox.Length > 0)
        {
            _builder.Append("<t:ExchangeImpersonation>");
            _builder.Append("<t:ConnectingSID>");
            _builder.Append(string.Format("<t:PrincipalName>{0}</t:PrincipalName>", SecurityElement.Escape(mailbox.Trim(" \t<>".ToCharArray()))));
            _builder.Append("</t:ConnectingSID>");
            _builder.Append("</t:ExchangeImpersonation>");
        }
        _builder.Append("</s:Header>");
    }
}
