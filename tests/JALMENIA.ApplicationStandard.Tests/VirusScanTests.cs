/*
 * Runs Scan.DoScan against files written under a temporary root and checks the ScanResult for a
 * plain file, the EICAR test file, a missing path and the offline configuration. xUnit runs the
 * constructor before each test, and it copies the scanner script into the root (overwriting any
 * earlier copy), so every test starts with it in place.
 */
using System;
using System.IO;
using JALMENIA.ApplicationStandard.Util.VirusScan;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    public class VirusScanTests
    {
        private const string Root = "/tmp/JALMENIA.ApplicationStandard.Tests";

        public VirusScanTests()
        {
            // VirusScanPath names the stand-in scanner (stubs/virusscan/scan) copied here.
            Directory.CreateDirectory(Root);
            File.Copy(Repository.File("stubs/virusscan/scan"), Root + "/virusscan", true);
        }

        [Fact]
        public void DoScan_CleanFileIsOk()
        {
            File.WriteAllText(Root + "/clean.txt", "nothing to see");

            Assert.Equal(ScanResult.OK, new Scan().DoScan(Root + "/clean.txt"));
        }

        [Fact]
        public void DoScan_EicarTestFileIsVirusFound()
        {
            File.WriteAllText(Root + "/eicar.com", @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

            ScanResult result = new Scan().DoScan(Root + "/eicar.com");

            Assert.Equal(ScanResult.VirusFound, result);
            // The exception message is the result's number followed by its name, here 5 for
            // VirusFound.
            Assert.Equal("5 - VirusFound", new ScanException(result).Message);
        }

        [Fact]
        public void DoScan_MissingFileCannotBeOpened()
        {
            Assert.Equal(ScanResult.CannotOpenFile, new Scan().DoScan(Root + "/missing.txt"));
        }

        [Fact]
        public void DoScan_NotOnlineIsOkWithoutRunningTheScanner()
        {
            // Under the offline configuration DoScan returns OK without looking at the path, so a
            // nonexistent file still passes.
            OtherConfiguration.Run("ScanOffline.config", () =>
                Assert.Equal(ScanResult.OK, new Scan().DoScan("/nonexistent/file")));
        }
    }
}
