/*
 * Builds one text request around an email's encoded bytes, using fixed fragments from a string
 * table to frame a header and a body. The header can name a mailbox, and the body carries the
 * content either as Base64 or as a fixed fragment. Each public entry point makes a new instance,
 * so the shared builder starts empty for every call, and the fragments are appended in a fixed
 * order before the text is returned.
 */
using System;
using System.Text;

internal class zwcymdta
{
   /// <summary>
   /// Collects the request text; nothing clears it, so one instance serves a single build.
   /// </summary>
   private StringBuilder builder = new StringBuilder();
   /// <summary>
   /// Private so callers must use the static entry points, each of which creates a fresh builder.
   /// </summary>
   private zwcymdta()
   {
   }
   public static string zwumnaoi(EASendMail.SmtpMail mail, string mailbox, bool sendOnly)
   {
      return zwcymdta.zwumnaoj(mail.EncodedContent, mailbox, sendOnly);
   }
   public static string zwumnaoj(byte[] content, string mailbox, bool sendOnly)
   {
      zwcymdta request = new zwcymdta();
      return request.BuildFromBytes(content, mailbox, sendOnly);
   }
   /// <summary>
   /// Unlike the other two entry points, this passes includeContent as false, so the body gets a
   /// fixed fragment instead of the message bytes.
   /// </summary>
   public static string zwumnaok(EASendMail.SmtpMail mail, string mailbox, bool sendOnly)
   {
      zwcymdta request = new zwcymdta();
      return request.BuildFromMail(mail, mailbox, sendOnly, false);
   }
   private string BuildFromMail(EASendMail.SmtpMail mail, string mailbox, bool sendOnly, bool includeContent=true)
   {
      return this.BuildFromBytes(mail.EncodedContent, mailbox, sendOnly, includeContent);
   }
   private string BuildFromBytes(byte[] content, string mailbox, bool sendOnly, bool includeContent=true)
   {
      this.builder.Append(wcymdtx.zgnkpfjh(40284));
      this.builder.Append(wcymdtx.zgnkpfjh(40212));
      // The header goes between the opening fragments and the body fragment; reordering these
      // calls changes the request layout.
      this.AppendHeader(mailbox);
      this.builder.Append(wcymdtx.zgnkpfjh(40221));
      this.AppendBody(content, mailbox, sendOnly, includeContent);
      this.builder.Append(wcymdtx.zgnkpfjh(40104));
      return this.builder.ToString();
   }
   private void AppendBody(byte[] content, string mailbox, bool sendOnly, bool includeContent)
   {
      // The sendOnly flag selects which of two fragments is formatted into the first body
      // fragment.
      this.builder.Append(string.Format(wcymdtx.zgnkpfjh(40059), ((sendOnly ? 1 : 0) != 0 ? wcymdtx.zgnkpfjh(40876) : wcymdtx.zgnkpfjh(40853))));
      if (!sendOnly)
      {
         this.builder.Append(wcymdtx.zgnkpfjh(40892));
         this.builder.Append(wcymdtx.zgnkpfjh(40776));
         // An empty mailbox skips this fragment, and a null mailbox would throw on Length.
         if (mailbox.Length > 0)
         {
            this.builder.Append(string.Format(wcymdtx.zgnkpfjh(40831), mailbox));
         }
         this.builder.Append(wcymdtx.zgnkpfjh(40739));
         this.builder.Append(wcymdtx.zgnkpfjh(40641));
      }
      this.builder.Append(wcymdtx.zgnkpfjh(40684));
      this.builder.Append(wcymdtx.zgnkpfjh(40697));
      if (includeContent)
      {
         // Base64 makes the bytes text-safe; for example, three content bytes become four
         // characters.
         this.builder.Append(Convert.ToBase64String(content));
      }
      else
      {
         this.builder.Append(wcymdtx.zgnkpfjh(40595));
      }
      this.builder.Append(wcymdtx.zgnkpfjh(40505));
      this.builder.Append(wcymdtx.zgnkpfjh(39386));
      this.builder.Append(wcymdtx.zgnkpfjh(39368));
   }
   private void AppendHeader(string mailbox)
   {
      this.builder.Append(wcymdtx.zgnkpfjh(39291));
      if (mailbox.Length > 0)
      {
         // Only the header trims the mailbox of the characters in a table fragment, while the body
         // uses it as given.
         this.builder.Append(string.Format(wcymdtx.zgnkpfjh(39510), mailbox.Trim(wcymdtx.zgnkpfjh(39426).ToCharArray())));
         this.builder.Append(wcymdtx.zgnkpfjh(39453));
         this.builder.Append(wcymdtx.zgnkpfjh(39467));
      }
      this.builder.Append(wcymdtx.zgnkpfjh(34254));
      this.builder.Append(wcymdtx.zgnkpfjh(34284));
   }
}
