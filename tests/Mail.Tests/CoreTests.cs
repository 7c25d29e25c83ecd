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
            // The boundary parameter sits on a folded header line that starts with a tab.
            Assert.Contains("multipart/alternative\r\n\t; boundary=", msg);
            Assert.Contains("Content-Type: text/plain;", msg);
            Assert.Contains("Content-Type: text/html;", msg);
            Assert.Contains("Content-Transfer-Encoding: quoted-printable", msg);
            // é is U+00E9, two UTF-8 bytes C3 and A9, each written as =XX in quoted-printable.
            Assert.Contains("Caf=C3=A9 is open", msg);
            Assert.Contains("\r\n\r\n", msg);
        }

        [Fact]
        public void AttachmentMakesMultipartMixedAndIsLeftOutOnRequest()
        {
            var mail = new SmtpMail { Subject = "Files", TextBody = "Temperature 31 C", HtmlBody = "<p>31</p>" };
            byte[] csv = Encoding.ASCII.GetBytes("t,h\n31,55\n");
            mail.MimeParts.Add(new Attachment { Name = "reading.csv", UnencodeContent = csv });

            string full = Encoding.ASCII.GetString(mail.EncodedContent);
            string bare = Encoding.ASCII.GetString(mail.GetContentWithoutAttachment());

            Assert.Contains("multipart/mixed", full);
            int part = full.IndexOf("Content-Disposition: attachment; filename=\"reading.csv\"\r\n");
            Assert.True(part > 0, full);
            // The part's body starts after the first blank line following its Content-Disposition
            // header.
            int body = full.IndexOf("\r\n\r\n", part) + 4;
            // Searching back to the boundary before the part limits the base64 check to that
            // part's own headers.
            Assert.Contains("Content-Transfer-Encoding: base64\r\n", full.Substring(full.LastIndexOf("\r\n--", part), body - full.LastIndexOf("\r\n--", part)));
            Assert.Equal(csv, Convert.FromBase64String(full.Substring(body, full.IndexOf("\r\n--", body) - body)));
            // Leaving out the only attachment also drops the multipart/mixed wrapper.
            Assert.DoesNotContain("reading.csv", bare);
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
            // The object cast selects the untyped Add, which checks the type at run time.
            Assert.Throws<InvalidCastException>(() => mail.MimeParts.Add((object)"not a part"));
        }

        [Fact]
        public void AddressStringSplitsIntoNameAndAddress()
        {
            // The implicit conversion from string splits a quoted display name from an address in
            // angle brackets.
            MailAddress a = "\"Joe Doe\" <joe@example.org>";

            Assert.Equal("Joe Doe", a.Name);
            Assert.Equal("joe@example.org", a.Address);
            Assert.Equal("example.org", a.GetAddressDomain());
        }
    }
}
