// Stand-in for SharePoint (assembly Microsoft.SharePoint): the settings that point the stand-in at
// this machine, and the ambient request state (current user, elevation) that SharePoint keeps per
// request. Not SharePoint's own code; see the README.
using System;
using System.Configuration;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;

[assembly: InternalsVisibleTo("Zenvera.Host")]
[assembly: InternalsVisibleTo("Zenvera.Service.Tests")]

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Settings of the stand-in, read from the environment first and then from appSettings.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>The folder that stands for SharePoint's hive (holds TEMPLATE, ISAPI, WebServices...).</summary>
        internal const string HiveSetting = "ZENVERA_HIVE";
        /// <summary>The SQL Server stand-in's address as SqlClient's Data Source takes it ("host,port").</summary>
        internal const string SqlServerSetting = "ZENVERA_SQL_SERVER";
        internal const string SqlUserSetting = "ZENVERA_SQL_USER";
        internal const string SqlPasswordSetting = "ZENVERA_SQL_PASSWORD";
        /// <summary>Base address under which service application endpoints are served.</summary>
        internal const string ServicesUrlSetting = "ZENVERA_SERVICES_URL";
        /// <summary>The file the diagnostics service appends its trace and event lines to.</summary>
        internal const string LogFileSetting = "ZENVERA_LOG_FILE";

        internal static string Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                try
                {
                    value = ConfigurationManager.AppSettings[name];
                }
                catch (ConfigurationErrorsException)
                {
                    value = null;
                }
            }
            return string.IsNullOrEmpty(value) ? null : value;
        }

        internal static string RequiredSetting(string name)
        {
            string value = Setting(name);
            if (value == null)
            {
                throw new InvalidOperationException("The stand-in setting " + name + " is not set (environment or appSettings).");
            }
            return value;
        }

        /// <summary>Maps a hive-relative path written with either separator to a file-system path.</summary>
        internal static string HivePath(string relative)
        {
            string root = RequiredSetting(HiveSetting);
            relative = (relative ?? string.Empty).Replace('\\', '/').TrimStart('/');
            return Path.GetFullPath(Path.Combine(root, relative));
        }

        [ThreadStatic]
        private static string threadUser;

        [ThreadStatic]
        private static int elevation;

        /// <summary>The account elevated code runs as.</summary>
        internal const string SystemAccount = "SHAREPOINT\\system";

        /// <summary>
        /// The login of the user the current request or thread runs as: the system account while
        /// elevated, else the user the host set for the request, else the thread's own user.
        /// </summary>
        internal static string CurrentLogin
        {
            get
            {
                if (elevation > 0)
                {
                    return SystemAccount;
                }
                HttpContext http = HttpContext.Current;
                if (http != null && http.Items.Contains(UserItem))
                {
                    return (string)http.Items[UserItem];
                }
                return threadUser ?? SystemAccount;
            }
        }

        internal const string UserItem = "StandIn.User";

        /// <summary>Sets the user the calling thread runs as (the host and the tests use it).</summary>
        internal static void SetThreadUser(string login)
        {
            threadUser = login;
        }

        internal static void Elevate(Action code)
        {
            elevation++;
            try
            {
                code();
            }
            finally
            {
                elevation--;
            }
        }
    }
}
