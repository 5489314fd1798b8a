/*
 * Runs an external virus scanner on a file when the VirusScanOnline setting is YES and turns the
 * process exit code into a ScanResult; with any other setting, every file is reported OK.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using JALMENIA.ApplicationStandard.Util.VirusScan;

namespace JALMENIA.ApplicationStandard.Util.VirusScan
{    
    public class Scan
    {       
        readonly string _exePath = ConfigurationManager.AppSettings["VirusScanPath"];
        readonly string _commandLineFormat = ConfigurationManager.AppSettings["VirusScanCommand"];
        readonly string _scanOnline = ConfigurationManager.AppSettings["VirusScanOnline"];

        public ScanResult DoScan
			(string file)
		{
			if (_scanOnline == "YES") {
				Process p = new Process();
				p.StartInfo.FileName = _exePath;
				p.StartInfo.Arguments =
					string.Format(_commandLineFormat, file == null ? null : file.Replace("\"", string.Empty));
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				try {
					p.Start();
					// Waits at most five seconds; if the scanner is still running, ExitCode throws
					// and the catch returns Error.
					p.WaitForExit(5000);
					return (ScanResult) p.ExitCode;
				} catch {
					return ScanResult.Error;
				} //try/catch
			} else {
				return ScanResult.OK;
			}
		}

    }
}
