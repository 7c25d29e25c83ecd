/*
 * Builds an Exchange Web Services SOAP CreateItem request, as an XML string, that sends a MIME
 * message and can save a copy to Sent Items. Each public entry point creates a fresh builder.
 * Build then appends the envelope, the header from AppendHeader and the body from AppendCreateItem
 * in that order. The log variant writes a placeholder instead of the message content.
 */
using EASendMail;
using System;
using System.Linq;
using System.Security;
using System.Text;

internal class EwsCreateItemRequestBuilder
{
   /// <summary>
   /// Collects the whole request. It is never cleared, so each instance must build only one
   /// request, or envelopes would pile up.
   /// </summary>
   private StringBuilder _xml = new StringBuilder();

   private EwsCreateItemRequestBuilder()
   {
   }

   public static string BuildRequest(SmtpMail mail, string mailbox, bool saveCopy)
   {
      return BuildRequest(mail.EncodedContent, mailbox, saveCopy);
   }

   public static string BuildRequest(byte[] content, string mailbox, bool saveCopy)
   {
      EwsCreateItemRequestBuilder builder = new EwsCreateItemRequestBuilder();
      return builder.Build(content, mailbox, saveCopy, true);
   }

   public static string BuildLogRequest(SmtpMail mail, string mailbox, bool saveCopy)
   {
      EwsCreateItemRequestBuilder builder = new EwsCreateItemRequestBuilder();
      // Passing includeContent as false keeps the message body out of the logged text.
      return builder.Build(mail, mailbox, saveCopy, false);
   }

   private string Build(SmtpMail mail, string mailbox, bool saveCopy, bool includeContent = true)
   {
      return Build(mail.EncodedContent, mailbox, saveCopy, includeContent);
   }

   private string Build(byte[] content, string mailbox, bool saveCopy, bool includeContent = true)
   {
      _xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
      _xml.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
      AppendHeader(mailbox);
      _xml.Append("<s:Body>");
      AppendCreateItem(content, mailbox, saveCopy, includeContent);
      _xml.Append("</s:Body></s:Envelope>");
      return _xml.ToString();
   }

   private void AppendCreateItem(byte[] content, string mailbox, bool saveCopy, bool includeContent)
   {
      // When saveCopy is true, this writes "SendAndSaveCopy" and adds a SavedItemFolderId that
      // targets sentitems; otherwise it writes "SendOnly".
      _xml.Append(string.Format("<CreateItem MessageDisposition=\"{0}\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >", saveCopy ? "SendAndSaveCopy" : "SendOnly"));
      if (saveCopy)
      {
         _xml.Append("<SavedItemFolderId>");
         _xml.Append("<t:DistinguishedFolderId Id=\"sentitems\">");
         if (mailbox.Length > 0)
         {
            _xml.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", SecurityElement.Escape(mailbox.Trim(" \t<>".ToCharArray()))));
         }
         _xml.Append("</t:DistinguishedFolderId>");
         _xml.Append("</SavedItemFolderId>");
      }
      _xml.Append("<Items><t:Message>");
      _xml.Append("<t:MimeContent CharacterSet=\"utf-8\" >");
      if (includeContent)
      {
         // MimeContent must carry the raw MIME bytes as base64 text.
         _xml.Append(Convert.ToBase64String(content));
      }
      else
      {
         _xml.Append("[DATA]");
      }
      _xml.Append("</t:MimeContent>");
      _xml.Append("</t:Message></Items>");
      _xml.Append("</CreateItem>");
   }

   private void AppendHeader(string principalName)
   {
      _xml.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");
      // An empty name adds no ExchangeImpersonation block, leaving only the version element.
      if (principalName.Length > 0)
      {
         _xml.Append("<t:ExchangeImpersonation>");
         _xml.Append("<t:ConnectingSID>");
         _xml.Append(string.Format("<t:PrincipalName>{0}</t:PrincipalName>", SecurityElement.Escape(principalName.Trim(" \t<>".ToCharArray()))));
         _xml.Append("</t:ConnectingSID>");
         _xml.Append("</t:ExchangeImpersonation>");
      }
      _xml.Append("</s:Header>");
   }
}
