/*
 * Provides helpers for a SharePoint service application. They provision its database, list service
 * applications of a given type, and run stored procedures and SQL against the service application
 * database for locations, SIDs and group membership. Each query opens its own SqlConnection from
 * the WCF service's connection string and disposes it with using. Membership procedures return one
 * NVARCHAR output string joined by ";#", which is split into an array. A static instance built at
 * type initialisation runs ServiceHelpers.InitialiseDiagnostics, so the shared static traceDetails
 * is ready before any static method logs with it.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Zenvera.Service.Administration;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Zenvera.Service.TimerJobs;
#endregion

namespace Zenvera.Service.Helpers
{
    internal class DatabaseHelpers
    {
        /// <summary>
        /// Filled by reference in the constructor, together with the static fields.
        /// </summary>
        private RAULogger rauLogger;

        /// <summary>
        /// Shared by all callers. GetLocation passes it to Diagnostics when it logs a failure.
        /// </summary>
        public static TraceDetails traceDetails = null;
        /// <summary>
        /// Passed by ref to ServiceHelpers.InitialiseDiagnostics along with the diagnostics fields.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Made once so that traceDetails is set before a static method logs with it.
        /// </summary>
        private static readonly DatabaseHelpers diagnostics = new DatabaseHelpers();
        
        public DatabaseHelpers()
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        //DatabaseHelpers.ProvisionDatabase
        internal static void ProvisionDatabase(SPDatabaseParameters databaseParameters, ZenveraServiceApplication app, out ZenveraDatabase serviceAppDb)
        {
            // Reuses the application's existing database. A new one is created only when the
            // application has none and parameters are given; otherwise the out value stays null.
            serviceAppDb = (app != null) ? app.Database : null;
            if (serviceAppDb == null && databaseParameters != null)
            {
                // SPDuplicateObjectException and SPUncleanDatabaseException are thrown on to the
                // caller: the database object was then neither provisioned nor saved.
                try
                {
                    // Each call makes a new object id, even when the named database already exists
                    // on the server.
                    serviceAppDb = new ZenveraDatabase(databaseParameters, Guid.NewGuid());
                    if (serviceAppDb.Exists)
                    {
                        // The database is already present on the server, so only the configuration
                        // object is saved.
                        serviceAppDb.Update(true);
                    }
                    else
                    {
                        // The steps run in order: create the database, grant the owner account
                        // access, then save the configuration object. The object is therefore
                        // saved only after the database exists.
                        serviceAppDb.Provision();
                        serviceAppDb.GrantOwnerAccessToDatabaseAccount();
                        serviceAppDb.Update();
                    }
                }
                catch (SPDuplicateObjectException)
                {
                    throw;
                }
                catch (SPUncleanDatabaseException)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Example: Guid 1b4e28ba-2fa1-11d2-883f-0016d3cca427 becomes
        /// "_1b4e28ba2fa111d2883f0016d3cca427". That is 33 characters, all of them lower-case hex
        /// apart from the underscore.
        /// </summary>
        internal static string GetGuidSuffixForDBCreation()
        {
            Guid gd = Guid.NewGuid();
            return String.Format("_{0}", gd.ToString().Replace("-",""));
        }

        /// <summary>
        /// Finds the farm's service of type K and returns its applications that are of type T. The
        /// list is empty when the service is not registered or has none of type T.
        /// </summary>
        internal static List<T> GetApplications<T, K>() where T : SPIisWebServiceApplication where K : SPIisWebService
        {
            K svc = SPFarm.Local.Services.GetValue<K>();
            List<T> apps = new List<T>();
            if (svc != null)
            {
                T thisapp;

                foreach (SPServiceApplication app in svc.Applications)
                {
                    thisapp = app as T;
                    if (thisapp != null)
                    {
                        apps.Add(thisapp);
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// False, with the reason in message, when the name is empty or another application T of
        /// service K already has it (names compare without regard to case).
        /// </summary>
        internal static bool IsServiceApplicationNameValid<T, K>(string name, out string message) where T : SPIisWebServiceApplication where K : SPIisWebService
        {
            // Stays null when the name is valid.
            message = null;
            // A name made only of whitespace fails here too, because of the Trim check.
            if (string.IsNullOrEmpty(name) || name.Trim().Length == 0)
            {
                message = "A service application name must be given.";
                return false;
            }
            // Checks every existing application of type T. The first case-insensitive match, such
            // as "Reports" against "REPORTS", rejects the name.
            foreach (T app in GetApplications<T, K>())
            {
                if (string.Equals(app.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    message = string.Format("A service application named \"{0}\" already exists.", name);
                    return false;
                }
            }
            return true;
        }

        internal static Location GetLocation(Guid locationId, ZenveraForSharePointWCFService lfsWcfService, ref RAULogger rauLogger)
        {
            Location location = null;
            const string SQL_STATEMENT = "[dbo].[procLocationSELECT]";

            using (var conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
            {
                conn.Open();
                try
                {
                    using (var comm = new SqlCommand(SQL_STATEMENT))
                    {
                        comm.CommandType = CommandType.StoredProcedure;
                        SqlParameter parFarmId = new SqlParameter("@FarmId", SqlDbType.UniqueIdentifier);
                        parFarmId.Direction = ParameterDirection.Output;
                        comm.Parameters.Add(parFarmId);

                        SqlParameter parSiteId = new SqlParameter("@SiteId", SqlDbType.UniqueIdentifier);
                        parSiteId.Direction = ParameterDirection.Output;
                        comm.Parameters.Add(parSiteId);

                        SqlParameter parWebId = new SqlParameter("@WebId", SqlDbType.UniqueIdentifier);
                        parWebId.Direction = ParameterDirection.Output;
                        comm.Parameters.Add(parWebId);

                        SqlParameter parListId = new SqlParameter("@ListId", SqlDbType.UniqueIdentifier);
                        parListId.Direction = ParameterDirection.Output;
                        comm.Parameters.Add(parListId);

                        SqlParameter parFarmTitle = new SqlParameter("@FarmTitle", SqlDbType.NVarChar);
                        parFarmTitle.Direction = ParameterDirection.Output;
                        // Variable-length output parameters need a Size. Titles longer than 200
                        // characters come back truncated.
                        parFarmTitle.Size = 200;
                        comm.Parameters.Add(parFarmTitle);

                        SqlParameter parSiteTitle = new SqlParameter("@SiteTitle", SqlDbType.NVarChar);
                        parSiteTitle.Direction = ParameterDirection.Output;
                        parSiteTitle.Size = 200;
                        comm.Parameters.Add(parSiteTitle);

                        SqlParameter parWebTitle = new SqlParameter("@WebTitle", SqlDbType.NVarChar);
                        parWebTitle.Direction = ParameterDirection.Output;
                        parWebTitle.Size = 200;
                        comm.Parameters.Add(parWebTitle);

                        SqlParameter parListTitle = new SqlParameter("@ListTitle", SqlDbType.NVarChar);
                        parListTitle.Direction = ParameterDirection.Output;
                        parListTitle.Size = 200;
                        comm.Parameters.Add(parListTitle);

                        comm.Parameters.AddWithValue("@LocationId", locationId);

                        comm.Connection = conn;
                        // With no affected-row count reported, ExecuteNonQuery returns -1, which
                        // this code treats as success. Any other count is handled as "not found".
                        int rc = comm.ExecuteNonQuery();
                        if (rc == -1)
                        {
                            // If any output is DBNull, its cast throws InvalidCastException, which
                            // the catch below handles.
                            location = new Location((Guid)comm.Parameters["@FarmId"].Value, (string)comm.Parameters["@FarmTitle"].Value
                                , (Guid)comm.Parameters["@SiteId"].Value, (string)comm.Parameters["@SiteTitle"].Value
                                , (Guid)comm.Parameters["@WebId"].Value, (string)comm.Parameters["@WebTitle"].Value
                                , (Guid)comm.Parameters["@ListId"].Value, (string)comm.Parameters["@ListTitle"].Value
                            );
                        }
                        else
                        {
                            throw new SPException(string.Format("GetLocation() rc={0}  LocationId: {1} not found in database?", rc, locationId.ToString()));
                        }
                    }
                }
                catch (Exception exx)
                {
                    // Event 6800 gives 6800 % 1000 = 800, which is over 500, so the failure is
                    // flagged as critical on the logger.
                    Diagnostics.LogToOperations(exx, 6800, EventSeverity.ErrorCritical, ref rauLogger, DatabaseHelpers.traceDetails);
                }
                return location;
            }
        }

        internal static string[] GetSecurityGroupMembers(string groupName, string groupSID, bool verboseTracingEnabled, ZenveraForSharePointWCFService lfsWcfService, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            // groupName must have the form "DOMAIN\Group". For example, "CORP\Sales" gives "CORP"
            // and "Sales"; a name without a backslash fails at index 1.
            string[] adGroupUserSplit = groupName.Split('\\');

            string[] usersInGroup = GetSecurityGroupMembersFromDatabase(groupSID, lfsWcfService);
            // Membership cached in the database wins. The directory lookup runs only when the
            // database returns no members.
            if (usersInGroup.Length > 0)
            {
                return usersInGroup;
            }

            return UsersGroupsAndAudiencesJob.SetupADSecurityGroupOrDistributionListAndMembers(adGroupUserSplit[0], adGroupUserSplit[1], verboseTracingEnabled, lfsWcfService, ref rauLogger, traceDetails);
        }

        /// <summary>
        /// Returns the members stored for a group SID, or an empty array when the output string has
        /// no entries.
        /// </summary>
        internal static string[] GetSecurityGroupMembersFromDatabase(string groupSid, ZenveraForSharePointWCFService lfsWcfService)
        {
            string[] users = new string[] { };
            const string SQL_STATEMENT = "[dbo].[procGetGroupMembersSELECT]";

            using (var conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
            {
                conn.Open();
                using (var comm = new SqlCommand(SQL_STATEMENT))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    comm.Connection = conn;
                    comm.Parameters.AddWithValue("@SID", groupSid);
                    SqlParameter parUsers = new SqlParameter("@Users", SqlDbType.NVarChar);
                    parUsers.Direction = ParameterDirection.Output;
                    // int.MaxValue asks for an unlimited NVARCHAR output, so a large member list
                    // is not cut off.
                    parUsers.Size = int.MaxValue;
                    comm.Parameters.Add(parUsers);
                    int rc = comm.ExecuteNonQuery();
                    //rc == -1 because CREATE or ALTER PROCEDURE statements are sometimes returned as the first result, regardless of SET NOCOUNT ON or OFF. 
                    //Therefore, you may also have to call SqlDataReader.NextResult to access the actual row count.(sqlDataReader.RecordsAffected)
                    users = ((string)comm.Parameters["@Users"].Value).Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            return users;
        }

        /// <summary>
        /// Returns the SID stored for a login, with surrounding spaces removed.
        /// </summary>
        internal static string GetSidFromLoginInDatabase(string loginName, ZenveraForSharePointWCFService lfsWcfService)
        {
            string sid = null;
            const string SQL_STATEMENT = "[dbo].[procGetUsersSidSELECT]";

            using (var conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
            {
                conn.Open();
                using (var comm = new SqlCommand(SQL_STATEMENT))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    comm.Connection = conn;
                    comm.Parameters.AddWithValue("@LoginName", loginName);
                    SqlParameter parUsers = new SqlParameter("@SID", SqlDbType.NVarChar);
                    parUsers.Direction = ParameterDirection.Output;
                    // The SID output is limited to 68 characters.
                    parUsers.Size = 68;
                    comm.Parameters.Add(parUsers);
                    int rc = comm.ExecuteNonQuery();
                    //rc == -1 because CREATE or ALTER PROCEDURE statements are sometimes returned as the first result, regardless of SET NOCOUNT ON or OFF. 
                    //Therefore, you may also have to call SqlDataReader.NextResult to access the actual row count.(sqlDataReader.RecordsAffected)
                    sid = ((string)comm.Parameters["@SID"].Value).Trim();
                }
            }
            return sid;
        }

        /// <summary>
        /// Returns the Id of the first Users row with this Sid. A null sid is sent as an empty
        /// string. When no row matches, it throws SqlNullValueException.
        /// </summary>
        internal static int GetUsersTableIdForSid(string sid, string databaseConnectionString)
        {
            const string SQL_STATEMENT = "SELECT Id FROM Users WHERE Sid = @Sid";

            using (var conn2 = new SqlConnection(databaseConnectionString))
            {
                conn2.Open();
                using (var comm = new SqlCommand(SQL_STATEMENT))
                {
                    comm.CommandType = CommandType.Text;
                    comm.Connection = conn2;
                    // A parameter instead of string formatting keeps the Sid out of the SQL text.
                    comm.Parameters.AddWithValue("@Sid", sid ?? string.Empty);
                    using (SqlDataReader reader = comm.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                return (int)reader[reader.GetOrdinal("Id")];
                            }
                        }
                        reader.Close();
                    }
                }
            }
            throw new SqlNullValueException(string.Format("GetUsersTableIdForSid() not found for sid: {0}", sid));
        }

        /// <summary>
        /// Returns the members of a SharePoint group by name, and expands domain groups according
        /// to the integer flag. The member count is traced at Verbose level.
        /// </summary>
        internal static string[] GetSPGroupMembersFromDatabase(SPSite site, string groupName, int expandDomainGroups, ZenveraForSharePointWCFService lfsWcfService, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            string[] users = new string[] { };
            const string SQL_STATEMENT = "[dbo].[procGetSPGroupMembersSELECT]";

            using (var conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
            {
                conn.Open();
                using (var comm = new SqlCommand(SQL_STATEMENT))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    comm.Connection = conn;
                    comm.Parameters.AddWithValue("@SPGroupName", groupName);
                    comm.Parameters.AddWithValue("@ExpandDomainGroups", expandDomainGroups);
                    SqlParameter parUsers = new SqlParameter("@Users", SqlDbType.NVarChar);
                    parUsers.Direction = ParameterDirection.Output;
                    parUsers.Size = int.MaxValue;
                    comm.Parameters.Add(parUsers);
                    int rc = comm.ExecuteNonQuery();
                    //rc == -1 because CREATE or ALTER PROCEDURE statements are sometimes returned as the first result, regardless of SET NOCOUNT ON or OFF. 
                    //Therefore, you may also have to call SqlDataReader.NextResult to access the actual row count.(sqlDataReader.RecordsAffected)
                    users = ((string)comm.Parameters["@Users"].Value).Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);

                    // Traces a message such as "[dbo].[procGetSPGroupMembersSELECT] Members=3".
                    Diagnostics.TraceToDeveloper(string.Format("{0} Members={1}", SQL_STATEMENT, users.Length), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                }
            }
            return users;
        }

        /// <summary>
        /// Calls the same procedure as GetSecurityGroupMembersFromDatabase, keyed by a distribution
        /// list SID.
        /// </summary>
        internal static string[] GetDistributionListMembersFromDatabase(string dlSid, ZenveraForSharePointWCFService lfsWcfService)
        {
            string[] users = new string[] { };
            const string SQL_STATEMENT = "[dbo].[procGetGroupMembersSELECT]";

            using (var conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
            {
                conn.Open();
                using (var comm = new SqlCommand(SQL_STATEMENT))
                {
                    comm.CommandType = CommandType.StoredProcedure;
                    comm.Connection = conn;
                    comm.Parameters.AddWithValue("@SID", dlSid);
                    SqlParameter parUsers = new SqlParameter("@Users", SqlDbType.NVarChar);
                    parUsers.Direction = ParameterDirection.Output;
                    parUsers.Size = int.MaxValue;
                    comm.Parameters.Add(parUsers);
                    int rc = comm.ExecuteNonQuery();
                    //rc == -1 because CREATE or ALTER PROCEDURE statements are sometimes returned as the first result, regardless of SET NOCOUNT ON or OFF. 
                    //Therefore, you may also have to call SqlDataReader.NextResult to access the actual row count.(sqlDataReader.RecordsAffected)
                    users = ((string)comm.Parameters["@Users"].Value).Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            return users;
        }

        /// <summary>
        /// Looks up a survey's location id by row id and resolves it through GetLocation. It
        /// returns null when the row is missing or GetLocation fails.
        /// </summary>
        internal static Location GetSurveyLocationById(int id, ZenveraForSharePointWCFService lfsWcfService, ref RAULogger rauLogger)
        {
            Location location = null;
            const string SQL_STATEMENT = "SELECT SurveyLocationId FROM rauEnabledSurveys WHERE Id = {0}";

            using (var conn = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
            {
                conn.Open();
                // The integer id is written into the SQL text. For example, id 12 gives "... WHERE
                // Id = 12".
                using (var comm = new SqlCommand(string.Format(SQL_STATEMENT, id.ToString())))
                {
                    comm.CommandType = CommandType.Text;
                    comm.Connection = conn;
                    using (SqlDataReader reader = comm.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            // GetLocation opens a second connection while this reader is still
                            // open. Only the first matching row is used.
                            location = DatabaseHelpers.GetLocation((Guid)reader[reader.GetOrdinal("SurveyLocationId")], lfsWcfService, ref rauLogger);
                        }
                        reader.Close();
                    }
                }
            }
            return location;
        }

    }
}
