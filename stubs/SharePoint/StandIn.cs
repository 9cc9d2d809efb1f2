// Stand-in for SharePoint (assembly Microsoft.SharePoint): the settings that point the stand-in at
// this machine, and the ambient request state (current user, elevation) that SharePoint keeps per
// request. Not SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Configuration;
using System.ServiceModel;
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
                IDictionary request = RequestItems;
                if (request != null && request.Contains(UserItem))
                {
                    return (string)request[UserItem];
                }
                return threadUser ?? SystemAccount;
            }
        }

        internal const string UserItem = "StandIn.User";

        /// <summary>The query parameter that carries a request's token to the WCF service it reaches.</summary>
        internal const string RequestToken = "StandInRequest";

        /// <summary>The items of requests that reach a WCF service, by token, while they run.</summary>
        internal static readonly ConcurrentDictionary<string, IDictionary> PendingRequests = new ConcurrentDictionary<string, IDictionary>();

        /// <summary>
        /// The items of the current request: its HttpContext's, or, in a WCF operation (which
        /// Mono runs without an HttpContext), those of the request whose token its address carries.
        /// </summary>
        internal static IDictionary RequestItems
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    return HttpContext.Current.Items;
                }
                OperationContext operation = OperationContext.Current;
                if (operation == null || operation.IncomingMessageHeaders.To == null)
                {
                    return null;
                }
                string token = HttpUtility.ParseQueryString(operation.IncomingMessageHeaders.To.Query)[RequestToken];
                IDictionary items;
                return token != null && PendingRequests.TryGetValue(token, out items) ? items : null;
            }
        }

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
