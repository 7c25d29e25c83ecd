/*
 * Builds a MIME message as one string, writing the MIME version line, headers, a body part and
 * closing lines into a single StringBuilder in that order. The body part declares text/plain or
 * application/octet-stream depending on isBinary. The content is embedded as Base64 only when
 * oldStyle is true. ComposeEncryptedContent passes false, so it writes a fixed fragment instead of
 * the mail bytes.
 */
using System;
using System.Text;

using EASendMail;

internal class SmimeComposer
{
    /// <summary>
    /// Text only accumulates here and is never cleared, so each instance produces one message. The
    /// private constructor and the static methods keep it that way by creating a new composer for
    /// every call.
    /// </summary>
    private StringBuilder _sb = new StringBuilder();

    private SmimeComposer()
    {

    }

    public static string ComposeSignedContent(EASendMail.SmtpMail mail, string certFile, bool isBinary)
    {
        return ComposeSignedContent(mail.EncodedContent, certFile, isBinary);
    }

    public static string ComposeSignedContent(byte[] content, string certFile, bool isBinary)
    {
        SmimeComposer builder = new SmimeComposer();
        return builder.ComposeMimeContent(content, certFile, isBinary);
    }

    public static string ComposeEncryptedContent(EASendMail.SmtpMail mail, string certFile, bool isBinary)
    {
        SmimeComposer builder = new SmimeComposer();
        return builder.ComposeMimeContent2(mail, certFile, isBinary, false);
    }

    private string ComposeMimeContent2(EASendMail.SmtpMail mail, string certFile, bool isBinary, bool oldStyle = true)
    {
        byte[] content = mail.EncodedContent;
        return ComposeMimeContent(content, certFile, isBinary, oldStyle);
    }

    private string ComposeMimeContent(byte[] content, string certFile, bool isBinary, bool oldStyle = true)
    {
        _sb.Append("MIME-Version: 1.0\r\n");
        _sb.Append(jlihyhg.zraituxv(15644));

        ComposeHeaders(certFile);

        _sb.Append(jlihyhg.zraituxv(16187));

        ComposeMailBody(content, certFile, isBinary, oldStyle);

        _sb.Append(jlihyhg.zraituxv(16178));

        return _sb.ToString();
    }

    /// <summary>
    /// The extra binary header lines include the certificate file name only when certFile is not
    /// empty.
    /// </summary>
    private void ComposeMailBody(byte[] content, string certFile, bool isBinary, bool oldStyle)
    {
        _sb.Append(string.Format(jlihyhg.zraituxv(16149),
            (!isBinary) ? "text/plain" : "application/octet-stream"));

        if (isBinary)
        {
            _sb.Append(jlihyhg.zraituxv(14458));
            _sb.Append(jlihyhg.zraituxv(14446));
            if (certFile.Length > 0)
            {
                _sb.Append(string.Format(jlihyhg.zraituxv(14405), certFile));
            }
            _sb.Append(jlihyhg.zraituxv(14337));
            _sb.Append(jlihyhg.zraituxv(14517));
        }

        _sb.Append(jlihyhg.zraituxv(14493));
        _sb.Append(jlihyhg.zraituxv(14466));

        if (oldStyle)
        {
            _sb.Append(System.Convert.ToBase64String(content));
        }
        else
        {
            _sb.Append(jlihyhg.zraituxv(14692));
        }

        _sb.Append(jlihyhg.zraituxv(14675));
        _sb.Append(jlihyhg.zraituxv(14918));
        _sb.Append(jlihyhg.zraituxv(14738));
    }

    /// <summary>
    /// Adds the certificate-related header lines only for a non-empty certFile, trimming from the
    /// name the characters of a looked-up string before formatting it in.
    /// </summary>
    private void ComposeHeaders(string certFile)
	{
		_sb.Append(jlihyhg.zraituxv(14867));

		if (certFile.Length > 0)
		{
			_sb.Append(jlihyhg.zraituxv(15068));
			_sb.Append(jlihyhg.zraituxv(15228));
			_sb.Append(string.Format(jlihyhg.zraituxv(15034),
				certFile.Trim(jlihyhg.zraituxv(14995).ToCharArray())));
			_sb.Append(jlihyhg.zraituxv(15190));
			_sb.Append(jlihyhg.zraituxv(15153));
		}

		_sb.Append(jlihyhg.zraituxv(15124));
	}
}
