/*
 * Renders an RFC 822 message into one HTML page, taking it either as raw bytes or as an SmtpMail's
 * EncodedContent. It builds the page by appending resource strings from SR to a shared
 * StringBuilder. Each public static method creates a fresh EmailHelper, so every page starts from
 * an empty builder, and each one chooses whether the full header block is written. The private
 * ToSummaryHTML appends the pieces in a fixed order (page start, the extra-HTML block, favicon,
 * body with header and message frame, then CSS) and returns the builder's text.
 */
using System;
using System.Text;
using EASendMail;

namespace EASendMail
{
    class EmailHelper
    {
        /// <summary>
        /// Accumulates the page and is never cleared, so a second render on the same instance would
        /// append to the first one's output.
        /// </summary>
        StringBuilder internalBuilder = new StringBuilder();

        /// <summary>
        /// Private so that instances come only from the static entry points, each of which uses a
        /// new one.
        /// </summary>
        private EmailHelper()
        {
        }

        public static string ToSummaryHTML(SmtpMail oMail, string extHtml, bool bInlineImg)
        {
            // Forwards the message's encoded bytes, so the result matches the byte overload with
            // the short header.
            return (ToSummaryHTML(oMail.EncodedContent, extHtml, bInlineImg));
        }

        /// <summary>
        /// Passes true as the fourth argument, so the page always uses the short header.
        /// </summary>
        public static string ToSummaryHTML(byte[] rfc822, string extHtml, bool bInlineImg)
        {
            EmailHelper oHelper = new EmailHelper();
            return (oHelper.ToSummaryHTML(rfc822, extHtml, bInlineImg, true));
        }

        /// <summary>
        /// Passes false as the fourth argument, so the page always carries the full header.
        /// </summary>
        public static string ToHTML(SmtpMail oMail, string extHtml, bool bInlineImg)
        {
            EmailHelper oHelper = new EmailHelper();
            return oHelper.ToSummaryHTML(oMail, extHtml, bInlineImg, false);
        }

        /// <summary>
        /// Converts email to HTML format
        /// </summary>
        /// <param name="oMail">The email which need be converted</param>
        /// <param name="extHtml">extra header html</param>
        /// <returns>HTML string</returns>
        private string ToSummaryHTML(SmtpMail oMail, string extHtml, bool bInlineImg, bool bHeaderOnly = true)
        {
            return ToSummaryHTML(oMail.EncodedContent, extHtml, bInlineImg, bHeaderOnly);
        }

        private string ToSummaryHTML(byte[] rfc822, string extHtml, bool bInlineImg, bool bHeaderOnly = true)
        {
            internalBuilder.Append(SR.GetString(SR.HTMLConv_HtmlBegin));
            internalBuilder.Append(SR.GetString(SR.HTMLConv_UsedBy));
            BuildHTML(extHtml);
            internalBuilder.Append(SR.GetString(SR.HTMLConv_FavIcon));
            BuildHTML(rfc822, extHtml, bHeaderOnly, bInlineImg);
            internalBuilder.Append(SR.GetString(SR.HTMLConv_CSS));
            return internalBuilder.ToString();
        }

        private void BuildHTML(byte[] rfc822, string extHtml, bool bShortHeader, bool bEmbedContent)
        {
            // The flag also picks the body's class text: true gives "shortheader compact" and
            // false gives "fullheader normal".
            internalBuilder.Append(string.Format(SR.GetString(SR.HTMLConv_Body), (bShortHeader ? "shortheader compact" : "fullheader normal")));
            if (!bShortHeader)
            {
                internalBuilder.Append(SR.GetString(SR.HTMLConv_Header_Begin));
                internalBuilder.Append(SR.GetString(SR.HTMLConv_Header_Info));
                // extHtml must not be null, since its Length is read; an empty string leaves out
                // the extra header row.
                if (extHtml.Length > 0)
                {
                    internalBuilder.Append(string.Format(SR.GetString(SR.HTMLConv_ExtHeader), extHtml));
                }
                internalBuilder.Append(SR.GetString(SR.HTMLConv_Header_Extra));
                internalBuilder.Append(SR.GetString(SR.HTMLConv_Header_End));
            }
            internalBuilder.Append(SR.GetString(SR.HTMLConv_Content_Begin));
            internalBuilder.Append(SR.GetString(SR.HTMLConv_IFrameBegin));
            // When embedding is on, the raw bytes go into the frame as Base64, so 3 bytes become 4
            // characters; otherwise a fixed no-images text is written in their place.
            if (bEmbedContent)
            {
                internalBuilder.Append(Convert.ToBase64String((rfc822)));
            }
            else
            {
                internalBuilder.Append(SR.GetString(SR.HTMLConv_IFrameNoImages));
            }

            internalBuilder.Append(SR.GetString(SR.HTMLConv_IFrameEnd));
            internalBuilder.Append(SR.GetString(SR.HTMLConv_Content_End));
            internalBuilder.Append(SR.GetString(SR.HTMLConv_BodyEnd));
        }

        private void BuildHTML(string extHtml)
        {
            internalBuilder.Append(SR.GetString(SR.HTMLConv_ExtBody));

            // An empty extHtml yields only the ExtBody start and end strings, with nothing between
            // them.
            if (extHtml.Length > 0)
            {
                internalBuilder.Append(SR.GetString(SR.HTMLConv_ExtBlock_Begin));
                internalBuilder.Append(SR.GetString(SR.HTMLConv_ExtBlock_Title));
                // Characters listed in the TrimChars resource are stripped from both ends of
                // extHtml before it is formatted in.
                internalBuilder.Append(string.Format(SR.GetString(SR.HTMLConv_ExtHtml), extHtml.Trim(SR.GetString(SR.HTMLConv_TrimChars).ToCharArray())));
                internalBuilder.Append(SR.GetString(SR.HTMLConv_ExtBlock_Footer));
                internalBuilder.Append(SR.GetString(SR.HTMLConv_ExtBlock_End));
            }

            internalBuilder.Append(SR.GetString(SR.HTMLConv_ExtBodyEnd));
        }
    }
}
