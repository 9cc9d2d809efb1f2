/*
 * Defines the persisted service application that hosts the WCF endpoint and owns one
 * ZenveraDatabase. Create checks its arguments and the name, provisions the database through
 * DatabaseHelpers, then builds and stores the application, and ZenveraService.CreateApplication
 * calls it. Provision and Unprovision record the new status before handing over to the base class;
 * Unprovision can also drop the database and always removes the application's name from a names
 * list kept under the parent. Delete removes the database object after the base, and a change of
 * application pool identity grants that identity db_owner on the database. All instances share the
 * static lock and trace details that each constructor passes to
 * ServiceHelpers.InitialiseDiagnostics.
 */
namespace Zenvera.Service
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Threading;
    using Helpers;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using Zenvera.Service.Administration;

    /// <summary>
    /// Defines ZenveraServiceApplication.
    /// </summary>
    [Guid("d29a1b08-1852-4912-acdd-a57a8e8597c2")]
    [IisWebServiceApplicationBackupBehavior]
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, InstanceContextMode = System.ServiceModel.InstanceContextMode.PerSession)]

    internal sealed class ZenveraServiceApplication : SPIisWebServiceApplication
    {
        /// <summary>
        /// Defines the traceDetails.
        /// </summary>
        public static TraceDetails traceDetails = null;

        /// <summary>
        /// Defines the _lock.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Defines the rauLogger.
        /// </summary>
        private RAULogger rauLogger = null;

        /// <summary>
        /// Defines the database.
        /// </summary>
        [Persisted()]
        private ZenveraDatabase database = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceApplication"/> class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ZenveraServiceApplication() : base()
        {
            // The parameterless constructor is the one used when the object is loaded back from
            // the configuration store; diagnostics are set up here too, so loaded instances log
            // just like newly created ones. The static fields go by ref so the helper can assign
            // them.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceApplication"/> class.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="service">The service<see cref="ZenveraService"/>.</param>
        /// <param name="applicationPool">The applicationPool<see cref="SPIisWebServiceApplicationPool"/>.</param>
        internal ZenveraServiceApplication(string name, ZenveraService service, SPIisWebServiceApplicationPool applicationPool) : base(name, service, applicationPool)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZenveraServiceApplication"/> class.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="service">The service<see cref="ZenveraService"/>.</param>
        /// <param name="customDatabase">The customDatabase<see cref="ZenveraDatabase"/>.</param>
        /// <param name="applicationPool">The applicationPool<see cref="SPIisWebServiceApplicationPool"/>.</param>
        internal ZenveraServiceApplication(string name, ZenveraService service, ZenveraDatabase customDatabase, SPIisWebServiceApplicationPool applicationPool) : base(name, service, applicationPool)
        {
            // Diagnostics are initialised before the null check, so they are set up even when this
            // constructor throws.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            if (customDatabase == null)
            {
                throw new ArgumentNullException("customDatabase");
            }
            this.database = customDatabase;
        }

        /// <summary>
        /// Gets the TypeName.
        /// </summary>
        public override string TypeName
        {
            get { return SPUtility.GetLocalizedString("$Resources:ServiceApplicationName", "Zenvera.Service.ServiceResources", (uint)Thread.CurrentThread.CurrentCulture.LCID); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Shared.
        /// </summary>
        public override bool Shared
        {
            get
            {
                // The application always reports that it is not shared, whatever was assigned.
                return false;
            }

            set
            {
                // The assigned value is ignored and false is stored in the base property instead.
                base.Shared = false;
            }
        }

        /// <summary>
        /// Gets the ManageLink.
        /// </summary>
        public override SPAdministrationLink ManageLink
        {
            get
            {
                // UrlKeyValueEncode builds the encoded AppId=<guid> query pair from this
                // application's Id, so the page can load the right application.
                return new SPAdministrationLink(
                    string.Format(CultureInfo.InvariantCulture, "/_admin/Zenvera.Service/lfsAdministration.aspx?{0}", SPHttpUtility.UrlKeyValueEncode("AppId", this.Id.ToString())));
            }
        }

        /// <summary>
        /// Gets the PropertiesLink.
        /// </summary>
        public override SPAdministrationLink PropertiesLink
        {
            get
            {
                // This page takes the Id under the key id, unlike ManageLink, which uses AppId.
                return new SPAdministrationLink(
                    string.Format(CultureInfo.InvariantCulture, "/_admin/Zenvera.Service/Properties.aspx?{0}", SPHttpUtility.UrlKeyValueEncode("id", this.Id.ToString())));
            }
        }

        /// <summary>
        /// Gets the ApplicationVersion.
        /// </summary>
        public override Version ApplicationVersion
        {
            get
            {
                return new Version("1.0.0.0");
            }
        }

        /// <summary>
        /// Gets the ApplicationClassId.
        /// </summary>
        public override Guid ApplicationClassId
        {
            get
            {
                return new Guid("a332e68f-e9c9-4bfb-a09a-55741919819e");
            }
        }

        /// <summary>
        /// Gets the value of the Database.
        /// </summary>
        internal ZenveraDatabase Database
        {
            get
            {
                return this.database;
            }

            set
            {
                this.database = value;
            }
        }

        /// <summary>
        /// Gets the VirtualPath.
        /// </summary>
        protected override string VirtualPath
        {
            get
            {
                // This is the .svc file name, resolved relative to the folder InstallPath returns.
                return "ZenveraForSharePoint.svc";
            }
        }

        /// <summary>
        /// Gets the InstallPath.
        /// </summary>
        protected override string InstallPath
        {
            get
            {
                // Resolved under the SharePoint setup root, so the endpoint files are found
                // wherever the farm is installed.
                return SPUtility.GetGenericSetupPath("WebServices\\Zenvera.Service");
            }
        }

        /// <summary>
        /// The GetServiceApplicationPropertyValue.
        /// </summary>
        /// <param name="propertyKey">The propertyKey<see cref="string"/>.</param>
        /// <returns>The <see cref="object"/>.</returns>
        internal object GetServiceApplicationPropertyValue(string propertyKey)
        {
            // Returns null both when the key is absent and when it holds null, so callers cannot
            // tell the two apart.
            object returnValue = null;
            if (this.Properties.ContainsKey(propertyKey))
            {
                returnValue = this.Properties[propertyKey];
            }
            return returnValue;
        }

        /// <summary>
        /// The Create.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="service">The service<see cref="ZenveraService"/>.</param>
        /// <param name="databaseParameters">The databaseParameters<see cref="SPDatabaseParameters"/>.</param>
        /// <param name="appPool">The appPool<see cref="SPIisWebServiceApplicationPool"/>.</param>
        /// <returns>The <see cref="ZenveraServiceApplication"/>.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Zenvera.Service.ServiceResources", Justification = "ok")]
        internal static ZenveraServiceApplication Create(string name, ZenveraService service, SPDatabaseParameters databaseParameters, SPIisWebServiceApplicationPool appPool)
        {
            // An empty name is rejected with the same ArgumentNullException as a null one.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (databaseParameters == null)
            {
                throw new ArgumentNullException("databaseParameters");
            }
            if (appPool == null)
            {
                throw new ArgumentNullException("applicationPool");
            }

            string outerExceptionMessage;
            // The helper checks the name for this application and service type; when it fails, its
            // message is raised as an SPException.
            if (!DatabaseHelpers.IsServiceApplicationNameValid<ZenveraServiceApplication, ZenveraService>(name, out outerExceptionMessage))
            {
                throw new SPException(outerExceptionMessage);
            }

            ZenveraDatabase database;
            // The database is provisioned before the application object exists, so a failure here
            // leaves no half-built application stored.
            DatabaseHelpers.ProvisionDatabase(databaseParameters, null, out database);

            ZenveraServiceApplication lsa = new ZenveraServiceApplication(name, service, database, appPool);
            // Update stores the application in the configuration store; Provision is not called
            // here.
            lsa.Update();

            return lsa;
        }

        /// <summary>
        /// The Provision.
        /// </summary>
        public override void Provision()
        {
            // Status is written and stored only when it is not already Provisioning, which avoids
            // an extra Update on repeated calls before base.Provision runs.
            if (SPObjectStatus.Provisioning != this.Status)
            {
                this.Status = SPObjectStatus.Provisioning;
                this.Update();
            }

            base.Provision();
        }

        /// <summary>
        /// The Unprovision.
        /// </summary>
        /// <param name="deleteData">The deleteData<see cref="bool"/>.</param>
        public override void Unprovision(bool deleteData)
        {
            if (SPObjectStatus.Unprovisioning != this.Status)
            {
                // The Unprovisioning status is stored before any teardown, so it is visible while
                // the base and the database work runs.
                this.Status = SPObjectStatus.Unprovisioning;
                this.Update();
            }

            base.Unprovision(deleteData);

            // The database is unprovisioned only when deleteData is true and a database is
            // assigned; its persisted object stays until Delete.
            if (deleteData && this.database != null)
            {
                this.database.Unprovision();
            }

            // The parent's child named lsaServiceApplicationInstanceNames holds a list of instance
            // names; this application's name is removed and the list stored again, and the step is
            // skipped when that child does not exist.
            ServiceApplicationInstanceNames names = base.Parent.GetChild<ServiceApplicationInstanceNames>("lsaServiceApplicationInstanceNames");
            if (names != null)
            {
                names.InstanceNames.Remove(this.Name);
                names.Update();
            }
        }

        /// <summary>
        /// The Delete.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            if (this.database != null)
            {
                // The database object is deleted after the base object and the field is cleared,
                // so a second Delete call skips it.
                this.database.Delete();
                this.database = null;
            }
        }

        /// <summary>
        /// The OnProcessIdentityChanged.
        /// </summary>
        /// <param name="processSecurityIdentifier">The processSecurityIdentifier<see cref="SecurityIdentifier"/>.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "processIdentity", Justification = "processIdentity not null at private use")]
        protected override void OnProcessIdentityChanged(SecurityIdentifier processSecurityIdentifier)
        {
            base.OnProcessIdentityChanged(processSecurityIdentifier);

            if (this.database != null)
            {
                // After the base class handles the new identity, that identity is given db_owner
                // through GrantApplicationPoolAccess; with no database assigned, nothing is
                // granted.
                this.database.GrantApplicationPoolAccess(processSecurityIdentifier);
            }
        }
    }
}
