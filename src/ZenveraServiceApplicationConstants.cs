/*
 * Holds fixed names and settings for the service, its service application and proxy, and its
 * database: the database name, the relative path of the SQL create script and the collation.
 */
namespace Zenvera.Service
{
    public class ZenveraServiceApplicationConstants
    {
        public static readonly string ServiceFullName = "Zenvera Service";
        public static readonly string ServiceApplicationFullName = "Telvelix Service Application";
        public static readonly string ServiceProxyFullName = "Telvelix Service Application Proxy";
        public static readonly string ServiceDescription = "Service Application for Telvelix";
        public static readonly string ServiceProxyDescription = "Service Application Proxy for Telvelix";
        public static readonly string ServiceDatabaseName = "ReadAndUnderstoodService";
        public static readonly string ServiceDatabaseSQLCreateScriptPath = "TEMPLATE/SQL/lfsDB.sql";
        /// <summary>
        /// A SQL Server collation name: case-insensitive, accent-sensitive, kana-sensitive and
        /// width-sensitive.
        /// </summary>
        public static readonly string ServiceDatabaseCollation = "Latin1_General_CI_AS_KS_WS";
    }
}
