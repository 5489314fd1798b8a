/*
 * ServiceMail.Save is expected to write a queued file into the container directory, and
 * ServiceMailControl.VerifyFiles processes those files and sends them to the aiosmtpd server of
 * SmtpFixture, which stores each message in a Maildir. The tests do not assume delivery has
 * finished when VerifyFiles returns: they poll the Maildir, the container and its Log folder
 * through WaitFor. The constructor resets the container and writes the template and attachment
 * files. The "Smtp" collection shares one server with every class in it and keeps those tests from
 * running at the same time.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using JALMENIA.ApplicationStandard.Util.Mail;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    [Collection("Smtp")]
    public class MailTests
    {
        private const string Root = "/tmp/JALMENIA.ApplicationStandard.Tests";
        /// <summary>
        /// ServiceMail.Save is expected to put its files here; the tests read, count and empty this
        /// folder.
        /// </summary>
        private const string Container = Root + "/Mail";
        private readonly SmtpFixture smtp;

        public MailTests(SmtpFixture smtp)
        {
            this.smtp = smtp;
            // The recursive delete also removes the Log and Trash folders from earlier tests; Fast
            // is re-created because HighPriority_GoesThroughFastQueue deletes it.
            if (Directory.Exists(Container))
                Directory.Delete(Container, true);
            Directory.CreateDirectory(Container + "/Fast");
            Directory.CreateDirectory(Root + "/Files");
            // ExtractBodyFrom fills the $NAME and $CODE placeholders from the lowercase "name" and
            // "code" keys of the table.
            File.WriteAllText(Root + "/Files/welcome.html", "<p>Hello $NAME,</p>\n<p>your code is $CODE.</p>");
            // This culture variant is the template expected to be read when the current culture is
            // pt-BR.
            File.WriteAllText(Root + "/Files/welcome.pt-br.html", "<p>Olá $NAME</p>");
            File.WriteAllText(Root + "/Files/report.txt", "quarterly figures");
            // This sets en-US so the neutral template is chosen, whatever culture a previous test
            // left on the thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        /// <summary>Waits up to 30 seconds for a value.</summary>
        private static T WaitFor<T>(Func<T> value) where T : class
        {
            // 300 tries 100 ms apart give the 30 seconds. A null result means "not yet", so
            // callers that only wait return "" or an empty array to end the loop.
            for (int i = 0; i < 300; i++)
            {
                T result = value();
                if (result != null)
                    return result;
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }

        private static string Received(string text)
        {
            string folder = SmtpFixture.Maildir + "/new";
            // aiosmtpd's Mailbox handler stores each message as a file in new/. That folder may
            // not exist before the first delivery, and in that case this returns null so WaitFor
            // keeps polling.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(text)) : null;
        }

        /// <summary>A base64 part of the message, decoded.</summary>
        private static byte[] Part(string message, string contentType)
        {
            // The lazy .*? skips the part's remaining headers up to the first blank line, and the
            // group captures the following base64 lines. Singleline lets . cross line breaks, and
            // IgnoreCase matches "Content-Type".
            Match part = Regex.Match(message, "content-type: " + contentType + ".*?\\n\\r?\\n([A-Za-z0-9+/=\\r\\n]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Convert.FromBase64String(part.Groups[1].Value);
        }

        private static string Log()
        {
            return string.Concat(Directory.GetFiles(Container + "/Log").Select(File.ReadAllText));
        }

        [Fact]
        public void SaveThenVerifyFiles_SendsTemplateBodyAndZippedAttachment()
        {
            string marker = Guid.NewGuid().ToString("N");
            ServiceMail mail = new ServiceMail { To = "someone@example.com", Subject = "Welcome " + marker, Priority = ServiceMailPriority.Low };
            // The template path ends in a backslash-separated segment, and the test expects the
            // template to be found with it.
            mail.ExtractBodyFrom(new Hashtable { { "name", "Ana" }, { "code", "42" } }, Root + "/Files\\welcome.html");
            mail.AttachmentAdd(Root + "/Files/report.txt");
            mail.Save();
            // GetFiles is not recursive, so this requires exactly one file in the container root,
            // not in Fast; its name is searched for in the log later.
            string queued = Path.GetFileName(Assert.Single(Directory.GetFiles(Container)));

            new ServiceMailControl().VerifyFiles(false);

            string message = WaitFor(() => Received(marker));
            // The test waits for the log to report the end of processing, so that the checks on
            // the emptied container and on the log do not race the processing.
            WaitFor(() => Log().Contains("Finish process file") ? "" : null);
            Assert.Contains("To: someone@example.com", message);
            // aiosmtpd adds X-RcptTo from the SMTP envelope, so this checks that the envelope
            // carries an archive recipient the mail never set.
            Assert.Contains("X-RcptTo: someone@example.com, archive@example.com", message);
            // Low priority is expected as X-Priority 5; High appears as 1 in the next test.
            Assert.Contains("X-Priority: 5", message);
            // The template's line break comes back as Environment.NewLine.
            Assert.Contains("<p>Hello Ana,</p>" + Environment.NewLine + "<p>your code is 42.</p>", Encoding.UTF8.GetString(Part(message, "text/html")));
            // Attachments are expected in a single Attachments.zip part whose entry keeps the
            // original file name.
            using (ZipFile zip = new ZipFile(new MemoryStream(Part(message, "application/octet-stream; name=Attachments.zip"))))
            using (StreamReader reader = new StreamReader(zip.GetInputStream(zip.GetEntry("report.txt"))))
            {
                Assert.Equal("quarterly figures", reader.ReadToEnd());
            }
            Assert.Empty(Directory.GetFiles(Container));
            Assert.Contains(queued, Log());
        }

        [Fact]
        public void HighPriority_GoesThroughFastQueue()
        {
            // With no Fast folder, VerifyFiles(true) must return 0 rather than fail. The later
            // count of 1 shows that saving a High mail creates the folder again.
            Directory.Delete(Container + "/Fast");
            Assert.Equal(0, new ServiceMailControl().VerifyFiles(true));
            string marker = Guid.NewGuid().ToString("N");
            new ServiceMail { To = "someone@example.com", Subject = "Urgent " + marker, Body = "now", Priority = ServiceMailPriority.High }.Save();

            Assert.Equal(1, new ServiceMailControl().VerifyFiles(true));

            Assert.Contains("X-Priority: 1", WaitFor(() => Received(marker)));
            // The test waits until Fast is empty, meaning the file was processed and removed.
            Assert.Empty(WaitFor(() => Directory.GetFiles(Container + "/Fast").Length == 0 ? new string[0] : null));
        }

        [Fact]
        public void FailedSend_RequeuesWithOneMoreAttemptPublishesThenTrashesPastMailAttempts()
        {
            // The unique recipient also serves as the marker for the error report, which lists the
            // To address.
            string to = Guid.NewGuid().ToString("N") + "@example.com";
            // That class's constructor does not run here, so the directory is ensured in this
            // test.
            Directory.CreateDirectory(ExceptionManagerTests.ErrorLog);
            // With the server down every send fails; the finally block restarts it for the other
            // tests in the collection.
            smtp.Stop();
            try
            {
                new ServiceMail { To = to, Subject = "Retry", Body = "later" }.Save();
                string first = Assert.Single(Directory.GetFiles(Container));

                new ServiceMailControl().VerifyFiles(false);
                // A failed file is expected to be requeued under a new name, so the test waits
                // until the original path disappears and then takes the single file left.
                string requeued = WaitFor(() => File.Exists(first) ? null : Directory.GetFiles(Container).Single());
                ServiceMail mail;
                using (FileStream stream = File.OpenRead(requeued))
                {
                    // Queued files are read back with BinaryFormatter as ServiceMail objects to
                    // check their attempt counter.
                    mail = (ServiceMail)new BinaryFormatter().Deserialize(stream);
                }
                Assert.Equal(1, mail.Attempts);
                Assert.Contains("ServiceMail (To)", WaitFor(() => ExceptionManagerTests.Reports(to).FirstOrDefault()));

                // The second failure goes past the configured attempt count, so the file is
                // expected in Trash, not requeued.
                new ServiceMailControl().VerifyFiles(false);
                WaitFor(() => Directory.Exists(Container + "/Trash") ? Directory.GetFiles(Container + "/Trash").FirstOrDefault() : null);
                Assert.Empty(WaitFor(() => Directory.GetFiles(Container).Length == 0 ? new string[0] : null));
            }
            finally
            {
                smtp.Start();
            }
        }

        [Fact]
        public void ExtractBodyFrom_OtherCultureReadsItsTemplateAndThrowsWhenMissing()
        {
            ServiceMail mail = new ServiceMail();

            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            mail.ExtractBodyFrom(new Hashtable { { "name", "Ana" } }, Root + "/Files\\welcome.html");
            // The culture is changed after extraction to show that Body was fixed from the pt-BR
            // template at that call.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");

            Assert.Equal("<p>Olá Ana</p>" + Environment.NewLine, mail.Body);
            // Under fr-FR, with no welcome.fr-fr.html and a null table, the call must throw;
            // Assert.Throws requires exactly System.Exception, not a subclass.
            Assert.Throws<Exception>(() => mail.ExtractBodyFrom(null, Root + "/Files\\welcome.html"));
        }
    }
}
