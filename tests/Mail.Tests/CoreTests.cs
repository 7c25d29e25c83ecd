using System;
using System.Text;
using EASendMail;
using Xunit;

namespace Mail.Tests
{
    public class CoreTests
    {
        // SmtpMail(string) runs the licence check; the tests start behind it (internal ctor).
        // From/To are left empty: MailAddress.ToEncodedString reads hidden strings.

        [Fact]
        public void TextAndHtmlBodiesComposeAsMultipartAlternative()
        {
            var mail = new SmtpMail { Subject = "Report", TextBody = "Caf\u00e9 is open", HtmlBody = "<p>Open</p>" };

            string msg = Encoding.ASCII.GetString(mail.EncodedContent);

            Assert.Contains("Subject: Report\r\n", msg);
            Assert.Contains("MIME-Version: 1.0\r\n", msg);
            Assert.Contains("multipart/alternative\r\n\t; boundary=", msg);
            Assert.Contains("Content-Type: text/plain;", msg);
            Assert.Contains("Content-Type: text/html;", msg);
            Assert.Contains("Content-Transfer-Encoding: quoted-printable", msg);
            Assert.Contains("Caf=C3=A9 is open", msg);
            Assert.Contains("\r\n\r\n", msg);
        }

        [Fact]
        public void AttachmentMakesMultipartMixedAndIsLeftOutOnRequest()
        {
            var mail = new SmtpMail { Subject = "Files", TextBody = "See file" };
            var file = new Attachment { Name = "a.bin" };
            file.Headers.ReplaceHeader(new HeaderItem("Content-Type", "application/octet-stream"));
            file.Headers.ReplaceHeader(new HeaderItem("Content-Disposition", "attachment; filename=\"a.bin\""));
            file.TransferEncoding = TransferEncodingType.EncodingBase64;
            file.UnencodeContent = new byte[] { 1, 2, 3, 4 };
            mail.MimeParts.Add(file);

            string full = Encoding.ASCII.GetString(mail.EncodedContent);
            string bare = Encoding.ASCII.GetString(mail.GetContentWithoutAttachment());

            Assert.Contains("multipart/mixed", full);
            Assert.Contains("AQIDBA==", full);
            Assert.DoesNotContain("AQIDBA==", bare);
            Assert.DoesNotContain("multipart/mixed", bare);
        }

        [Fact]
        public void EmptyLicenceCodeIsRefused()
        {
            Assert.ThrowsAny<Exception>(() => new SmtpMail(""));
        }

        [Fact]
        public void PartCollectionRefusesOtherTypes()
        {
            var mail = new SmtpMail();
            Assert.Throws<InvalidCastException>(() => mail.MimeParts.Add((object)"not a part"));
        }

        [Fact]
        public void AddressStringSplitsIntoNameAndAddress()
        {
            MailAddress a = "\"Joe Doe\" <joe@example.org>";

            Assert.Equal("Joe Doe", a.Name);
            Assert.Equal("joe@example.org", a.Address);
            Assert.Equal("example.org", a.GetAddressDomain());
        }
    }
}
