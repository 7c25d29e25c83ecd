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
            byte[] body = Encoding.ASCII.GetBytes(new string('a', 100) + "=\r\nend \r\n");
            var part = new EASendMail.MimePart { TransferEncoding = EASendMail.TransferEncodingType.EncodingQuotedPrintable, UnencodeContent = body };
            string encoded = Encoding.ASCII.GetString(part.EncodedContent);

            string[] lines = encoded.Split("\r\n");
            Assert.Equal(new string('a', 75) + "=", lines[0]);
            Assert.Equal(new string('a', 25) + "=3D", lines[1]);
            Assert.Equal("end=20", lines[2]);
            Assert.All(lines, l => Assert.True(l.Length <= 76));

            var read = new EASendMail.MimePart { TransferEncoding = EASendMail.TransferEncodingType.EncodingQuotedPrintable };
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
            Assert.Equal(65001, CharsetCodePageMap.GetCodePage("no-such-charset"));
            Assert.Equal("UTF-8", CharsetCodePageMap.GetCharsetName(1));
        }
    }
}
