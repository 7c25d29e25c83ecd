using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Mail.Tests
{
    public class TextTests
    {
        [Fact]
        public void QuotedPrintableBodyBreaksSoftlyAt76AndDecodesBack()
        {
            // 100 'a's force a soft break, the '=' has to be escaped, and the space before the
            // CRLF is trailing whitespace, so it is escaped too.
            byte[] body = Encoding.ASCII.GetBytes(new string('a', 100) + "=\r\nend \r\n");
            var part = new EASendMail.MimePart { TransferEncoding = EASendMail.TransferEncodingType.EncodingQuotedPrintable, UnencodeContent = body };
            string encoded = Encoding.ASCII.GetString(part.EncodedContent);

            string[] lines = encoded.Split("\r\n");
            // 75 characters plus the soft-break '=' reach the 76-character limit exactly.
            Assert.Equal(new string('a', 75) + "=", lines[0]);
            Assert.Equal(new string('a', 25) + "=3D", lines[1]);
            Assert.Equal("end=20", lines[2]);
            Assert.All(lines, l => Assert.True(l.Length <= 76));

            var read = new EASendMail.MimePart { TransferEncoding = EASendMail.TransferEncodingType.EncodingQuotedPrintable };
            // Setting the encoded bytes directly runs only the decode path, on the text just
            // produced.
            read._encodedContent = Encoding.ASCII.GetBytes(encoded);
            Assert.Equal(body, read.UnencodeContent);
        }

        [Fact]
        public void MimeTypeLookupStopsAtTheHiddenTable()
        {
            // Every extension, content type and both defaults are hidden strings (hdrvvqk), read in
            // the static constructor; the resource is not in the repo, so any lookup stops there.
            Assert.Throws<TypeInitializationException>(() => MimeTypeMap.GetMimeType("report.pdf"));
        }

        [Fact]
        public void CharsetLookupBothWaysWithUtf8Fallback()
        {
            Assert.Equal(28591, CharsetCodePageMap.GetCodePage("iso-8859-1"));
            Assert.Equal("ISO-8859-1", CharsetCodePageMap.GetCharsetName(28591));
            // Unknown names and unknown code pages both fall back to UTF-8. A lower-case name is
            // found, and names come back in upper case.
            Assert.Equal(65001, CharsetCodePageMap.GetCodePage("no-such-charset"));
            Assert.Equal("UTF-8", CharsetCodePageMap.GetCharsetName(1));
        }

        [Fact]
        public void HeaderParserKeepsFoldedAndEncodedValuesAndStopsAtTheBlankLine()
        {
            string raw = "Subject: =?utf-8?B?R3LDvMOfZQ==?=\r\n"
                + "To: a@b.example,\r\n\tc@d.example\r\n"
                + "no colon here\r\n"
                + "X-Empty:\r\n"
                + "\r\n"
                + "Body: not a header\r\n";
            byte[] data = Encoding.ASCII.GetBytes(raw);

            EASendMail.HeaderCollection headers = HeaderBlockParser.Parse(data, 0, data.Length);

            // Only Subject, To and X-Empty count: the line without a colon is dropped and nothing
            // after the blank line is read. A missing key reads as empty too, so Body is told
            // apart only by the count.
            Assert.Equal(3, headers.Count);
            // A lower-case key finds "To", and the folded value keeps its CRLF and tab.
            Assert.Equal("a@b.example,\r\n\tc@d.example", headers.GetValueOfKey("to"));
            Assert.Equal("", headers.GetValueOfKey("X-Empty"));
            Assert.Equal("", headers.GetValueOfKey("Body"));
            // Encoded words are kept as raw text, not decoded.
            Assert.Equal("=?utf-8?B?R3LDvMOfZQ==?=", headers.GetValueOfKey("Subject"));
        }

        [Fact]
        public void Sha1HashPadsALongTailIntoTwoFinalBlocks()
        {
            // 60 bytes leave no room for the length in the last block, so padding runs into a second one.
            byte[] data = Encoding.ASCII.GetBytes(new string('a', 60));
            // 60 bytes plus the 0x80 pad byte and the 8-byte length come to 69, more than one
            // 64-byte block.
            Assert.Equal(System.Security.Cryptography.SHA1.HashData(data), Sha1Hash.ComputeHash(data));
        }

        [Fact]
        public void IdnConvertPunycodesEachPartAndKeepsAsciiParts()
        {
            // The local part keeps its case, and only the non-ASCII label gets the xn-- form.
            Assert.Equal("Joe@xn--bcher-kva.example", IdnConvert.ToAscii("Joe@b\u00fccher.example"));
            Assert.Equal("joe@b\u00fccher.example", IdnConvert.ToUnicode("joe@xn--bcher-kva.example"));
        }

        [Fact]
        public void DkimSettingsTextSkipsTheByteOrderMarkAndReadsKeysBySuffix()
        {
            string text = "\ufeffdk_d2: example.com\r\ndk_s2: sel\r\ndk_s: other\r\nSignPart2: 5\r\nSignLength2: many\r\n\r\n";
            // Only keys ending in "2" are read, so "dk_s: other" is ignored. "5" gives SignPart
            // true, and a length that is not a number gives 0.
            EASendMail.DKSign sign = EASendMail.DKSign.Parse(text, "2");
            Assert.Equal("sel", sign.Selector);
            Assert.Equal("example.com", sign.DomainName);
            Assert.True(sign.SignPart);
            Assert.Equal(0, sign.SignLength);
        }
    }
}
