using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Common.utils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test gets its own outbox folder, named through SES_OUTBOX_DIR, and checks the message
    /// file that SendMail leaves there.
    /// </summary>
    public class MailServiceTests : IDisposable
    {
        private readonly string _outbox = Directory.CreateTempSubdirectory("outbox").FullName;

        public MailServiceTests()
        {
            // This is set before any SendMail call so that the message lands in this test's
            // folder.
            Environment.SetEnvironmentVariable("SES_OUTBOX_DIR", _outbox);
        }

        public void Dispose()
        {
            // The variable is cleared before the folder is deleted, so a later test does not write
            // into a folder that no longer exists.
            Environment.SetEnvironmentVariable("SES_OUTBOX_DIR", null);
            Directory.Delete(_outbox, true);
        }

        [Theory]
        [InlineData(false, null)]
        [InlineData(true, "bcc@example.com")]
        public async Task MessageIsDeliveredWithItsRecipients(bool html, string bcc)
        {
            var sent = await MailService.SendMail("noreply@example.com", "ann@example.com", "Hello", "<p>Body</p>", bcc == null ? null : new List<string> { bcc }, "AKID", "SECRET", html);

            Assert.True(sent);
            var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(_outbox)));
            Assert.Contains("From: noreply@example.com\r\nTo: ann@example.com\r\n", mail);
            // With no Bcc, the text "Bcc: \r\n" must not appear at all. With a Bcc, the full
            // header line must appear.
            Assert.Equal(bcc != null, mail.Contains("Bcc: " + bcc + "\r\n"));
            Assert.Contains("Subject: Hello\r\n", mail);
            Assert.Contains("Content-Type: " + (html ? "text/html" : "text/plain") + "; charset=UTF-8\r\n\r\n<p>Body</p>", mail);
        }

        [Fact]
        public async Task RefusedMessageIsAnsweredFalse()
        {
            // A recipient that is not an address makes SendMail answer false and write no file.
            Assert.False(await MailService.SendMail("noreply@example.com", "not an address", "Hello", "Body", null, "AKID", "SECRET"));
            Assert.Empty(Directory.GetFiles(_outbox));
        }
    }
}
