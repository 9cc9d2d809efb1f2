// Stand-in for SharePoint (assembly Microsoft.SharePoint): databases of the farm. They live on the
// SQL Server stand-in that a setting names, reached through SqlClient. Not SharePoint's own code;
// see the README.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Administration
{
    public enum SPDatabaseParameterOptions
    {
        None = 0,
        GenerateUniqueName = 1
    }

    public sealed class SPDatabaseParameters
    {
        private SPDatabaseParameters()
        {
        }

        public string Database { get; private set; }

        public string Server { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public string FailoverPartner { get; private set; }

        /// <summary>Parameters for a database of this name on the farm's default database server.</summary>
        public static SPDatabaseParameters CreateParameters(string databaseName, SPDatabaseParameterOptions options)
        {
            return CreateParameters(databaseName, SPWebService.ContentService.DefaultDatabaseInstance.NormalizedDataSource, null, null, null, options);
        }

        public static SPDatabaseParameters CreateParameters(string databaseName, string databaseServer, string username, string password, string failoverPartner, SPDatabaseParameterOptions options)
        {
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentNullException("databaseName");
            }
            SPDatabaseParameters parameters = new SPDatabaseParameters();
            parameters.Database = options == SPDatabaseParameterOptions.GenerateUniqueName ? databaseName + "_" + Guid.NewGuid().ToString("N") : databaseName;
            parameters.Server = databaseServer;
            parameters.Username = username;
            parameters.Password = password;
            parameters.FailoverPartner = failoverPartner;
            return parameters;
        }
    }

    public class SPDatabase : SPPersistedObject
    {
        /// <summary>Names of the database options a create script's caller may set; [2] is AUTO_CLOSE.</summary>
        protected static readonly string[] SqlDatabaseOption = new string[] { "ANSI_NULLS", "ANSI_PADDING", "AUTO_CLOSE", "AUTO_SHRINK", "AUTO_UPDATE_STATISTICS" };

        [Persisted]
        private string server;
        [Persisted]
        private string username;
        [Persisted]
        private string password;

        public SPDatabase()
        {
        }

        protected SPDatabase(SPDatabaseParameters parameters) : base(parameters.Database, SPFarm.Local)
        {
            this.server = parameters.Server;
            this.username = parameters.Username;
            this.password = parameters.Password;
        }

        public string NormalizedDataSource
        {
            get { return this.server; }
        }

        /// <summary>A SQL login connection string to this database on the SQL Server stand-in.</summary>
        public string DatabaseConnectionString
        {
            get { return ConnectionString(this.server, this.Name, this.username, this.password); }
        }

        internal static string ConnectionString(string server, string database, string username, string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.InitialCatalog = database;
            builder.UserID = username ?? StandIn.Setting(StandIn.SqlUserSetting) ?? "sa";
            builder.Password = password ?? StandIn.Setting(StandIn.SqlPasswordSetting) ?? string.Empty;
            builder.Encrypt = false;
            // Mono's SqlClient cannot finish a TransactionScope it enlisted in (the scope's end throws
            // TransactionAbortedException), so connections do not enlist; see the README.
            builder.Enlist = false;
            return builder.ConnectionString;
        }

        /// <summary>True when the database server holds a database of this name.</summary>
        public bool Exists
        {
            get { return DatabaseExists(this.DatabaseConnectionString); }
        }

        private static bool DatabaseExists(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            string name = builder.InitialCatalog;
            builder.InitialCatalog = "master";
            using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
            using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", name);
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        private static void ExecuteOnMaster(string connectionString, string format)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            string name = "[" + builder.InitialCatalog.Replace("]", "]]") + "]";
            builder.InitialCatalog = "master";
            using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
            using (SqlCommand command = new SqlCommand(string.Format(format, name), connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public override void Provision()
        {
            Provision(this.DatabaseConnectionString, null, null);
            base.Provision();
        }

        /// <summary>
        /// Creates the database the connection string names, sets the given options, then runs the
        /// create script batch by batch (split on GO lines).
        /// </summary>
        protected static void Provision(string connectionString, string scriptPath, Dictionary<string, bool> options)
        {
            if (!DatabaseExists(connectionString))
            {
                ExecuteOnMaster(connectionString, "CREATE DATABASE {0}");
            }
            if (options != null)
            {
                foreach (KeyValuePair<string, bool> option in options)
                {
                    ExecuteOnMaster(connectionString, "ALTER DATABASE {0} SET " + option.Key + (option.Value ? " ON" : " OFF"));
                }
            }
            if (scriptPath == null)
            {
                return;
            }
            string script = File.ReadAllText(scriptPath, Encoding.UTF8);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                foreach (string batch in Regex.Split(script, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0)
                    {
                        continue;
                    }
                    using (SqlCommand command = new SqlCommand(batch, connection))
                    {
                        command.CommandTimeout = 0;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>Drops the database from the server.</summary>
        public override void Unprovision()
        {
            if (DatabaseExists(this.DatabaseConnectionString))
            {
                SqlConnection.ClearAllPools();
                ExecuteOnMaster(this.DatabaseConnectionString, "DROP DATABASE {0}");
            }
            base.Unprovision();
        }

        /// <summary>Grants the farm account owner rights; the stand-in's one SQL login already has them.</summary>
        public void GrantOwnerAccessToDatabaseAccount()
        {
        }

        /// <summary>Grants an account a database role; the stand-in's one SQL login already has every role.</summary>
        protected internal void GrantAccess(SecurityIdentifier identity, string role)
        {
        }
    }
}
