using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.SharePoint;
using Xunit;
using Zenvera.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// Builds the example farm (host/farm.xml) on the stand-ins, with the hive at src/, the SQL
    /// Server stand-in in process and free loopback ports for the web applications.
    /// </summary>
    internal static class TestFarm
    {
        internal static readonly string Root = FindRoot();

        private static SqlServerStandIn.Server sqlServer;

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Zenvera.slnx")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The settings every test and the in-process host share, set once for the process.
        /// </summary>
        internal static void Settings()
        {
            if (sqlServer != null)
            {
                return;
            }
            string data = Path.Combine(Path.GetTempPath(), "zenvera-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            sqlServer = new SqlServerStandIn.Server(data);
            Environment.SetEnvironmentVariable("ZENVERA_SQL_SERVER", "127.0.0.1," + sqlServer.Start(0));
            Environment.SetEnvironmentVariable("ZENVERA_HIVE", Path.Combine(Root, "src"));
            Environment.SetEnvironmentVariable("ZENVERA_LOG_FILE", Path.Combine(data, "diagnostics.log"));
            Environment.SetEnvironmentVariable("ZENVERA_HTTP_PORT", FreePort().ToString());
            string ca = FreePort().ToString();
            Environment.SetEnvironmentVariable("ZENVERA_CA_PORT", ca);
            Environment.SetEnvironmentVariable("ZENVERA_SERVICES_URL", "http://localhost:" + ca + "/");
            MailFolder = Path.Combine(data, "mail");
            new SmtpStandIn.Server(MailFolder).Start(2525);
        }

        /// <summary>
        /// Where the SMTP stand-in (on the port host/Web.config names) writes the mails.
        /// </summary>
        internal static string MailFolder { get; private set; }

        /// <summary>
        /// A new farm from the example farm file, the tests running as its default user.
        /// </summary>
        internal static void Load()
        {
            Settings();
            FarmFile.Load(Path.Combine(Root, "host", "farm.xml"));
            StandIn.SetThreadUser(FarmFile.DefaultUser);
        }
    }
}
