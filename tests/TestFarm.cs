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

        /// <summary>
        /// A new farm from the example farm file, the tests running as its default user.
        /// </summary>
        internal static void Load()
        {
            Environment.SetEnvironmentVariable("ZENVERA_HIVE", Path.Combine(Root, "src"));
            Environment.SetEnvironmentVariable("ZENVERA_HTTP_PORT", "18080");
            Environment.SetEnvironmentVariable("ZENVERA_CA_PORT", "18081");
            FarmFile.Load(Path.Combine(Root, "host", "farm.xml"));
            StandIn.SetThreadUser(FarmFile.DefaultUser);
        }
    }
}
