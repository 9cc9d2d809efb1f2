/*
 * Reconciles the users and groups stored in each service application's database with Active
 * Directory and SharePoint, and runs as a timer job through Execute. For each registered
 * application instance, Execute first checks every stored user by SID in that user's domain. It
 * flags users that are no longer found as deleted and upserts those whose name, account name,
 * email or enabled state changed. It then walks the stored groups and hands each one to
 * ADGroupValidation or SPGroupValidation by type, and both diff stored members against live
 * members before sending newcomers and leavers to separate procedures as XML. The static methods
 * build a group and its members from scratch, turn claim-encoded logins into DOMAIN\account form,
 * and resolve comma-separated accounts to SIDs.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Transactions;
using System.Xml;
using Zenvera.Service.Helpers;
using System.Data;
using Zenvera.Service.Administration;

namespace Zenvera.Service.TimerJobs
{
    /// <summary>
    /// Job definition attached to an SPService. Execute is the entry point, and the two private
    /// validation methods run inside it for each stored group. The instance methods share state
    /// through the lfsWcfService and logonDomain fields, so they depend on Execute having set those
    /// fields for the current application and row.
    /// </summary>
    public class UsersGroupsAndAudiencesJob : SPServiceJobDefinition
    {
        /// <summary>
        /// Static, so it is shared by every instance and by the static helpers.
        /// SetupSPGroupAndMembers and the GetSIDSForAccounts overloads read this field directly
        /// rather than taking it as a parameter. They therefore trace with whatever a constructed
        /// job last stored here through InitialiseDiagnostics.
        /// </summary>
        public static TraceDetails traceDetails = null;
        /// <summary>
        /// Passed by reference to ServiceHelpers.InitialiseDiagnostics together with traceDetails.
        /// Because it is static, every job instance hands over the same lock object.
        /// </summary>
        private static object _lock = new Object();
        /// <summary>
        /// Passed by reference into every Diagnostics call in this class, so the callee can replace
        /// the logger instance that later calls use.
        /// </summary>
        private RAULogger rauLogger = null;
        /// <summary>
        /// Domain part of the login or group name being processed. Execute overwrites it for every
        /// user row and ADGroupValidation overwrites it for every group. It chooses the
        /// PrincipalContext domain and, upper-cased, becomes the prefix of the login and group
        /// names written back to the database.
        /// </summary>
        private String logonDomain = null;
        /// <summary>
        /// Wraps the service application currently being processed, and Execute replaces it at the
        /// start of each iteration. Every database connection string in the instance methods comes
        /// from here, so SPGroupValidation and ADGroupValidation must run only after Execute has
        /// assigned it.
        /// </summary>
        private ZenveraForSharePointWCFService lfsWcfService = null;

        /// <summary>
        /// Parameterless constructor, as SharePoint persisted objects such as job definitions need
        /// one. It sets up diagnostics and takes the title from a constant, unlike the named
        /// constructor below.
        /// </summary>
        public UsersGroupsAndAudiencesJob()
			: base()
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

			this.Title = serviceConsts.usersGroupsAndAudiencesTimerJob;
        }

        /// <summary>
        /// Named constructor that binds the job to its service. It sets up diagnostics exactly as
        /// the parameterless constructor does, then uses the job name itself as the title.
        /// </summary>
        public UsersGroupsAndAudiencesJob(string name, SPService service)
            : base(name, service)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);

            this.Title = name;
        }

 

        /// <summary>
        /// Fixed description text returned for this job definition.
        /// </summary>
        public override string Description
        {
            get { return "Group and Audience maintenance."; }
        }


        /// <summary>
        /// Runs one full reconciliation pass over every application instance named in the service's
        /// instance list. For each instance it runs the user phase, and then runs the group phase
        /// only if the users query returned rows. A stop request ends the whole loop after the
        /// current user row. An exception inside an instance is logged and processing moves on to
        /// the next instance, except for errors raised before the try block, which leave Execute.
        /// </summary>
        public override void Execute(SPJobState jobState)
        {
            Diagnostics.TraceToDeveloper("++Execute()", 0, TraceSeverity.Medium,ref rauLogger, traceDetails);

            // The instance list is a named child object of the service. When it is missing, the
            // job logs a critical event and returns before reporting any progress.
            ServiceApplicationInstanceNames applications = Service.GetChild<ServiceApplicationInstanceNames>("lsaServiceApplicationInstanceNames");
            if (applications == null)
            {
                string message = String.Format(" SNO Error no instances found for service application named: {0}", "lsaServiceApplicationInstanceNames");
                Diagnostics.LogToOperations(message, 4800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                return;
            }

            // Progress starts at zero and rises once per finished application instance, as
            // computed at the end of the loop.
            UpdateProgress(0);

            // cnt counts the processed instances for the progress figure. stopRequested carries a
            // stop request from the innermost row loop out through the nested using blocks, so the
            // instance loop can be left as well.
            int cnt = 0;
            Boolean stopRequested = false;

            foreach (String app in applications.InstanceNames)
            {
                // Each instance name is looked up as a child of the service and wrapped. This
                // assignment sits outside the try block, so a failure here or in the trace below
                // ends Execute itself rather than just this instance.
                ZenveraServiceApplication lsa = Service.GetChild<ZenveraServiceApplication>(app);
                lfsWcfService = new ZenveraForSharePointWCFService(lsa);

                String message1 = String.Format("Processing Users, Groups and Audiences for application: {0} Database: {1}", app, lfsWcfService.Database.DatabaseConnectionString);
                Diagnostics.TraceToDeveloper(message1, 0, TraceSeverity.Medium,ref rauLogger, traceDetails);

                //For each user in [dbo].[Users] check the user exists in AD and return all account info. Update the card if changes found.
                //If the lookup returns null then the user doesn't exist so flag the user as deleted.
                try
                {
                    // Gates the group phase: groups are reconciled only when at least one current
                    // user row came back.
                    Boolean hasUsers = false;

                    //Get all the [dbo].[Users].[SID]
                    using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                    {
                        // This connection stays open for the whole user pass and is reused by both
                        // the delete-flag command and the upsert command for each row.
                        dbConnection.Open();

                        using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGetCurrentUsersSELECT]"))
                        {
                            sqlCommand.CommandType = CommandType.StoredProcedure;
                            sqlCommand.Connection = dbConnection;

                            using (SqlDataReader reader = sqlCommand.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    hasUsers = true;

                                    DataTable dataTable = new DataTable();
                                    // The rows are copied into a DataTable and the reader is
                                    // closed before any update runs. A SqlConnection cannot run
                                    // another command while a data reader is still open on it, so
                                    // the updates below need the reader gone.
                                    dataTable.Load(reader);
                                    reader.Close();

                                    foreach (DataRow dataRow in dataTable.Rows)
                                    {
                                        // LoginName is expected as DOMAIN\account. With no
                                        // backslash the split yields one element and the whole
                                        // login becomes the domain. The sAMAccountName comparison
                                        // below then throws IndexOutOfRangeException, which the
                                        // outer catch logs, and that ends the rest of this
                                        // instance, including its group phase.
                                        String logon = (string)dataRow["LoginName"];

                                       
                                        String[] logonDomainAndsAMAccountName = logon.Split('\\');

                                        logonDomain = logonDomainAndsAMAccountName[0];

                                        // A new PrincipalContext is bound to each row's own
                                        // domain, so users from several domains can be checked in
                                        // one pass. The lookup is by SID rather than by name, so
                                        // an account renamed in AD is still found and counts as a
                                        // change instead of a deletion.
                                        using (PrincipalContext prin = new PrincipalContext(ContextType.Domain, logonDomain))
                                        {
                                            using (UserPrincipal user = UserPrincipal.FindByIdentity(prin, IdentityType.Sid,(String)dataRow["SID"]))
                                            {
                                                if (user == null) //if this returns null then the user doesn't exist in AD so flag the user as deleted
                                                {
                                                    // If the delete-flag call fails, the catch logs the
                                                    // failure and rethrows. The scope is then never
                                                    // completed, and the exception reaches the outer
                                                    // catch, which skips every remaining user and the
                                                    // group phase for this instance.
                                                    using (TransactionScope transactionScope = new TransactionScope())
                                                    {
                                                        try
                                                        {
                                                            using (SqlCommand sqlCommand2 = new SqlCommand("[dbo].[procFlagUserDeletedUPDATE]"))
                                                            {
                                                                sqlCommand2.CommandType = CommandType.StoredProcedure;
                                                                sqlCommand2.Connection = dbConnection;


                                                                sqlCommand2.Parameters.AddWithValue("@SID", (String)dataRow["SID"]);

                                                                sqlCommand2.ExecuteNonQuery();

                                                                Diagnostics.TraceToDeveloper(String.Format("[dbo].[procFlagUserDeletedUPDATE] User='{0}' (SID={1})", (String)dataRow["Name"], (string)dataRow["SID"]), 0, TraceSeverity.Medium,ref rauLogger, traceDetails);

                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            string message = String.Format(" EXCEPTION calling [dbo].[procFlagUserDeletedUPDATE] for User: {0}, SID: {1} ", (String)dataRow["Name"], (string)dataRow["SID"]);
                                                            Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                                            throw;
                                                        }

                                                        // Reached only when the delete-flag command ran
                                                        // without an exception.
                                                        transactionScope.Complete();
                                                    }
                                                }
                                                else
                                                {
                                                    Diagnostics.TraceToDeveloper(String.Format(" Parsing User='{0}' (SID={1})", (String)dataRow["Name"], (string)dataRow["SID"]), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                                    // One flag per compared field, with isChanged as
                                                    // their union. A single upsert carries all current
                                                    // values whenever any field differs, and the
                                                    // per-field flags only decide which values the trace
                                                    // marks with an asterisk.
                                                    Boolean isChanged = false;
                                                    Boolean isChangedName = false;
                                                    Boolean isChangedEmail = false;
                                                    Boolean isChangedSamAccountName = false;
                                                    Boolean isChangedEnabled = false;

                                                    // When either name contains a space the comparison
                                                    // is exact and case-sensitive; otherwise case is
                                                    // ignored. For example, stored "jdoe" and AD "JDoe"
                                                    // count as equal, but stored "John Smith" and AD
                                                    // "john smith" count as a change.
                                                    if ((user.Name.Contains(" ") || ((String)dataRow["Name"]).Contains(" "))) //I had problem with case insensitive and trailing characters.
                                                    {
                                                        if (user.Name != (String)dataRow["Name"])  
                                                        {
                                                            isChanged= isChangedName=true;
          
                                                        }
                                                    }
                                                    else if (user.Name.ToLower() != ((String)dataRow["Name"]).ToLower()) 
                                                    {
                                                        isChanged= isChangedName=true;
         
                                                    }

                                                    // Name changes are traced only when verbose tracing
                                                    // is on. The other field changes below are traced
                                                    // every time, at Verbose severity.
                                                    if (isChangedName && VerboseTracingEnabled)
                                                    {
                                                        Diagnostics.TraceToDeveloper(String.Format(" User account changed Name now: {0} was: {1}",
                                                            user.Name,(string)dataRow["Name"]), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
     
                                                    }

                                                    // Compares the AD sAMAccountName with the part of
                                                    // the stored login after the backslash, ignoring
                                                    // case. Stored "CORP\jdoe" against AD "JDoe" gives
                                                    // "jdoe" on both sides, so there is no change; AD
                                                    // "jdoe2" would set isChangedSamAccountName.
                                                    if (user.SamAccountName.ToLower() != ((String)dataRow["LoginName"]).Split('\\')[1].ToLower())
                                                    {
                                                        isChanged = isChangedSamAccountName=true;

                                                        Diagnostics.TraceToDeveloper(String.Format(" User account changed SamAccountName now: {0} was: {1}",
                                                             user.SamAccountName, (string)dataRow["LoginName"]), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
      
                                                    }

                                                    // A null AD email never counts as a change, so a
                                                    // stored address stays as it is when AD has none.
                                                    // When both exist the comparison is case-sensitive.
                                                    if (user.EmailAddress != null && user.EmailAddress != (String)dataRow["Email"])
                                                    {
                                                        isChanged = isChangedEmail=true;

                                                        Diagnostics.TraceToDeveloper(String.Format(" User account changed Email now: {0} was: {1}",
                                                             user.EmailAddress, (string)dataRow["Email"]), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
     
                                                       
                                                    }



                                                    // Enabled is a nullable bool, so a null value never
                                                    // equals the stored flag and counts as a change.
                                                    if (user.Enabled != (bool)dataRow["AccountEnabled"])
                                                    {
                                                        isChanged = isChangedEnabled=true;

                                                        Diagnostics.TraceToDeveloper(String.Format(" User account changed Enabled now: {0} was: {1}",
                                                            user.Enabled.ToString(), ((bool)dataRow["AccountEnabled"]).ToString()), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
      
                                                    }

                                                    // The upsert is wrapped in its own catch, which logs
                                                    // the failure and lets the loop continue with the
                                                    // next user. The delete-flag branch above rethrows
                                                    // instead.
                                                    if (isChanged)
                                                    {
                                                        try
                                                        {
                                                            //update the user
                                                            using (SqlCommand sqlCommand2 = new SqlCommand("[dbo].[procUpdateOrAddUserINSERT]"))
                                                            {
                                                                sqlCommand2.CommandType = CommandType.StoredProcedure;
                                                                // When AD has no display name, the name is built
                                                                // from the sAMAccountName with only its first letter
                                                                // upper-cased. For example, "jDOE" becomes "Jdoe".
                                                                sqlCommand2.Parameters.AddWithValue("@Name", String.IsNullOrEmpty(user.Name) ? user.SamAccountName.Substring(0,1).ToUpper()+user.SamAccountName.Substring(1).ToLower() : user.Name);
                                                                sqlCommand2.Parameters.AddWithValue("@SID", (String)dataRow["SID"]);
                                                                sqlCommand2.Parameters.AddWithValue("@Email", user.EmailAddress == null ? "" : user.EmailAddress); 
                                                                // The login is rebuilt as the upper-case domain from
                                                                // this row plus the lower-case account name. Domain
                                                                // "corp" with account "JDoe" gives "CORP\jdoe", so
                                                                // later runs compare against a normalised value.
                                                                sqlCommand2.Parameters.AddWithValue("@LoginName", String.Format("{0}\\{1}", logonDomain.ToUpper(), user.SamAccountName.ToLower())); 
                                                                // Value needs Enabled to be non-null; otherwise
                                                                // InvalidOperationException goes to the catch below,
                                                                // which logs it and continues with the next row.
                                                                sqlCommand2.Parameters.AddWithValue("@AccountEnabled", user.Enabled.Value ? 1 :0);
                                                                sqlCommand2.Connection = dbConnection;

                                                                sqlCommand2.ExecuteNonQuery();

                                                                Diagnostics.TraceToDeveloper(
                                                                    String.Format("Change detected to Name: {0}, LoginName: {1}, EMailAddress: {2}, or Enabled: {3} [dbo].[procUpdateOrAddUserINSERT] SID={4}",
                                                                    isChangedName ? (user.Name + "*") : user.Name,
                                                                    isChangedSamAccountName ? String.Format("{0}\\{1}*", logonDomain.ToUpper(), user.SamAccountName.ToLower()) : String.Format("{0}\\{1}", logonDomain.ToUpper(), user.SamAccountName.ToLower()),
                                                                    isChangedEmail ? (user.EmailAddress+ "*") : user.EmailAddress,
                                                                    isChangedEnabled ? (user.Enabled.ToString() + "*") : user.Enabled.ToString(),
                                                                   (string)dataRow["SID"]), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

               
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            string message = String.Format(" EXCEPTION calling [dbo].[procSetUserDeleteUPDATE] for User SID: {0} ", (string)dataRow["SID"]);
                                                            Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                                                        }
                                                    }
                                                }

                                            }

                                        }


                                        // The stop request is checked after each user row, so the
                                        // current user's update always finishes before the job
                                        // halts.
                                        if (jobState.ShouldStop)
                                        {
                                            stopRequested = true;
                                            break;
                                        }

                                    }
                                }

                            }
                        }
                    }

                    // A stop skips this instance's group phase and every remaining instance. It
                    // also skips this instance's progress update.
                    if (stopRequested)
                    {
                        break;
                    }

 
                    //This has to use forech over dbo.Groups to get a member count so you can _definitely_ tell if 
                    //there has been a group membership change.
                    if (hasUsers)
                    {
                        // The group phase opens a fresh connection because the one used for users
                        // was disposed when its using block ended.
                        using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                        {
                            dbConnection.Open();

                            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGetCurrentGroupsSELECT]"))
                            {
                                sqlCommand.CommandType = CommandType.StoredProcedure;
                                sqlCommand.Connection = dbConnection;

                                using (SqlDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    if (reader.HasRows)
                                    {
                                        DataTable dataTable = new DataTable();
                                        dataTable.Load(reader);
                                        reader.Close();

                                        foreach (DataRow dataRow in dataTable.Rows)
                                        {
                                            // The Type column is read as Int16 and cast to the
                                            // recipient type. A row whose type is none of the
                                            // three cases below is passed over without any call.
                                            switch ((serviceConsts.RecipientType)((Int16)dataRow["Type"]))
                                            {
                                                case serviceConsts.RecipientType.DistList:
                                                    // The SID is trimmed before it is used for the
                                                    // directory lookup and in every database call inside
                                                    // the validation method.
                                                    ADGroupValidation((String)dataRow["Name"], ((string)dataRow["SID"]).Trim(), serviceConsts.RecipientType.DistList);
                                                    break;
                                                
                                                //This can be part of the DistList column above 
                                                case serviceConsts.RecipientType.SecGroup:
                                                    ADGroupValidation((String)dataRow["Name"], ((string)dataRow["SID"]).Trim(), serviceConsts.RecipientType.SecGroup);
                                                    break;
                                                

                                                case serviceConsts.RecipientType.SPGroup:
                                                    // For a SharePoint group the stored SID is a
                                                    // composite of the group id and a location id, which
                                                    // SPGroupValidation splits apart again.
                                                    SPGroupValidation((String)dataRow["Name"], ((string)dataRow["SID"]).Trim());
                                                    break;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    // Logs only the message and stack trace as text. Progress is still updated and
                    // the loop moves on to the next instance.
                    message1 = String.Format(" SNO Unexpected error Exception: {0} {1}", ex.Message, ex.StackTrace);
                    Diagnostics.LogToOperations(message1, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                }

                // Integer division happens before the multiplication. With 3 instances the
                // progress reads 33, 66 and 99; with 7 it reads 14 up to 98; with more than 100
                // instances 100 / count is 0 and progress stays at 0.
                UpdateProgress(100 / applications.InstanceNames.Count * ++cnt);

            }

            // Reached both after a stop-driven break and after a normal finish. It logs only when
            // a stop was requested, including one requested after the last row.
            if (jobState.ShouldStop)
            {
                Diagnostics.LogToOperations("Processing has been halted due to jobState.ShouldStop status detected.", 7800, EventSeverity.Information, ref rauLogger, traceDetails);
            }

            Diagnostics.TraceToDeveloper("--Execute()", 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
 
        }

        /// <summary>
        /// Reconciles one stored SharePoint group. It parses the composite SID, opens the group's
        /// site, fetches the group by id from the root web, updates the stored name if it changed,
        /// then diffs members and sends the insert and removal batches. A group that no longer
        /// exists is flagged as deleted instead. The site and any separately opened web are
        /// disposed in the finally block.
        /// </summary>
        private void SPGroupValidation(String name, String SID)
        {
            Diagnostics.TraceToDeveloper(String.Format(" ++SPGroupValidation({0} {1})", name, SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // The SID has the form "<group id>-<location id GUID>". IndexOf finds the first
            // hyphen, and the GUID's own hyphens come after it, so "15-<guid>" gives group id 15.
            // A SID with no hyphen makes Substring throw before the try block below, so the
            // exception leaves this method and ends the group loop in Execute.
            int groupId = int.Parse(SID.Substring(0,SID.IndexOf('-')));
            Guid siteId = new Guid(SID.Substring(SID.IndexOf('-') + 1));

            // The GUID after the hyphen is the location id that SetupSPGroupAndMembers writes
            // after the group id. GetLocation turns it back into the site and web ids used to open
            // SharePoint objects.
            Location loc = DatabaseHelpers.GetLocation(siteId, lfsWcfService,ref rauLogger);

            SPSite site = null;
            SPWeb web = null;

            try
            {
                site = new SPSite(loc.SiteId);
                // An empty WebId means the root web. The finally block disposes only a web opened
                // here and leaves RootWeb to the site.
                web = loc.WebId == Guid.Empty ? site.RootWeb : site.OpenWeb(loc.WebId); 

                // The group is looked up by id on the root web whatever web the location names. A
                // missing group throws an SPException, which the catch below recognises by its
                // message and treats as a deletion.
                SPGroup group = null; 

                //Check the group exists
                group = site.RootWeb.Groups.GetByID(groupId);

                // The rename check is exact and case-sensitive. Only the stored name is updated
                // here; the membership calls further down still pass the name read from the
                // database.
                if (group.Name != name)
                {
                    try
                    {
                        using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                        {
                            dbConnection.Open();

                            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procUpdateOrAddGroupUPDATE]"))
                            {
                                sqlCommand.CommandType = CommandType.StoredProcedure;
                                sqlCommand.Parameters.AddWithValue("@Name", group.Name);
                                sqlCommand.Parameters.AddWithValue("@SID", SID);
                                sqlCommand.Parameters.AddWithValue("@Type", serviceConsts.RecipientType.SPGroup);

                                sqlCommand.Connection = dbConnection;

                                sqlCommand.ExecuteNonQuery();

                                Diagnostics.TraceToDeveloper(String.Format("Change detected to Name: {0}, [dbo].[procUpdateOrAddGroupUPDATE] SID={1}",
                                    (group.Name + "*"),
                                    SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                            }

                        }
                  }
                    catch (Exception ex)
                    {
                        // A failed rename is logged and the membership sync still goes ahead.
                        string message = String.Format(" EXCEPTION calling [dbo].[procUpdateOrAddGroupUPDATE] for User: {0} SID: {1} ", group.Name, SID);
                        Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                    }
                   
                }


                // Stored member logins for this group, which the dictionary below uses as the
                // starting point of the diff.
                String[] groupMembersFromTheDatabase = DatabaseHelpers.GetSPGroupMembersFromDatabase(site, name, 0, lfsWcfService, ref rauLogger, traceDetails);

                // Three-way membership diff. Every stored member starts with a bare object as its
                // value. The loop below removes members found both stored and in the group, and
                // adds group-only members with their SPUser as the value. Example: stored {A, B},
                // group {B, C} gives {A: object, C: SPUser}; C is inserted and A is removed.
                // ToDictionary throws ArgumentException on a duplicate stored login, and the catch
                // at the end of the method logs that. Logins are compared without regard to case,
                // as Windows compares them.
                Dictionary<String, object> allTheSPGroupMembersInTheDatabaseShouldBeRemovedLater
                    = groupMembersFromTheDatabase.ToDictionary(u => u, u => new object(), StringComparer.InvariantCultureIgnoreCase);

                //Find the users in the group collection
                foreach (SPUser member in group.Users)
                {
                    // A login stored in another case matches; one stored in a different form
                    // from member.LoginName counts as removed and re-added, not as unchanged.
                    if (allTheSPGroupMembersInTheDatabaseShouldBeRemovedLater.ContainsKey(member.LoginName))
                    {
                        allTheSPGroupMembersInTheDatabaseShouldBeRemovedLater.Remove(member.LoginName);
                    }
                    else
                    {
                        allTheSPGroupMembersInTheDatabaseShouldBeRemovedLater.Add(member.LoginName, member);
                    }
                }

                // The insert and removal batches run in separate try blocks and separate
                // transactions. A failed insert is logged and does not stop the removal step.
                try
                {
                    // The connection is opened inside the scope so that it enlists in the ambient
                    // transaction. An exception before Complete rolls back this batch only.
                    using (TransactionScope transactionScope = new TransactionScope())
                    {
                        using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                        {
                            dbConnection.Open();

                            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGroupAndMembersINSERT]"))
                            {
                                sqlCommand.CommandType = CommandType.StoredProcedure;
                                sqlCommand.Connection = dbConnection;

                                sqlCommand.Parameters.AddWithValue("@Name", name);
                                sqlCommand.Parameters.AddWithValue("@SID", SID);
                                sqlCommand.Parameters.AddWithValue("@Type", serviceConsts.RecipientType.SPGroup);

                           
                                //Send new members to xml then the parameters should look like this...
                                XmlDocument members = new XmlDocument();
                                // The batch is built as a Members root holding one Member element
                                // per new account, with Name, SID, eMail, LoginName and
                                // IsDomainGroup attributes.
                                XmlElement items = members.CreateElement("Members");
                               

                                members.AppendChild(items);

                                foreach (KeyValuePair<String, object> kvp in allTheSPGroupMembersInTheDatabaseShouldBeRemovedLater)
                                {
                                    if (kvp.Value.GetType()!=typeof(object))
                                    {
                                        //We use SPUser as a way of distinguishing between users that are in the database but not in the group anymore.
                                        SPUser memberUser = (SPUser)kvp.Value;

                                        // A member whose SID cannot be resolved is left out of the
                                        // insert. The resolved SID is the one written to the XML,
                                        // since SharePoint holds none for a member added by claims.
                                        String userSID = GetSIDSForAccounts(memberUser.LoginName, web, site, ref rauLogger);

                                        if (!String.IsNullOrEmpty(userSID))
                                        {
                                            XmlElement member = members.CreateElement("Member");

                                            XmlAttribute nameAttribute = members.CreateAttribute("Name");
                                            nameAttribute.Value = memberUser.Name;
                                            member.Attributes.Append(nameAttribute);

                                            Diagnostics.TraceToDeveloper(String.Format(" New user account Name: {0} LoginName: {1})", memberUser.Name, memberUser.LoginName), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                            XmlAttribute sidAttribute = members.CreateAttribute("SID");
                                            sidAttribute.Value = userSID;
                                            member.Attributes.Append(sidAttribute);

                                            XmlAttribute eMailAttribute = members.CreateAttribute("eMail");
                                            eMailAttribute.Value = memberUser.Email;
                                            member.Attributes.Append(eMailAttribute);

                                            // Claim-encoded logins are stored as plain
                                            // DOMAIN\account with the domain upper-cased, the same
                                            // form the user phase writes.
                                            String LoginName = GetClaimFreeLoginName(memberUser.LoginName);

                                            XmlAttribute loginNameAttribute = members.CreateAttribute("LoginName");
                                            loginNameAttribute.Value = LoginName;
                                            member.Attributes.Append(loginNameAttribute);

                                            XmlAttribute isDomainGroupAttribute = members.CreateAttribute("IsDomainGroup");
                                            // Marks AD groups that were added to the SharePoint
                                            // group itself, as opposed to individual users.
                                            isDomainGroupAttribute.Value = memberUser.IsDomainGroup ? "1" : "0";
                                            member.Attributes.Append(isDomainGroupAttribute);

                                            items.AppendChild(member);

                                        }
                                        
                                    }

                                }

                                // The procedure is called only when at least one new member
                                // resolved to a SID. With an empty batch the scope still
                                // completes, with nothing executed.
                                if (items.ChildNodes.Count != 0)
                                {
                                    Diagnostics.TraceToDeveloper(String.Format(" [dbo].[procGroupAndMembersINSERT] Members: {0}", items.OuterXml), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                    sqlCommand.Parameters.AddWithValue("@Members", items.OuterXml);
                                    // This call sends ExpandDomainGroups 0 and
                                    // AddToActiveNotifications 1, whereas SetupSPGroupAndMembers
                                    // sends 1 and 0.
                                    sqlCommand.Parameters.AddWithValue("@ExpandDomainGroups",0);
                                    sqlCommand.Parameters.AddWithValue("@AddToActiveNotifications", 1);

                                    //Send users added to the roup back because one of the recipients could have been a Domain group
                                    SqlParameter sqlParameterUsers = new SqlParameter("@Users", SqlDbType.NVarChar);
                                    sqlParameterUsers.Direction = ParameterDirection.Output;
                                    // An output string parameter needs an explicit size, and
                                    // Int32.MaxValue leaves room for the whole list the procedure
                                    // returns. The value is not read afterwards in this method.
                                    sqlParameterUsers.Size = Int32.MaxValue;
                                    sqlCommand.Parameters.Add(sqlParameterUsers);

                                    sqlCommand.ExecuteNonQuery();
                                }


                            }

                            transactionScope.Complete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Insert failures are logged and the removal batch below still runs.
                    String message = " UNEXPECTED EXCEPTION calling [dbo].[procGroupAndMembersINSERT]";
                    Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                }

                try
                {


                    //Send all the ones that are no longer in the SharePoint group to be removed / deleted from the users, groups and activenotifications tables
                    using (TransactionScope transactionScope = new TransactionScope())
                    {
                        using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                        {
                            dbConnection.Open();

                            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procRemoveUsersFromGroupUPDATE]"))
                            {
                                sqlCommand.CommandType = CommandType.StoredProcedure;
                                sqlCommand.Connection = dbConnection;

                                sqlCommand.Parameters.AddWithValue("@Name", name);
                                sqlCommand.Parameters.AddWithValue("@SID", SID);
                                sqlCommand.Parameters.AddWithValue("@Type",  serviceConsts.RecipientType.SPGroup);

                                SqlParameter logPar = new SqlParameter("@Log", SqlDbType.NVarChar);
                                logPar.Direction = ParameterDirection.Output;
                                logPar.Size = Int32.MaxValue;
                                sqlCommand.Parameters.Add(logPar);

                                //Send deleted members to xml then the parameters should look like this...
                                XmlDocument members = new XmlDocument();
                                XmlElement items = members.CreateElement("Members");
                                members.AppendChild(items);

                                foreach (KeyValuePair<String, object> kvp in allTheSPGroupMembersInTheDatabaseShouldBeRemovedLater)
                                {
                                    // Only members that are stored but no longer in the group
                                    // reach this step. Their SID is resolved through the same
                                    // normalisation path as new members, and a login that resolves
                                    // to an empty string is not sent for removal.
                                    if (kvp.Value.GetType()==typeof(object))
                                    {
                                        // An exception here is not caught per member. It abandons
                                        // the whole removal batch through the catch below, and the
                                        // uncompleted scope rolls back.
                                        String SIDSForAccounts = GetSIDSForAccounts(kvp.Key, web, site, ref rauLogger);

                                        if (!String.IsNullOrEmpty(SIDSForAccounts))
                                        {
                                            Diagnostics.TraceToDeveloper(String.Format(" Removing user account LoginName: {0} from group)", kvp.Key), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);


                                            XmlElement member = members.CreateElement("Member");

                                            XmlAttribute sidAttribute = members.CreateAttribute("SID");
                                            sidAttribute.Value = SIDSForAccounts;
                                            member.Attributes.Append(sidAttribute);

                                            items.AppendChild(member);
                                        }

                                    }
                                }
                                if (items.ChildNodes.Count != 0)
                                {
                                    Diagnostics.TraceToDeveloper(String.Format(" [dbo].[procRemoveUsersFromGroupUPDATE] Members: {0}", items.OuterXml), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
 
                                    sqlCommand.Parameters.AddWithValue("@Members", items.OuterXml);

                                    sqlCommand.ExecuteNonQuery();

                                    // The procedure returns its log as one string with entries
                                    // separated by ";#". Empty pieces are dropped and each
                                    // remaining entry is traced on its own line; for example,
                                    // "a;#b;#" traces "a" and "b".
                                    String log = (String)sqlCommand.Parameters["@Log"].Value;
                                    String[] separators = { ";#" };

                                    String[] lines = log.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (String line in lines)
                                    {
                                        Diagnostics.TraceToDeveloper(" "+line, 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                    }
                                }


                            }

                            transactionScope.Complete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    String message = " UNEXPECTED EXCEPTION calling [dbo].[procRemoveUsersFromGroupUPDATE]";
                    Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                }
            }
            catch (SPException spe)
            {
                if (spe.Message != "Group cannot be found.")
                {

                    throw;
                }
                else
                {
                    //We have to flag the group as deleted
                    try
                    {

                        // This deletion call opens its connection without a TransactionScope,
                        // unlike the membership batches.
                        using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                        {
                            dbConnection.Open();

                            using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procSetGroupDeletedUPDATE]"))
                            {
                                sqlCommand.CommandType = CommandType.StoredProcedure;

                                sqlCommand.Parameters.AddWithValue("@SID", SID);
                                // Asks the procedure to take the deleted group's users out of
                                // active notifications as well. Its ";#"-separated log is traced
                                // line by line, as in the removal batch.
                                sqlCommand.Parameters.AddWithValue("@RemoveUsersFromActiveNotifications", 1);

                                SqlParameter logPar = new SqlParameter("@Log", SqlDbType.NVarChar);
                                logPar.Direction = ParameterDirection.Output;
                                logPar.Size = Int32.MaxValue;
                                sqlCommand.Parameters.Add(logPar);
                                sqlCommand.Connection = dbConnection;

                                sqlCommand.ExecuteNonQuery();

                                Diagnostics.TraceToDeveloper(String.Format("Group flagged as deleted: {0}, [dbo].[procSetGroupDeletedUPDATE] SID={1}",
                                         name,
                                         SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                                String log = (String)sqlCommand.Parameters["@Log"].Value;
                                String[] separators = { ";#" };

                                String[] lines = log.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                                foreach (String line in lines)
                                {
                                    Diagnostics.TraceToDeveloper(" " + line, 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                }
                            }

                            }


                        
                    }
                    catch (Exception ex)
                    {
                        String message = String.Format(" EXCEPTION calling [dbo].[procSetGroupDeletedUPDATE] for Group: {0} SID: {1} ", name, SID);
                        Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical,ref rauLogger, traceDetails);
                    }

                }
            }
            catch (Exception ex)
            {
                // Any other failure in this group is logged with a generic message, and Execute
                // goes on to the next group.
                String message = "AN UNEXPECTED EXCEPTION HAS OCCURRED...";
                Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
            }
            finally
            {
                // web is assigned only after site was created, so site is never null when RootWeb
                // is compared here.
                if (web != null && web != site.RootWeb)
                {
                    web.Dispose();
                }
                if (site != null)
                {
                    site.Dispose();
                }
            }
 

            Diagnostics.TraceToDeveloper(String.Format(" --SPGroupValidation({0} {1})", name, SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }

        //It has to check for distribution lists and active directory security GROUPS!!!!
        //Find group by SID
        private void ADGroupValidation(String groupName, string SID, serviceConsts.RecipientType groupType)
        {
            Diagnostics.TraceToDeveloper(String.Format(" ++ADGroupValidation({0} {1})", groupName, SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            // groupName must contain a backslash. Without one, the later index [1] throws, and the
            // outer catch logs it and skips this group.
            String[] logonAndSAMAccountNames = groupName.Split('\\');

            // Overwrites the shared domain field; the names written for this group and the
            // DirectoryEntry for its members use this domain.
            logonDomain = logonAndSAMAccountNames[0];

            try
            {
                using (PrincipalContext prin = new PrincipalContext(ContextType.Domain, logonDomain))
                {
                    // The lookup is by SID, so a group renamed in AD is still found, and the
                    // rename is handled below.
                    using (GroupPrincipal group = GroupPrincipal.FindByIdentity(prin, IdentityType.Sid, SID))
                    {
                        if (group == null)
                        {

                            //We have to flag the group as deleted
                            //which will traverse all groups and suspend users whose only active membership is this group.
                            try
                            {

                                using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                                {
                                    dbConnection.Open();

                                    using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procSetGroupDeletedUPDATE]"))
                                    {
                                        sqlCommand.CommandType = CommandType.StoredProcedure;

                                        sqlCommand.Parameters.AddWithValue("@SID", SID);
                                        sqlCommand.Parameters.AddWithValue("@RemoveUsersFromActiveNotifications", 1);

                                        SqlParameter logPar = new SqlParameter("@Log", SqlDbType.NVarChar);
                                        logPar.Direction = ParameterDirection.Output;
                                        logPar.Size = Int32.MaxValue;
                                        sqlCommand.Parameters.Add(logPar);

                                        sqlCommand.Connection = dbConnection;

                                        sqlCommand.ExecuteNonQuery();
                                        

                                        Diagnostics.TraceToDeveloper(String.Format("Group flagged as deleted: {0}, [dbo].[procSetGroupDeletedUPDATE] SID={1}",
                                           groupName,
                                           SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                                        String log = (String)sqlCommand.Parameters["@Log"].Value;
                                        String[] separators = { ";#" };

                                        String[] lines = log.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                                        foreach (String line in lines)
                                        {
                                            Diagnostics.TraceToDeveloper(" " + line, 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                String message = String.Format(" EXCEPTION calling [dbo].[procSetGroupDeletedUPDATE] for Group: {0} SID: {1} ", groupName, SID);
                                Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical,ref rauLogger, traceDetails);
                            }

                            // A deleted group gets no membership sync; the using blocks dispose
                            // the group and the context on the way out.
                            return; //on to next group
                        }

                        // The AD name is lower-cased but the stored name part is not. Stored
                        // "CORP\sales" against AD "Sales" matches, while stored "CORP\Sales" never
                        // matches and triggers an update. The update writes the lower-cased name,
                        // so the next run matches.
                        if (group.Name.ToLower() != logonAndSAMAccountNames[1])
                        {


                            try
                            {

                                using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                                {
                                    dbConnection.Open();

                                    using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procUpdateOrAddGroupUPDATE]"))
                                    {
                                        sqlCommand.CommandType = CommandType.StoredProcedure;
                                        // The new name is written as upper-case domain plus
                                        // lower-case AD group name, for example "CORP\sales".
                                        sqlCommand.Parameters.AddWithValue("@Name", String.Format("{0}\\{1}", logonDomain.ToUpper(), group.Name.ToLower()));
                                        sqlCommand.Parameters.AddWithValue("@SID", SID);
                                        sqlCommand.Parameters.AddWithValue("@Type", groupType);

                                        sqlCommand.Connection = dbConnection;

                                        sqlCommand.ExecuteNonQuery();

                                        Diagnostics.TraceToDeveloper(String.Format("Change detected to Name: {0}, [dbo].[procUpdateOrAddGroupUPDATE] SID={1}",
                                           (group.Name + "*"),
                                           SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                String message = String.Format(" EXCEPTION calling [dbo].[procUpdateOrAddGroupUPDATE] for Group: {0} SID: {1} ", groupName, SID);
                                Diagnostics.LogToOperations(ex, message, 7800,EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                            }

                        }

                        String[] groupMembersFromTheDatabase = null;

                        // Execute passes only these two types here. Security groups are looked up
                        // by their normalised DOMAIN\sam name and SID, and distribution lists by
                        // SID alone.
                        switch (groupType)
                        {
                            case serviceConsts.RecipientType.SecGroup:
                                groupMembersFromTheDatabase = DatabaseHelpers.GetSecurityGroupMembers(String.Format("{0}\\{1}", logonDomain.ToUpper(), group.SamAccountName.ToLower()), group.Sid.Value.ToString(), VerboseTracingEnabled, lfsWcfService, ref rauLogger, traceDetails);
                                break;
                            case serviceConsts.RecipientType.DistList:
                                groupMembersFromTheDatabase = DatabaseHelpers.GetDistributionListMembersFromDatabase(group.Sid.Value.ToString(), lfsWcfService);
                                break;

                        }


                        // Same diff shape as the SharePoint path, with stored logins compared
                        // without regard to case. A stored login keeps a plain object as its
                        // value, matched logins are removed, and new ones get their Principal as
                        // the value.
                        var allMembersInTheDatabaseShouldBeRemovedLater
                            = groupMembersFromTheDatabase.ToDictionary(u => u, u => new object(),StringComparer.InvariantCultureIgnoreCase);

                        //Find the users in the group collection

                        DirectoryEntry adEntry2 = new DirectoryEntry(logonDomain);

                        // GetMembers(true) flattens nested groups, and only user-class members are
                        // kept. One DirectoryEntry is re-pointed at each member's distinguished
                        // name instead of creating a new one for every member.
                        foreach (Principal member in group.GetMembers(true)) //recursive
                        {
                            if (member.StructuralObjectClass == "user")
                            {
                                String loginName = "";

                                // Each member's msDS-PrincipalName is read to get the
                                // DOMAIN\account form. Result property names come back in lower
                                // case, which is why the comparison below uses
                                // "msds-principalname".
                                adEntry2.Path = "LDAP://" + member.DistinguishedName;
                                adEntry2.AuthenticationType = AuthenticationTypes.Secure;

                                DirectorySearcher search2 = new DirectorySearcher(adEntry2);

                                String[] requiredProperties2 = new String[] { "msDS-PrincipalName" };
                                foreach (String property2 in requiredProperties2)
                                    search2.PropertiesToLoad.Add(property2);

                                SearchResult result2 = search2.FindOne();

                                if (result2 != null)
                                {
                                    ResultPropertyCollection fields = result2.Properties;

                                    foreach (String ldapField in fields.PropertyNames)
                                    {
                                        foreach (Object myCollection in fields[ldapField])
                                        {
                                            if (ldapField == "msds-principalname")
                                            {
                                                loginName = myCollection.ToString();
                                            }
                                        }
                                    }

                                }

                                // When the search finds nothing, loginName stays empty and the
                                // split yields one element. Indexing [1] then throws, and the
                                // outer catch ends this group before either batch is sent.
                                string[] loginNames = loginName.Split('\\');

                                // Normalises to upper-case domain and lower-case account, so
                                // "corp\JDoe" becomes "CORP\jdoe", the form the rest of this class
                                // writes.
                                string lnk = String.Format("{0}\\{1}", loginNames[0].ToUpper(), loginNames[1].ToLower());

                                if (allMembersInTheDatabaseShouldBeRemovedLater.ContainsKey(lnk))
                                {
                                    allMembersInTheDatabaseShouldBeRemovedLater.Remove(lnk);
                                }
                                else
                                {
                                
                                    // The Principal itself is stored as the value, so the insert
                                    // step can read its name, SID and distinguished name.
                                    allMembersInTheDatabaseShouldBeRemovedLater.Add(lnk, member);
                                }
                            }
                        }

                        try
                        {
                            using (TransactionScope transactionScope = new TransactionScope())
                            {
                                using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                                {
                                    dbConnection.Open();

                                    using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGroupAndMembersINSERT]"))
                                    {
                                        sqlCommand.CommandType = CommandType.StoredProcedure;
                                        sqlCommand.Connection = dbConnection;
                                        // The insert names the group from the stored name part,
                                        // lower-cased under the upper-cased domain, not from the
                                        // AD name.
                                        sqlCommand.Parameters.AddWithValue("@Name", String.Format("{0}\\{1}", logonDomain.ToUpper(), logonAndSAMAccountNames[1].ToLower()));
                                        sqlCommand.Parameters.AddWithValue("@SID", SID);
                                        sqlCommand.Parameters.AddWithValue("@Type", groupType);





                                        //Send new members to xml then the parameters should look like this...
                                        XmlDocument members = new XmlDocument();
                                        XmlElement items = members.CreateElement("Members");
                                        members.AppendChild(items);

                              


                                        foreach (KeyValuePair<String, object> kvp in allMembersInTheDatabaseShouldBeRemovedLater)
                                        {
                                            if (kvp.Value.GetType() != typeof(object))
                                            {
    

                                                XmlElement member = members.CreateElement("Member");




                                                Principal memberPrincipal = (Principal)kvp.Value;

                                                String[] logonAndSAMAccountName = kvp.Key.Split('\\');

                          
                                                String loginName = String.Format("{0}\\{1}", logonAndSAMAccountName[0].ToUpper(), logonAndSAMAccountName[1].ToLower());

                                                XmlAttribute nameAttribute = members.CreateAttribute("Name");
                                                nameAttribute.Value = memberPrincipal.Name;
                                                member.Attributes.Append(nameAttribute);

                                                Diagnostics.TraceToDeveloper(String.Format(" New user account Name: {0} LoginName: {1})", memberPrincipal.Name, loginName), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                                XmlAttribute sidAttribute = members.CreateAttribute("SID");
                                                sidAttribute.Value = memberPrincipal.Sid.Value.ToString();
                                                member.Attributes.Append(sidAttribute);

                                                XmlAttribute eMailAttribute = members.CreateAttribute("eMail");

                                                // The email defaults to an empty string and is
                                                // replaced by the member's 'mail' value when AD has
                                                // one. If the attribute held several values, the
                                                // last one read would win.
                                                eMailAttribute.Value = "";

                                                // Re-points the DirectoryEntry created for the diff
                                                // loop, this time to read the new member's mail
                                                // attribute.
                                                adEntry2.Path = "LDAP://" + memberPrincipal.DistinguishedName;
                                                adEntry2.AuthenticationType = AuthenticationTypes.Secure;

                                                DirectorySearcher search2 = new DirectorySearcher(adEntry2);

                                                String[] requiredProperties2 = new String[] { "mail" };
                                                foreach (String property2 in requiredProperties2)
                                                    search2.PropertiesToLoad.Add(property2);

                                                SearchResult result2 = search2.FindOne();

                                                if (result2 != null)
                                                {
                                                    ResultPropertyCollection fields = result2.Properties;

                                                    foreach (String ldapField in fields.PropertyNames)
                                                    {
                                                        foreach (Object myCollection in fields[ldapField])
                                                        {
                                                            if (ldapField == "mail")
                                                            {
                                                                eMailAttribute.Value = myCollection.ToString();
                                                            }
                                                        }
                                                    }
 
                                                }

                                                member.Attributes.Append(eMailAttribute);

                                                // The key is already plain DOMAIN\account, so this
                                                // call only re-splits it and upper-cases the domain.
                                                String LoginName = GetClaimFreeLoginName(loginName);

                                                XmlAttribute loginNameAttribute = members.CreateAttribute("LoginName");
                                                loginNameAttribute.Value = LoginName;
                                                member.Attributes.Append(loginNameAttribute);

                                                XmlAttribute isDomainGroupAttribute = members.CreateAttribute("IsDomainGroup");
                                                // Always 0, because only user-class members were
                                                // added to the dictionary.
                                                isDomainGroupAttribute.Value = "0";
                                                member.Attributes.Append(isDomainGroupAttribute);

                                                items.AppendChild(member);
                                            }

                                        }

                                        if (items.ChildNodes.Count != 0)
                                        {
                                            Diagnostics.TraceToDeveloper(String.Format(" [dbo].[procGroupAndMembersINSERT] Members: {0}", items.OuterXml), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                            sqlCommand.Parameters.AddWithValue("@Members", items.OuterXml);
                                            sqlCommand.Parameters.AddWithValue("@ExpandDomainGroups", 0);
                                            sqlCommand.Parameters.AddWithValue("@AddToActiveNotifications", 1);


                                            //Send users added to the roup back because one of the recipients could have been a Domain group
                                            SqlParameter sqlParameterUsers = new SqlParameter("@Users", SqlDbType.NVarChar);
                                            sqlParameterUsers.Direction = ParameterDirection.Output;
                                            sqlParameterUsers.Size = Int32.MaxValue;
                                            sqlCommand.Parameters.Add(sqlParameterUsers);

                                            sqlCommand.ExecuteNonQuery();
                                        }


                                    }

                                    transactionScope.Complete();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            String message = " UNEXPECTED EXCEPTION calling [dbo].[procGroupAndMembersINSERT]";
                            Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                        }

                        try
                        {


                            //Send all the ones that are no longer in the group to be removed / deleted from the users, groups and activenotifications tables
                            using (TransactionScope transactionScope = new TransactionScope())
                            {
                                using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                                {
                                    dbConnection.Open();

                                    using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procRemoveUsersFromGroupUPDATE]"))
                                    {
                                        sqlCommand.CommandType = CommandType.StoredProcedure;
                                        sqlCommand.Connection = dbConnection;

                                        // The removal call passes groupName exactly as stored,
                                        // while the insert call passes the normalised name.
                                        sqlCommand.Parameters.AddWithValue("@Name", groupName);
                                        sqlCommand.Parameters.AddWithValue("@SID", SID);
                                        sqlCommand.Parameters.AddWithValue("@Type", groupType);

                                        SqlParameter logPar = new SqlParameter("@Log", SqlDbType.NVarChar);
                                        logPar.Direction = ParameterDirection.Output;
                                        logPar.Size = Int32.MaxValue;
                                        sqlCommand.Parameters.Add(logPar);

                                        //Send deleted members to xml then the parameters should look like this...
                                        XmlDocument members = new XmlDocument();
                                        XmlElement items = members.CreateElement("Members");
                                        members.AppendChild(items);

                                        foreach (KeyValuePair<String, object> kvp in allMembersInTheDatabaseShouldBeRemovedLater)
                                        {
                                            if (kvp.Value.GetType() == typeof(object))
                                            {
                                                Diagnostics.TraceToDeveloper(String.Format(" Removing user account LoginName: {0} from group: {1})", kvp.Key,groupName), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);


                                                XmlElement member = members.CreateElement("Member");

                                                XmlAttribute sidAttribute = members.CreateAttribute("SID");
                                                // Departed members' SIDs are looked up from the
                                                // stored login in the database rather than from AD.
                                                // Every stored-only login is sent, with no check for
                                                // an empty SID.
                                                sidAttribute.Value = DatabaseHelpers.GetSidFromLoginInDatabase(kvp.Key,lfsWcfService);
                                                member.Attributes.Append(sidAttribute);

                                                items.AppendChild(member);
                                            }
                                        }
                                        if (items.ChildNodes.Count != 0)
                                        {
                                            Diagnostics.TraceToDeveloper(String.Format(" [dbo].[procRemoveUsersFromGroupUPDATE] Members: {0}", items.OuterXml), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                            sqlCommand.Parameters.AddWithValue("@Members", items.OuterXml);

 
                                            sqlCommand.ExecuteNonQuery();

                                            String log = (String)sqlCommand.Parameters["@Log"].Value;
                                            String[] separators = { ";#" };

                                            String[] lines = log.Split(separators, StringSplitOptions.RemoveEmptyEntries);

                                            foreach (String line in lines)
                                            {
                                                Diagnostics.TraceToDeveloper(" " + line, 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                            }
                                        }

                                    }

                                    transactionScope.Complete();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            String message = " UNEXPECTED EXCEPTION calling [dbo].[procRemoveUsersFromGroupUPDATE]";
                            Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                        }
   
                    }

                }
            }
            catch (Exception ex)
            {
                    String message = "AN UNEXPECTED EXCEPTION HAS OCCURRED...";
                    Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
            }

            Diagnostics.TraceToDeveloper(String.Format(" --ADGroupValidation({0} {1})", groupName, SID), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
        }



        private void AddOutputNVarCharParameter(SqlCommand sqlCommand, string parameterName)
        {
            SqlParameter affectedUsersPar = new SqlParameter(parameterName, SqlDbType.NVarChar);
            affectedUsersPar.Direction = ParameterDirection.Output;
            affectedUsersPar.Size = Int32.MaxValue;
            sqlCommand.Parameters.Add(affectedUsersPar);
        }

 
        /// <summary>
        /// Creates a stored AD group and all of its recursive user members in one transaction and
        /// returns the user list the insert procedure reports. If the group cannot be found by
        /// name, the method logs a critical event and returns an empty array. Any other exception
        /// propagates to the caller, and the uncompleted scope rolls back.
        /// </summary>
        internal static string[] SetupADSecurityGroupOrDistributionListAndMembers(string domainName,string groupName, bool verboseTracingEnabled, ZenveraForSharePointWCFService lfsWcfService, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            Diagnostics.TraceToDeveloper(String.Format(" ++SetupADSecurityGroupOrDistributionListAndMembers({0}\\{1})", domainName, groupName), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            String[] groupMembers = new String[] { };

            using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, domainName))
            {
                using (GroupPrincipal group = GroupPrincipal.FindByIdentity(ctx, IdentityType.Name, groupName))
                {
                    if (group == null)
                    {
                        String message = String.Format(" GroupPrincipal.FindByIdentity for: {0} returned null?", groupName);
                        Diagnostics.LogToOperations(message, 3800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
 
                    }
                    else
                    {
                        using (TransactionScope transactionScope = new TransactionScope())
                        {
                            using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                            {
                                dbConnection.Open();

                                using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGroupAndMembersINSERT]"))
                                {
                                    sqlCommand.CommandType = CommandType.StoredProcedure;
                                    sqlCommand.Connection = dbConnection;

                                    //Name SID and type for the distribution list
                                    sqlCommand.Parameters.AddWithValue("@Name", String.Format("{0}\\{1}", domainName, group.Name.ToLower()));
                                    sqlCommand.Parameters.AddWithValue("@SID", group.Sid.ToString());
                                    // Security groups are written with type 1 and every other
                                    // group with type 2. IsSecurityGroup is nullable, and Value
                                    // requires it to be set.
                                    sqlCommand.Parameters.AddWithValue("@Type", group.IsSecurityGroup.Value ? 1 : 2);


                                    //Send new members to xml then the parameters should look like this...
                                    XmlDocument members = new XmlDocument();
                                    XmlElement items = members.CreateElement("Members");
                                    members.AppendChild(items);

                                    DirectoryEntry adEntry3 = new DirectoryEntry(domainName);

                                    foreach (Principal member in group.GetMembers(true)) //recursive
                                    {

                                        // Fallback login built from the passed domain and the
                                        // lower-case sAMAccountName, for example "corp\jdoe". It
                                        // is replaced by msDS-PrincipalName whenever the directory
                                        // search returns that attribute.
                                        String name = String.Format("{0}\\{1}", domainName, member.SamAccountName.ToLower());

                                        if (member.StructuralObjectClass == "user") //Group members if linked to a distribution list might not be users !!!
                                        {
                                            XmlElement item = members.CreateElement("Member");

                                            XmlAttribute nameAttribute = members.CreateAttribute("Name");
                                            nameAttribute.Value = String.Format("{0}", member.Name);
                                            item.Attributes.Append(nameAttribute);

                                            XmlAttribute sidAttribute = members.CreateAttribute("SID");
                                            sidAttribute.Value = member.Sid.ToString();
                                            item.Attributes.Append(sidAttribute);

                                            XmlAttribute eMailAttribute = members.CreateAttribute("eMail");

                                            // A single DirectoryEntry is re-pointed at each member
                                            // and disposed once after the loop.
                                            adEntry3.Path = "LDAP://" + member.DistinguishedName;
                                            adEntry3.AuthenticationType = AuthenticationTypes.Secure;

                                            DirectorySearcher search3 = new DirectorySearcher(adEntry3);

                                            String[] requiredProperties3 = new String[] { "mail", "msDS-PrincipalName" };

                                            foreach (String property3 in requiredProperties3)
                                                search3.PropertiesToLoad.Add(property3);

                                            SearchResult result3 = search3.FindOne();

                                            if (result3 != null)
                                            {
                                                ResultPropertyCollection fields = result3.Properties;

                                                foreach (String ldapField in fields.PropertyNames)
                                                {
                                                    foreach (Object myCollection in fields[ldapField])
                                                    {
                                                        if (ldapField == "mail")
                                                        {
                                                            eMailAttribute.Value = myCollection.ToString();
                                                        }
                                                        if (ldapField == "msds-principalname")
                                                        {
                                                            name = myCollection.ToString();
                                                        }
                                                    }
                                                }

                                            }

                                            item.Attributes.Append(eMailAttribute);

                                            XmlAttribute loginNameAttribute = members.CreateAttribute("LoginName");
                                            loginNameAttribute.Value = name;
                                            item.Attributes.Append(loginNameAttribute);

                                            XmlAttribute isDomainGroupAttribute = members.CreateAttribute("IsDomainGroup");
                                            isDomainGroupAttribute.Value = "0";
                                            item.Attributes.Append(isDomainGroupAttribute);

                                            items.AppendChild(item);

                                        }
                                    }

                                    adEntry3.Dispose();

                                    if (verboseTracingEnabled)
                                    {
                                        Diagnostics.TraceToDeveloper(String.Format(" [dbo].[procGroupAndMembersINSERT] Members: {0}", items.OuterXml), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                    }
                                    sqlCommand.Parameters.AddWithValue("@Members", items.OuterXml);
                                    sqlCommand.Parameters.AddWithValue("@ExpandDomainGroups", 0);
                                    // Unlike the membership batches sent during validation, this
                                    // insert sends AddToActiveNotifications 0.
                                    sqlCommand.Parameters.AddWithValue("@AddToActiveNotifications", 0);

                                    //Send users added to the roup back because one of the recipients could have been a Domain group
                                    SqlParameter affectedUsersPar = new SqlParameter("@Users", SqlDbType.NVarChar);
                                    affectedUsersPar.Direction = ParameterDirection.Output;
                                    affectedUsersPar.Size = Int32.MaxValue;
                                    sqlCommand.Parameters.Add(affectedUsersPar);


                                    sqlCommand.ExecuteNonQuery();
                                    // The @Users output is split on ";#" with empty entries
                                    // dropped, and that array becomes the return value. For
                                    // example, "a;#b" returns two entries.
                                    groupMembers = ((String)sqlCommand.Parameters["@Users"].Value).Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);

                                }

                                transactionScope.Complete();
                            }
                        }

                    }
                    Diagnostics.TraceToDeveloper(String.Format(" --SetupADSecurityGroupOrDistributionListAndMembers() {0} users returned.", groupMembers.Length.ToString()), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

                }

            }
            return groupMembers;
        }

        


        /// <summary>
        /// Creates a stored SharePoint group and its members, found by name on the site's root web.
        /// It first builds the member XML and then makes sure every domain group member has stored
        /// members of its own. It then sends one insert with ExpandDomainGroups 1 and returns the
        /// user list the procedure reports. An exception outside the per-member loop propagates to
        /// the caller.
        /// </summary>
        internal static string[] SetupSPGroupAndMembers(SPSite site,SPWeb web, String groupName, bool verboseTracingEnabled, ZenveraForSharePointWCFService lfsWcfService, ref RAULogger rauLogger, Type type)
        {
            // Traces with the static traceDetails field, since this method takes no trace
            // parameter.
            Diagnostics.TraceToDeveloper(String.Format(" ++SetupSPGroupAndMembers({0})", groupName), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            String[] groupMembers = new String[] { };

            // The indexer throws when the name is not among the root web's groups, and nothing in
            // this method catches that.
            SPGroup group = site.RootWeb.Groups[groupName];
            // The location id becomes the second half of the stored SID "<group id>-<location
            // id>", the shape SPGroupValidation parses.
            String Id = ZenveraForSharePointWCFService.GetLocationId(new Location(site), lfsWcfService.Database.DatabaseConnectionString, ref rauLogger, traceDetails);




            //Send new members to xml then the parameters should look like this...
            XmlDocument members = new XmlDocument();
            XmlElement items = members.CreateElement("Members");
            members.AppendChild(items);

            // Records logins whose SID could not be resolved, so the domain group pass below skips
            // them. Adding the same login twice throws, and the per-member catch logs that.
            Dictionary<string, bool> invalidUsers = new Dictionary<string, bool>(group.Users.Count);

            foreach (SPUser member in group.Users)// Note to access the member objects we need the permission "Manage Permissions"
            {
                // Each member has its own try block, so one failing SID lookup is logged and the
                // rest of the group is still processed.
                try
                {
                    String userSID = GetSIDSForAccounts(member.LoginName, web, site, ref rauLogger);

                    if (String.IsNullOrEmpty(userSID))
                    {
                        invalidUsers.Add(member.LoginName,true);
                        continue;
                    }

                    XmlElement item = members.CreateElement("Member");

                    XmlAttribute nameAttribute = members.CreateAttribute("Name");
                    nameAttribute.Value = member.Name;
                    item.Attributes.Append(nameAttribute);

                    XmlAttribute sidAttribute = members.CreateAttribute("SID");
                    sidAttribute.Value = userSID;
                    item.Attributes.Append(sidAttribute);

                    XmlAttribute eMailAttribute = members.CreateAttribute("eMail");
                    eMailAttribute.Value = member.Email;
                    item.Attributes.Append(eMailAttribute);

                    String LoginName = GetClaimFreeLoginName(member.LoginName);

                    XmlAttribute loginNameAttribute = members.CreateAttribute("LoginName");
                    loginNameAttribute.Value = LoginName;
                    item.Attributes.Append(loginNameAttribute);

                    XmlAttribute isDomainGroupAttribute = members.CreateAttribute("IsDomainGroup");
                    isDomainGroupAttribute.Value = member.IsDomainGroup ? "1" : "0";
                    item.Attributes.Append(isDomainGroupAttribute);

                    items.AppendChild(item);
                }
                catch (Exception ex)
                {
                    String message = "Exception Retrieving User Account SID from Domain...";
                    Diagnostics.LogToOperations(ex, message, 7800, EventSeverity.ErrorCritical,ref rauLogger, traceDetails);
                }
                    
 
            }

            // Second pass over the domain groups only. A domain group with no stored members is
            // created through SetupADSecurityGroupOrDistributionListAndMembers before the
            // SharePoint group insert runs, in its own transaction, and its returned list is not
            // used here.
            foreach (SPUser member in group.Users)
            {
                if (member.IsDomainGroup)
                {
                    //the members of domain group members seem to come back even if they don't have rights to the site? and include the site roots? Need to check the user is valid before adding them.

                    if (invalidUsers.ContainsKey(member.LoginName))
                    {
                        continue;
                    }

                    String[] groupMembersFromTheDatabase = DatabaseHelpers.GetSecurityGroupMembersFromDatabase(DocumentEventsJob.GetSid(member.LoginName), lfsWcfService);

                    if (groupMembersFromTheDatabase.Length == 0)
                    {
                        // The member's display Name is split on the backslash, and its first two
                        // parts are passed as the domain and the group name.
                        String[] loginNameAndSamAccountName = member.Name.Split('\\');



                        SetupADSecurityGroupOrDistributionListAndMembers(loginNameAndSamAccountName[0], loginNameAndSamAccountName[1], verboseTracingEnabled, lfsWcfService, ref rauLogger, traceDetails);

                    }
                }
            }

            // The insert runs in a single scope. members.OuterXml and items.OuterXml carry the
            // same content here, because items is the document's only root.
            using (TransactionScope transactionScope = new TransactionScope())
            {
                using (SqlConnection dbConnection = new SqlConnection(lfsWcfService.Database.DatabaseConnectionString))
                {
                    dbConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand("[dbo].[procGroupAndMembersINSERT]"))
                    {
                        sqlCommand.CommandType = CommandType.StoredProcedure;
                        sqlCommand.Connection = dbConnection;

                        sqlCommand.Parameters.AddWithValue("@Name", group.Name);
                        sqlCommand.Parameters.AddWithValue("@SID", String.Format("{0}-{1}", group.ID.ToString(), Id.ToString()));
                        sqlCommand.Parameters.AddWithValue("@Type", serviceConsts.RecipientType.SPGroup);

                        //Send new members to xml then the parameters should look like this...
                        sqlCommand.Parameters.AddWithValue("@Members", members.OuterXml);

                        // ExpandDomainGroups is 1 here, unlike every other insert in this class,
                        // which sends 0.
                        sqlCommand.Parameters.AddWithValue("@ExpandDomainGroups",1);
                        sqlCommand.Parameters.AddWithValue("@AddToActiveNotifications",0);

                        if (verboseTracingEnabled)
                        {
                            Diagnostics.TraceToDeveloper(String.Format(" [dbo].[procGroupAndMembersINSERT] Members: {0}", items.OuterXml), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                        }

                        //Send users added to the roup back because one of the recipients could have been a Domain group
                        SqlParameter sqlParameterUsers = new SqlParameter("@Users", SqlDbType.NVarChar);
                        sqlParameterUsers.Direction = ParameterDirection.Output;
                        sqlParameterUsers.Size = Int32.MaxValue;
                        sqlCommand.Parameters.Add(sqlParameterUsers);

                        sqlCommand.ExecuteNonQuery();
                        // Same ";#" split as the AD setup method, with empty entries dropped.
                        groupMembers = ((String)sqlCommand.Parameters["@Users"].Value).Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);

                    }

                    transactionScope.Complete();
                }
            }


            Diagnostics.TraceToDeveloper(String.Format(" --SetupSPGroupAndMembers() {0} users returned.", groupMembers.Length), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);

            return groupMembers;
        }

        /// <summary>
        /// Works around encoded claims in login names by returning the plain DOMAIN\account form.
        /// </summary>
        /// <param name="loginName"></param>
        /// <returns></returns>
        public static string GetClaimFreeLoginName(string loginName)
        {
             
            // Only claim-encoded logins are decoded. The domain is then upper-cased and the
            // account part is kept as it is, so "corp\JDoe" becomes "CORP\JDoe". A login without a
            // backslash makes the index [1] throw IndexOutOfRangeException.
            if (SPClaimProviderManager.IsEncodedClaim(loginName))
                loginName = SPClaimProviderManager.Local.DecodeClaim(loginName).Value;
            string[] loginNameTokens = loginName.Split('\\');
            return string.Format(@"{0}\{1}", loginNameTokens[0].ToUpper(), loginNameTokens[1]);
        }

        /// <summary>
        /// Overload for code running inside a SharePoint request. It throws SPException when there
        /// is no current context, and otherwise resolves against the current web and site.
        /// </summary>
        public static string GetSIDSForAccounts(string commaSeparatedAccounts, ref RAULogger rauLogger)
        {
            if (SPContext.Current == null)
            {
                throw new SPException("GetSIDSForAccounts(string commaSeparatedAccounts) called when SPContex.Current == null !");
            }

            return GetSIDSForAccounts(commaSeparatedAccounts, SPContext.Current.Web, SPContext.Current.Site, ref rauLogger);





        }

        /// <summary>
        /// Resolves each comma-separated account to one SID string and joins the results with
        /// commas. Security groups give their AD SID, SharePoint groups give "&lt;group
        /// id&gt;-&lt;location id&gt;", and anything else is treated as a user. Empty items are
        /// dropped by the split, and accounts whose normalised type stays -1 add nothing, so "a,,b"
        /// where only a resolves, to S1, returns "S1".
        /// </summary>
        public static string GetSIDSForAccounts(string commaSeparatedAccounts, SPWeb web, SPSite site, ref RAULogger rauLogger)
        {

            String[] accountEmailorGroup = commaSeparatedAccounts.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            List<string> sids = new List<string>(accountEmailorGroup.Length);

            ZenveraServiceApplication laServiceApplication = null;
            ZenveraForSharePointServiceClient usesWCFService = null;

            // Without a request context, the location id comes straight from the farm-local
            // service application's database; inside a request, a service client supplies it
            // instead.
            if (SPContext.Current == null) //Timer job
            {
                ZenveraService thisService = SPFarm.Local.Services.GetValue<ZenveraService>();
                laServiceApplication = thisService.Applications.GetValue<ZenveraServiceApplication>();
            }
            else
            {
                usesWCFService = new ZenveraForSharePointServiceClient();

            }


            foreach (String account in accountEmailorGroup)
            {

                // The claim provider manager is fetched for each account, and the AD claim
                // provider is created only when the manager exists. Both are handed to
                // NormaliseRecipient, which yields the value and type used below.
                SPClaimProviderManager spcmp = SPClaimProviderManager.Local;
                SPActiveDirectoryClaimProvider spADCP = null;

                if (spcmp != null)
                {
                    spADCP = new SPActiveDirectoryClaimProvider("rau");
                }


                String value = null;
                // -1 means no type was assigned. Such an account is skipped and adds no entry to
                // the result.
                int type = -1;


                DocumentEventsJob.NormaliseRecipient(account, spADCP, spcmp, site, web, out value, out type, ref rauLogger);



                if (type != -1)
                {


                    if (type == (int)serviceConsts.RecipientType.SecGroup)
                    {
                        // A Domain context with no name binds to the computer's own domain.
                        // FindByIdentity without an IdentityType matches the value against any
                        // supported identity form.
                        PrincipalContext context = new PrincipalContext(ContextType.Domain);
                        GroupPrincipal group = GroupPrincipal.FindByIdentity(context, value);

                        sids.Add(group.Sid.ToString());
                    }
                    else if (type == (int)serviceConsts.RecipientType.SPGroup)
                    {
                        SPGroup group = null;
                        String id = null;
                        if (SPContext.Current == null) //Timer job
                        {
                          id=  ZenveraForSharePointWCFService.GetLocationId(new Location(site), laServiceApplication.Database.DatabaseConnectionString, ref rauLogger, traceDetails);
                        }
                        else
                        {
                            id = usesWCFService.GetLocationId(new Location(site));
                        }

                        try
                        {
                            // Looks the group up among the root web's site groups, while
                            // SetupSPGroupAndMembers reads RootWeb.Groups. A "Group cannot be
                            // found." error is turned into an SPFieldValidationException naming
                            // the group and the root web URL.
                            group = site.RootWeb.SiteGroups[value];
                            sids.Add(String.Format("{0}-{1}", group.ID.ToString(), id.ToString()));
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.Equals("Group cannot be found."))
                            {
                                throw new SPFieldValidationException(String.Format("Group: {0} does not have any permissions to access web: {1}", value, site.RootWeb.Url));
                            }

                            throw ex;
                        }
                    }
                    else
                    {
                        // Set so that EnsureUser can write the account into the web's user list.
                        // It stays true on the web that was passed in after this method returns.
                        web.AllowUnsafeUpdates = true; //Really need to avoid EnsureUser() as it screws up by adding users to membership lists.

                        //Some single users can be added by claims without necessarily being in the membership list, this adds them, allows you to get the sid if you need it

                        SPUser user = web.EnsureUser(value);

                        String userSID = user.Sid;




                        // When SharePoint holds no SID for the user, DocumentEventsJob.GetSid is
                        // asked with the normalised value. Whatever it returns is added, so an
                        // empty entry can appear in the joined result.
                        if (String.IsNullOrEmpty(user.Sid))
                        {
                            userSID = DocumentEventsJob.GetSid(value);
                            sids.Add(userSID);
                        }
                        else
                        {
                            sids.Add(user.Sid);
                        }
                    }

                }

            }

            // Comma-joined, for example "S1,15-<location id>". The callers in this class pass a
            // single login and treat an empty result as unresolved.
            return string.Join(",", sids.ToArray());



        }

    }
}
