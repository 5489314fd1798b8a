/*
 * ExceptionManager.Publish is expected to write XML reports into a fixed error-log directory, and
 * these tests find each report by a marker placed in the exception message. The constructor
 * empties that directory before every test, so counts only see reports from the current test.
 * Parallel runs are disabled for the assembly because these tests and MailTests read and delete
 * the same directories under /tmp. The ModeOff test publishes inside a separate application domain
 * so that its configuration file applies to that call alone.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALMENIA.ApplicationStandard.Tests
{
    public class ExceptionManagerTests
    {
        /// <summary>
        /// MailTests also reads this directory for the report published after a failed send.
        /// </summary>
        public const string ErrorLog = "/tmp/JALMENIA.ApplicationStandard.Tests/ErrorLog";

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test.
        /// </summary>
        public ExceptionManagerTests()
        {
            // The recursive delete and re-create leave an empty directory, so Assert.Single and
            // the count of 2 cannot pick up reports from earlier tests.
            if (Directory.Exists(ErrorLog))
                Directory.Delete(ErrorLog, true);
            Directory.CreateDirectory(ErrorLog);
        }

        /// <summary>The XML reports in ErrorLog that hold the text.</summary>
        public static string[] Reports(string text)
        {
            // Reads every .xml file in full and keeps those containing the text, giving an empty
            // array when none match; a GUID marker makes the match unique to one test.
            return Directory.GetFiles(ErrorLog, "*.xml").Select(File.ReadAllText).Where(content => content.Contains(text)).ToArray();
        }

        [Fact]
        public void Publish_WritesAdditionalInformationAndInnerExceptionToXmlFile()
        {
            string marker = Guid.NewGuid().ToString();
            NameValueCollection additionalInfo = new NameValueCollection();
            additionalInfo.Add("ServiceMail (To)", "someone@example.com");

            // The inner exception lets the test check that its type and message reach the report
            // along with the additional information.
            ExceptionManager.Publish(new ApplicationException(marker, new InvalidOperationException("inner cause")), additionalInfo);

            // Assert.Single fails on zero or several matching reports and otherwise returns the
            // one report.
            string report = Assert.Single(Reports(marker));
            Assert.Contains("ServiceMail (To)", report);
            Assert.Contains("someone@example.com", report);
            Assert.Contains("System.InvalidOperationException", report);
            Assert.Contains("inner cause", report);
        }

        [Fact]
        public void Publish_TwiceInOneSecond_KeepsBothReports()
        {
            string marker = Guid.NewGuid().ToString();

            ExceptionManager.Publish(new ApplicationException(marker), null);
            ExceptionManager.Publish(new ApplicationException(marker), null);

            // A count of 2 shows that the second report, written right after the first with the
            // same message, did not replace it.
            Assert.Equal(2, Reports(marker).Length);
        }

        [Fact]
        public void Publish_ExcludedTypeOrSubclass_IsNotPublished()
        {
            string marker = Guid.NewGuid().ToString();

            ExceptionManager.Publish(new ArgumentException(marker), null);
            // ArgumentNullException derives from ArgumentException, so this call checks that the
            // exclusion also covers subclasses.
            ExceptionManager.Publish(new ArgumentNullException("value", marker), null);

            Assert.Empty(Reports(marker));
        }

        [Fact]
        public void Publish_ModeOff_PublishesNothing()
        {
            // The lambda runs in a new application domain that reads Configs/ModeOff.config; the
            // domain is unloaded afterwards, and the default configuration stays in force for the
            // other tests.
            OtherConfiguration.Run("ModeOff.config", () =>
                ExceptionManager.Publish(new ApplicationException("mode off report"), null));

            // A literal text is enough as the marker because the constructor has just emptied the
            // directory.
            Assert.Empty(Reports("mode off report"));
        }
    }
}
