/*
 * Builds one text document by appending fixed fragments fetched from StringTable, in a set order,
 * into a per-instance StringBuilder. The public static entry points each create a fresh instance
 * through the private constructor, so every result starts from an empty builder. The core method
 * writes a header, an output-directory section, a content section and a trailer. For help output
 * the content section embeds the message's encoded bytes as Base64; the problem report writes a
 * fixed fragment in their place.
 */
using System;
using System.Text;

internal class HelpGenerator
{
    /// <summary>
    /// Holds all output for one call; reusing an instance would append a second document after the
    /// first.
    /// </summary>
    StringBuilder strHelper = new StringBuilder();
    private HelpGenerator()
    {
    }

    public static string GenerateHelp(EASendMail.SmtpMail oMail, string outputDir, bool recursive)
    {
        return GenerateHelp(oMail.EncodedContent, outputDir, recursive);
    }

    public static string GenerateHelp(byte[] encodedContent, string outputDir, bool recursive)
    {
        HelpGenerator helper = new HelpGenerator();
        return helper.GenerateHelpCore(encodedContent, outputDir, recursive,true);
    }

    /// <summary>
    /// Uses the same layout as GenerateHelp but passes false, so the encoded message bytes are left
    /// out.
    /// </summary>
    public static string GenerateProblemReport(EASendMail.SmtpMail oMail, string outputDir, bool recursive)
    {
        HelpGenerator helper = new HelpGenerator();
        return helper.GenerateHelpCore(oMail, outputDir, recursive, false);
    }

    private string GenerateHelpCore(EASendMail.SmtpMail oMail, string outputDir, bool recursive, bool generateHelperCode = true)
    {
        return GenerateHelpCore(oMail.EncodedContent, outputDir, recursive, generateHelperCode);
    }

    private string GenerateHelpCore(byte[] encodedContent, string outputDir, bool recursive,bool generateHelperCode=true)
    {
        strHelper.Append(StringTable.Get(32150));
        strHelper.Append(StringTable.Get(32352));

        AppendOutputDir(outputDir);

        strHelper.Append(StringTable.Get(32279));

        AppendContent(encodedContent, outputDir, recursive, generateHelperCode);

        strHelper.Append(StringTable.Get(32014));

        return strHelper.ToString();
    }

    private void AppendContent(byte[] encodedContent, string outputDir, bool recursive, bool generateHelperCode)
    {
        // The format fragment receives one of two fragments, chosen by the recursive flag.
        strHelper.Append(string.Format(StringTable.Get(32573), recursive ? StringTable.Get(28056) : StringTable.Get(28034)));

        if (recursive)
        {
            strHelper.Append(StringTable.Get(28145));
            strHelper.Append(StringTable.Get(28101));
            // An empty outputDir skips the directory fragment. outputDir must not be null, since
            // Length is read directly.
            if (outputDir.Length > 0)
            {
                strHelper.Append(string.Format(StringTable.Get(27950), outputDir));
            }
            strHelper.Append(StringTable.Get(27595));
            strHelper.Append(StringTable.Get(27407));
        }

        strHelper.Append(StringTable.Get(27469));
        strHelper.Append(StringTable.Get(21774));

        if (generateHelperCode)
        {
            strHelper.Append(Convert.ToBase64String(encodedContent));
        }
        else
        {
            strHelper.Append(StringTable.Get(21882));
        }

        strHelper.Append(StringTable.Get(21838));
        strHelper.Append(StringTable.Get(22242));
        strHelper.Append(StringTable.Get(22213));
    }

    private void AppendOutputDir(string outputDir)
    {
        strHelper.Append(StringTable.Get(22072));

        if (outputDir.Length > 0)
        {
            strHelper.Append(StringTable.Get(22142));
            strHelper.Append(StringTable.Get(22404));
            // Trim strips any character listed in that fragment from both ends of outputDir before
            // it is formatted in.
            strHelper.Append(string.Format(StringTable.Get(22104), outputDir.Trim(StringTable.Get(22463).ToCharArray())));
            strHelper.Append(StringTable.Get(22508));
            strHelper.Append(StringTable.Get(22474));
        }

        strHelper.Append(StringTable.Get(22309));
    }
}
