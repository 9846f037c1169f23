/*
 * Drops faxes into the running FaxToEmail service's input folder through the shared
 * ServiceFixture, then waits on what the service's timers do with them. The results checked are
 * mails caught by the SMTP sink, files moved to Failed, Unknown, Archive and the e-mail queue, and
 * the CDR written to the web admin data. The third test takes SMTP down twice by disposing the
 * sink, and each time brings it back on the same port.
 */
using System.IO;
using System.Linq;
using F2MHelper.Tests;
using Xunit;

namespace FaxToEmail.Tests
{
    /// <summary>
    /// The service's jobs, run by its own timers in FaxToEmail.exe -c.
    /// </summary>
    public class JobTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public JobTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void ReceivedFaxesAreCheckedAndBadOnesGoToFailedOrUnknownWithAnAdminMail()
        {
            // The four faxes differ in one thing each: 3001 is a good fax to number 100, 3002 has
            // a broken image, 3003 goes to number 999, and 3004 carries error 125 in its XML. The
            // test expects admin mails for 3002 and 3003, an archived image for 3001, and no mail
            // at all for 3004.
            _service.DropFax("3001", "100", false);
            _service.DropFax("3002", "100", true);
            _service.DropFax("3003", "999", false);
            _service.DropFax("3004", "100", false, "125");

            string corrupt = _service.WaitForMail("Fax ID</td><td>3002");
            string unknown = _service.WaitForMail("Fax ID</td><td>3003");
            _service.WaitForMail("Fax ID</td><td>3001");

            Assert.Contains("X-Rcpt: <fax.admin@localhost>", corrupt);
            Assert.Contains("could not be delivered: 128.", corrupt);
            Assert.Contains("X-Rcpt: <fax.admin@localhost>", unknown);
            Assert.True(File.Exists(Path.Combine(_service.Failed, "3002", "3002.XML")));
            Assert.True(File.Exists(Path.Combine(_service.Unknown, "3003", "3003.XML")));
            Assert.True(Directory.GetFiles(_service.Archive, "3001.tif", SearchOption.AllDirectories).Any());
            // Once no XML is left in the input folder, the service has picked up every fax dropped
            // there.
            ServiceFixture.WaitFor(() => !Directory.EnumerateFiles(_service.Solvolia, "*.XML").Any());
            Assert.DoesNotContain(_service.Mails(), m => m.Contains("3004"));
        }

        [Fact]
        public void ReadyFaxIsMailedToItsRecipientAsPdfAndTheCdrGoesToTheWebAdmin()
        {
            _service.DropFax("3101", "200", false);

            string mail = _service.WaitForMail("Fax ID</td><td>3101");

            Assert.Contains("X-Rcpt: <bob@localhost>", mail);
            // The expected subject and PDF name use the originating address DropFax writes (555 +
            // id), the called number and the fax id: 5553101, 200 and 3101.
            Assert.Contains("Subject: Fax from 5553101 to 200", mail);
            Assert.Contains("name=5553101_200_3101.pdf", mail);
            string cdr = Path.Combine(_service.WebAdminData, "cdr", "3101.xml");
            ServiceFixture.WaitFor(() => File.Exists(cdr) && File.ReadAllText(cdr).Contains("<CODE>200</CODE>"));
            ServiceFixture.WaitFor(() => !Directory.Exists(Path.Combine(_service.Ready, "3101")));
        }

        [Fact]
        public void MailWaitsInTheQueueWhileSmtpIsDownAndIsSentWhenItIsBack()
        {
            int port = _service.Smtp.Port;
            // Disposing the sink leaves nothing answering on its port until a new sink is made
            // there.
            _service.Smtp.Dispose();
            _service.DropFax("3201", "100", false);

            // SMTP recovery starts and polls the server (once a second here) for longer than the
            // queue's 2 attempts would last: the queued mail is kept and a new fax is not handled.
            string polled = "Loop recovery state";
            // Waits for the first poll before dropping 3202, so that fax arrives while recovery is
            // already running.
            ServiceFixture.WaitFor(() => _service.OutputCount(polled) > 0);
            _service.DropFax("3202", "100", false);
            int polls = _service.OutputCount(polled);
            ServiceFixture.WaitFor(() => _service.OutputCount(polled) >= polls + 4);
            string queued = Path.Combine(_service.EmailQueue, "3201", "3201.txt");
            Assert.True(File.Exists(queued));
            Assert.True(File.Exists(Path.Combine(_service.Solvolia, "3202.XML")));
            Assert.Contains("is not valid", File.ReadAllText(_service.AlarmFile));
            // Puts a new sink on the same port. Mails reads only the current sink, so the waits
            // below see only mail sent after this point.
            _service.Smtp = new SmtpSink(port);

            string mail = _service.WaitForMail("Fax ID</td><td>3201");
            Assert.Contains("X-Rcpt: <alice@localhost>", mail);
            _service.WaitForMail("Fax ID</td><td>3202");
            ServiceFixture.WaitFor(() => !Directory.Exists(Path.GetDirectoryName(queued)));

            // SMTP fails again: recovery starts again.
            int starts = _service.OutputCount("SMTP IS DOWN");
            _service.Smtp.Dispose();
            _service.DropFax("3203", "100", false);
            ServiceFixture.WaitFor(() => _service.OutputCount("SMTP IS DOWN") > starts);
            _service.Smtp = new SmtpSink(port);
            _service.WaitForMail("Fax ID</td><td>3203");
        }
    }
}
