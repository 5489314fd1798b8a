/*
 * Starts the example web site under mono in a separate WebHost process once for all test classes
 * in the WebHost collection, and stops it after they all finish.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    /// <summary>
    /// Starts the web server stand-in (stubs/WebHost) on the example site, examples/Web.
    /// </summary>
    public class WebHostFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:8090/";
        private readonly Process _host;

        public WebHostFixture()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Repository.Built("WebHost", "net48", "WebHost.exe") + "\" 8090 \"" + Repository.File("examples/Web") + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            _host = Process.Start(startInfo);
            // Blocks until the host writes its first line of output, so tests begin only after
            // that.
            _host.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Standard input is closed first, and the process is killed only if it has not exited
            // within 5000 ms.
            _host.StandardInput.Close();
            if (!_host.WaitForExit(5000))
                _host.Kill();
        }
    }

    [CollectionDefinition("WebHost")]
    public class WebHostCollection : ICollectionFixture<WebHostFixture>
    {
    }
}
