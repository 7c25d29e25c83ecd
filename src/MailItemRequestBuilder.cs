using EASendMail;
using System;
using System.Text;
class MailItemRequestBuilder
{
    /// <summary>
    /// Holds the text built so far. The constructor is private and every static entry point uses a
    /// new instance, so no text carries over between calls.
    /// </summary>
    private StringBuilder request = new StringBuilder();
    private MailItemRequestBuilder()
    {
    }
    public static string Build(SmtpMail mail, string folder, bool save)
    {
        return MailItemRequestBuilder.Build(mail.EncodedContent, folder, save);
    }
    public static string Build(byte[] content, string folder, bool save)
    {
        return new MailItemRequestBuilder().BuildFromContent(content, folder, save, true);
    }
    /// <summary>
    /// Uses the same layout as Build, but a fixed fragment takes the place of the message bytes.
    /// </summary>
    public static string BuildWithoutContent(SmtpMail mail, string folder, bool save)
    {
        return new MailItemRequestBuilder().BuildFromMail(mail, folder, save, false);
    }
    private string BuildFromMail(SmtpMail mail, string folder, bool save, bool includeContent = true)
    {
        return this.BuildFromContent(mail.EncodedContent, folder, save, includeContent);
    }
    private string BuildFromContent(byte[] content, string folder, bool save, bool includeContent = true)
    {
        this.request.Append(hdrvvqk.zowyhdpz(21218));
        this.request.Append(hdrvvqk.zowyhdpz(18888));
        this.AppendFolder(folder);
        this.request.Append(hdrvvqk.zowyhdpz(18930));
        this.AppendItem(content, folder, save, includeContent);
        this.request.Append(hdrvvqk.zowyhdpz(18919));
        return this.request.ToString();
    }
    private void AppendItem(byte[] content, string folder, bool save, bool includeContent)
    {
        // The save flag chooses which of two fragments is formatted into the item header. When it
        // is true, the folder block below is also written.
        this.request.Append(string.Format(hdrvvqk.zowyhdpz(20187), save ? hdrvvqk.zowyhdpz(20310) : hdrvvqk.zowyhdpz(20335)));
        if (save)
        {
            this.request.Append(hdrvvqk.zowyhdpz(17211));
            this.request.Append(hdrvvqk.zowyhdpz(17168));
            // An empty folder skips the formatted folder fragment. A null folder throws at the
            // Length check.
            if (folder.Length > 0)
            {
                this.request.Append(string.Format(hdrvvqk.zowyhdpz(17255), folder));
            }
            this.request.Append(hdrvvqk.zowyhdpz(17339));
            this.request.Append(hdrvvqk.zowyhdpz(17296));
        }
        this.request.Append(hdrvvqk.zowyhdpz(17291));
        this.request.Append(hdrvvqk.zowyhdpz(17377));
        if (includeContent)
        {
            // Base64 makes four characters for every three bytes, so 3 bytes become 4 characters.
            this.request.Append(Convert.ToBase64String(content));
        }
        else
        {
            this.request.Append(hdrvvqk.zowyhdpz(16438));
        }
        this.request.Append(hdrvvqk.zowyhdpz(16431));
        this.request.Append(hdrvvqk.zowyhdpz(16414));
        this.request.Append(hdrvvqk.zowyhdpz(16393));
    }
    private void AppendFolder(string folder)
    {
        this.request.Append(hdrvvqk.zowyhdpz(16533));
        // With an empty folder, only the fragments before and after this block are written.
        if (folder.Length > 0)
        {
            this.request.Append(hdrvvqk.zowyhdpz(16716));
            this.request.Append(hdrvvqk.zowyhdpz(16793));
            // The characters in fragment 16848 are trimmed from both ends of the folder name
            // before it is formatted in.
            this.request.Append(string.Format(hdrvvqk.zowyhdpz(16887), folder.Trim(hdrvvqk.zowyhdpz(16848).ToCharArray())));
            this.request.Append(hdrvvqk.zowyhdpz(16802));
            this.request.Append(hdrvvqk.zowyhdpz(16859));
        }
        this.request.Append(hdrvvqk.zowyhdpz(17968));
    }
}
