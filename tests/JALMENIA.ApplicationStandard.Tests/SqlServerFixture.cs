/*
 * One instance per "SqlServer" collection starts the server built from stubs/SqlServer with
 * dotnet, on the port of the "ConnectionString" setting and with a freshly deleted database file.
 * It blocks until the server prints its first line, then creates the Category and Product tables
 * through SqlHelper. Dispose closes the server's standard input, waits up to 5 seconds and kills
 * the process if it is still running.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using JALMENIA.ApplicationStandard.ApplicationBlocks.Data;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) on the port of the "ConnectionString", with a
    /// fresh database file holding the tables of the tests' entities.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        private readonly Process _server;

        public SqlServerFixture()
        {
            // Repository.Built picks the output folder that matches the configuration the tests
            // were built in.
            string server = Repository.Built("SqlServer", "net10.0", "SqlServer.dll");
            string database = Path.Combine(Path.GetTempPath(), "JALMENIA.ApplicationStandard.Tests.db");
            // The trailing * also deletes any file whose name starts with the database file name,
            // not just the file itself.
            foreach (string file in Directory.GetFiles(Path.GetTempPath(), "JALMENIA.ApplicationStandard.Tests.db*"))
                File.Delete(file);
            string port = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString).DataSource.Split(',')[1];

            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "\"" + server + "\" " + port + " \"" + database + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            _server = Process.Start(startInfo);
            // Reading one line blocks until the server writes it, which serves as the readiness
            // signal; the text itself is ignored.
            _server.StandardOutput.ReadLine();

            SqlHelper.ExecuteNonQuery(CommandType.Text,
                "create table [Category] ([CategoryId] int identity(1,1) not null primary key, [Name] nvarchar(50) not null)");
            SqlHelper.ExecuteNonQuery(CommandType.Text,
                "create table [Product] ([ProductId] int identity(1,1) not null primary key, [Name] nvarchar(100) not null, " +
                "[Price] decimal(10,2) null, [Created] datetime null, [Active] bit null, [CategoryId] int null, [Notes] nvarchar(200) null)");
        }

        public void Dispose()
        {
            // Closing standard input is the shutdown signal; the 5-second wait bounds how long
            // Dispose can block before the kill.
            _server.StandardInput.Close();
            if (!_server.WaitForExit(5000))
                _server.Kill();
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
