/*
 * Checks that an e-mail which cannot be sent waits in the queue folder with its attachment and is
 * sent by a later Handle once an SMTP server appears. TestSmtp points the global SMTP settings at
 * a free loopback port with nothing behind it, and SmtpSink is later started on that same port.
 * TestEmailFolder skips the base Init and records each send result in Events.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Xunit;

namespace F2MHelper.Tests
{
    public class EmailQueueTests
    {
        class TestSmtp : SMTPBase
        {
            public TestSmtp(int port) { Host = "127.0.0.1"; Port = port; }
        }

        class TestEmailFolder : AEmailFolder
        {
            public readonly List<EmailEventState> Events = new List<EmailEventState>();
            public TestEmailFolder(string folder) { Init(folder, 3); }
            protected override void Init() { }
            protected override void RaiseEvent(EmailSentEventArgs result) { Events.Add(result.Result); }
        }

        [Fact]
        public void QueuedEmailIsRetriedAndSentWithItsAttachment()
        {
            string root = Loopback.TempDir();
            var folders = new FoldersBase();
            folders.Init(root, Path.Combine(root, "logs"));
            FoldersBase.Global = folders;
            int port = ProgramRun.FreePort();
            SMTPBase.Global = new TestSmtp(port);
            string attachment = Path.Combine(root, "fax42.pdf");
            File.WriteAllText(attachment, "%PDF-1.4 fax");
            var queue = new TestEmailFolder(Path.Combine(root, "email"));
            var mail = new MailMessage("fax@localhost", "user@localhost", "Received fax", "Fax from 123");
            // The id 42 names the queue subfolder that holds a copy of the attachment while the
            // e-mail waits.
            var email = new EmailData(42, mail, attachment, "Received fax", queue.Folder, ServiceNames.FaxIn, SendLevel.Final);

            // No SMTP server yet: the e-mail and its attachment wait in the queue folder.
            Assert.Equal(EmailEventState.RETRYING, queue.Send(email));
            Assert.True(File.Exists(Path.Combine(queue.Folder, "42", "fax42.pdf")));

            using (var smtp = new SmtpSink(port))
            {
                queue.Handle();

                // Events holds the first failed attempt, then the successful retry from Handle.
                Assert.Equal(new[] { EmailEventState.RETRYING, EmailEventState.OK }, queue.Events.ToArray());
                string message = smtp.Messages.Single();
                Assert.Contains("Subject: Received fax", message);
                Assert.Contains("fax42.pdf", message);
                // After a successful send, the id's subfolder is expected to be removed from the
                // queue.
                Assert.False(Directory.Exists(Path.Combine(queue.Folder, "42")));
            }
        }
    }
}
