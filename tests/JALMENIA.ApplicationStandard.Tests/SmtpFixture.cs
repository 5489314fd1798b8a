/*
 * xUnit creates one instance for the "Smtp" collection. It copies servers.xml beside the
 * application's startup path, empties the Maildir and starts aiosmtpd as a python3 child process.
 * Stop and Start let a test take the server down and bring it back. Dispose stops it and removes
 * the copied servers.xml.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    /// <summary>
    /// Starts Debian's aiosmtpd on the port of Configs\servers.xml, keeping every message in a Maildir,
    /// and puts servers.xml beside the executable, where ServiceMailContainer reads it.
    /// </summary>
    public class SmtpFixture : IDisposable
    {
        public const string Maildir = "/tmp/JALMENIA.ApplicationStandard.Tests/Maildir";
        /// <summary>
        /// This must match the port that Configs/servers.xml gives the mail sender.
        /// </summary>
        private const int Port = 2525;
        private readonly string _servers = Path.Combine(System.Windows.Forms.Application.StartupPath, "servers.xml");
        private Process _server;

        public SmtpFixture()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configs/servers.xml"), _servers, true);
            if (Directory.Exists(Maildir))
                Directory.Delete(Maildir, true);
            // Only the parent folder is created here; the Maildir itself is left to the server's
            // Mailbox handler.
            Directory.CreateDirectory(Path.GetDirectoryName(Maildir));
            Start();
        }

        public void Start()
        {
            // -n skips aiosmtpd's setuid step, -l sets the listen address, and -c picks the
            // Mailbox handler, which receives the Maildir path as its argument.
            ProcessStartInfo startInfo = new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + Port + " -c aiosmtpd.handlers.Mailbox " + Maildir);
            startInfo.UseShellExecute = false;
            _server = Process.Start(startInfo);
            // The loop tries to connect up to 101 times, 100 ms apart (about 10 seconds), and
            // rethrows the last SocketException if the port never opens.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException)
                {
                    if (i == 100)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        public void Stop()
        {
            _server.Kill();
            // Waiting for exit makes sure the process has ended before the caller goes on, for
            // example before a following Start.
            _server.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            File.Delete(_servers);
        }
    }

    /// <summary>
    /// Binds SmtpFixture to every class marked [Collection("Smtp")].
    /// </summary>
    [CollectionDefinition("Smtp")]
    public class SmtpCollection : ICollectionFixture<SmtpFixture>
    {
    }
}
