/*
 * Enumerates virus scan outcomes, with Error below zero and OK at zero.
 */
using System.Web;
using System.Web.Security;

namespace JALMENIA.ApplicationStandard.Util.VirusScan
{
    public enum ScanResult
    {
        /// <summary>
        /// Members without a value count up from OK, so TestCancelled is 1 and ScanCorrupted is 8.
        /// </summary>
        Error = -1, OK = 0, TestCancelled, CannotOpenFile,
        ChangeIdentified, SuspicionDetected, VirusFound,
        SpecificVirusDetected, ActiveVirusInMemoryDetected,
        ScanCorrupted
    };
}
