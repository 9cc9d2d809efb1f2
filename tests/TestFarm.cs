using System;
using System.IO;
using Microsoft.SharePoint;
using Xunit;
using Zenvera.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// Builds the example farm (host/farm.xml) on the stand-ins, with the hive at src/.
    /// </summary>
    internal static class TestFarm
    {
        internal static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Zenvera.slnx")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }

        private static SqlServerStandIn.Server sqlServer;

        /// <summary>
        /// The SQL Server stand-in, started once in process on a free port, with its data in a new
        /// folder; the farm's databases go to it.
        /// </summary>
        internal static void StartSqlServer()
        {
            if (sqlServer == null)
            {
                string data = Path.Combine(Path.GetTempPath(), "zenvera-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(data);
                sqlServer = new SqlServerStandIn.Server(data);
                int port = sqlServer.Start(0);
                Environment.SetEnvironmentVariable("ZENVERA_SQL_SERVER", "127.0.0.1," + port);
            }
        }

        /// <summary>
        /// A new farm from the example farm file, the tests running as its default user.
        /// </summary>
        internal static void Load()
        {
            StartSqlServer();
            Environment.SetEnvironmentVariable("ZENVERA_HIVE", Path.Combine(Root, "src"));
            Environment.SetEnvironmentVariable("ZENVERA_HTTP_PORT", "18080");
            Environment.SetEnvironmentVariable("ZENVERA_CA_PORT", "18081");
            FarmFile.Load(Path.Combine(Root, "host", "farm.xml"));
            StandIn.SetThreadUser(FarmFile.DefaultUser);
        }
    }
}
