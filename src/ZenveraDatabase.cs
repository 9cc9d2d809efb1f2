namespace Zenvera.Service
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;

    /// <summary>
    /// Defines ZenveraDatabase.
    /// </summary>
    [Guid("72db8d8b-3b75-4bd1-b5c2-e966a2857b4e")]
    internal sealed class ZenveraDatabase : SPDatabase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraDatabase"/> class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ZenveraDatabase() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraDatabase"/> class.
        /// </summary>
        /// <param name="dbParameters">The dbParameters<see cref="SPDatabaseParameters"/>.</param>
        internal ZenveraDatabase(SPDatabaseParameters dbParameters, Guid id) : base(dbParameters)
        {
            // The Id comes from the caller instead of being generated.
            this.Id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraDatabase"/> class.
        /// </summary>
        /// <param name="databaseParameters">The databaseParameters<see cref="SPDatabaseParameters"/>.</param>
        internal ZenveraDatabase(SPDatabaseParameters databaseParameters) : base(databaseParameters)
        {
            // A new database starts Disabled; Provision moves it to Online.
            this.Status = SPObjectStatus.Disabled;
        }

        /// <summary>
        /// The Provision.
        /// </summary>
        public override void Provision()
        {
            if (this.Status == SPObjectStatus.Online)
            {
                this.Status = SPObjectStatus.Upgrading;
            }
            else
            {
                this.Status = SPObjectStatus.Provisioning;
            }

            this.Status = SPObjectStatus.Provisioning;
            this.Update();
            // The create script runs only when the database does not yet exist, so reprovisioning
            // keeps existing data and only updates the status.
            if (!this.Exists)
            {
                Dictionary<string, bool> sqlInjections = new Dictionary<string, bool>();
                sqlInjections.Add(SPDatabase.SqlDatabaseOption[2], false);
                SPDatabase.Provision(this.DatabaseConnectionString, SPUtility.GetGenericSetupPath(ZenveraServiceApplicationConstants.ServiceDatabaseSQLCreateScriptPath), sqlInjections);
                // The database account gets owner access only when the database is first created.
                this.GrantOwnerAccessToDatabaseAccount();
            }
            // Online is saved only after the script and grants finish; if they throw, the database
            // stays marked Provisioning.
            this.Status = SPObjectStatus.Online;
            this.Update();
        }

        /// <summary>
        /// The GrantApplicationPoolAccess.
        /// </summary>
        /// <param name="processSecurityIdentifier">The processSecurityIdentifier<see cref="SecurityIdentifier"/>.</param>
        internal void GrantApplicationPoolAccess(SecurityIdentifier processSecurityIdentifier)
        {
            // The application pool identity gets db_owner. The one-argument GrantAccess below
            // grants only db_datareader.
            this.GrantAccess(processSecurityIdentifier, "db_owner");
        }

        /// <summary>
        /// The GrantAccess.
        /// </summary>
        /// <param name="si">The si<see cref="SecurityIdentifier"/>.</param>
        public void GrantAccess(SecurityIdentifier si)
        {
            this.GrantAccess(si, "db_datareader");
        }
    }
}
