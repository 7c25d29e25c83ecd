/*
 * Wraps a message's encoded bytes in a text envelope assembled entirely from resource strings.
 * Each static entry point creates a fresh instance, whose private buffer receives, in order: the
 * opening prefix and header, an optional attachment-file header, a boundary, a content-type
 * section, then either the Base64 of the bytes or a placeholder body, the closing boundaries, and
 * the closing prefix. FormatMessage embeds the content. FormatMessageBody passes false so the
 * placeholder is written instead.
 */
using System;
using System.Text;

using EASendMail;

class MimeFormatter
{
    /// <summary>
    /// Accumulates the whole output. Since BuildMessage only appends, each instance serves one
    /// call, which the private constructor enforces through the static methods.
    /// </summary>
    private StringBuilder buf = new StringBuilder();
    private MimeFormatter()
    {
    }

    public static String FormatMessage(SmtpMail msg, String attFileName, bool extractAttmentFromStream)
    {
        return FormatMessage(msg.EncodedContent, attFileName, extractAttmentFromStream);
    }

    public static String FormatMessage(byte[] bEncodedContent, String attFileName, bool extractAttmentFromStream)
    {
        MimeFormatter mimeFormatter = new MimeFormatter();
        return mimeFormatter.BuildMessage(bEncodedContent, attFileName, extractAttmentFromStream, true);
    }

    public static String FormatMessageBody(SmtpMail msg, String attFileName, bool extractAttmentFromStream)
    {
        MimeFormatter mimeFormatter = new MimeFormatter();
        return mimeFormatter.BuildMessage(msg, attFileName, extractAttmentFromStream, false);
    }

    private String BuildMessage(SmtpMail msg, String attFileName, bool extractAttmentFromStream, bool needMimeHttpPrefix = true)
    {
        return BuildMessage(msg.EncodedContent, attFileName, extractAttmentFromStream, needMimeHttpPrefix);
    }

    private String BuildMessage(byte[] bEncodedContent, String attFileName, bool extractAttmentFromStream, bool needMimeHttpPrefix = true)
    {
        buf.Append(Global.GetResString("ID_MIMEHTTP_PREFIX_START"));
        buf.Append(Global.GetResString("ID_MIMEHTTP_HEADER"));

        AppendFileHeader(attFileName);

        buf.Append(Global.GetResString("ID_MIMEHTTP_HEADER_BOUND_START"));

        AppendContent(bEncodedContent, attFileName, extractAttmentFromStream, needMimeHttpPrefix);

        buf.Append(Global.GetResString("ID_MIMEHTTP_PREFIX_END"));

        return buf.ToString();
    }

    /// <summary>
    /// The content type is filled with the octet resource when extracting and the RFC 822 resource
    /// otherwise. The extract branch also adds a transfer-encoding line, a disposition line when
    /// attFileName is non-empty, and two extra line breaks. attFileName must not be null, since its
    /// Length is read.
    /// </summary>
    private void AppendContent(byte[] bEncodedContent, String attFileName, bool extractAttmentFromStream, bool needMimeHttpPrefix)
    {
        buf.Append(string.Format(Global.GetResString("ID_MIMEHTTP_CONTENT_TYPE"), (extractAttmentFromStream) ? Global.GetResString("ID_MIMEHTTP_APPLICATION_OCTEC") : Global.GetResString("ID_MIMEHTTP_TEXT_RFC822")));

        if (extractAttmentFromStream)
        {
            buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
            buf.Append(Global.GetResString("ID_MIMEHTTP_CONETENT_TRANSFERENCODE"));

            if (attFileName.Length > 0)
            {
                buf.Append(string.Format(Global.GetResString("ID_MIMEHTTP_CONTENT_DISPOSITION"), attFileName));
            }

            buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
            buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
        }

        buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
        buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));

        // Despite its name, needMimeHttpPrefix only decides whether the real content is
        // Base64-encoded into the output. The opening and closing prefixes are appended either
        // way.
        if (needMimeHttpPrefix)
        {
            buf.Append(Convert.ToBase64String(bEncodedContent));
        }
        else
        {
            buf.Append(Global.GetResString("ID_MIMEHTTP_ATT_MSGBODY"));
        }

        buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
        buf.Append(Global.GetResString("ID_HEADER_BOUND_END"));
        buf.Append(Global.GetResString("ID_MIMEHTTP_HEADER_BOUND_END"));
    }

    /// <summary>
    /// The attachment block is written only for a non-empty name. Characters listed in the trim
    /// resource are stripped from both ends of the name before it is formatted in.
    /// </summary>
    private void AppendFileHeader(String attFileName)
    {
        buf.Append(Global.GetResString("ID_HEADER_MIME_TYPE"));

        if (attFileName.Length > 0)
        {
            buf.Append(Global.GetResString("ID_HEADER_MESSAGE_RFC822_START"));
            buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
            buf.Append(string.Format(Global.GetResString("ID_MIMEHTTP_ATT_FILENAME"), attFileName.Trim(Global.GetResString("ID_MIMEHTTP_FILENAME_TRIM").ToCharArray())));
            buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
            buf.Append(Global.GetResString("ID_HEADER_MESSAGE_RFC822_END"));
        }

        buf.Append(Global.GetResString("ID_MIMEHTTP_CRLF"));
    }
}
