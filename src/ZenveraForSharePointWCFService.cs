/*
 * Implements the WCF service that SharePoint hosts for the Zenvera service application. Each
 * instance finds its service application and takes the database from it; every operation then
 * opens its own SqlConnection on that database's connection string. Most operations first turn a
 * Location into a database id through GetLocationId, which calls procGetOrInsertLocationId. They
 * then run one stored procedure or text statement. Entry and exit are traced with "++" and "--"
 * markers. The trace settings and the lock are static, so all instances share them. Only
 * db_QueueEvent wraps its statements in a transaction.
 */
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;
using Zenvera.Service.TimerJobs;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Xml;

namespace Zenvera.Service
{
	[Guid("0f35a6ce-bad2-47c6-8833-8657b134f8c4")]
	class ZenveraForSharePointWCFService : IZenveraForSharePointWCFService
	{
		/// <summary>
		/// Set by both constructors. Every SQL call in this class reads its connection string, so
		/// it must be non-null before any operation runs.
		/// </summary>
		[Persisted]
		ZenveraDatabase database;
		internal ZenveraDatabase Database
		{
			get
			{
				return this.database;
			}
			private set
			{
				this.database = value;
			}
		}
		/// <summary>
		/// Passed by reference to every Diagnostics call, so those helpers can assign it.
		/// </summary>
		RAULogger rauLogger;
		/// <summary>
		/// Static, so every service instance shares one trace configuration, handed to the
		/// initialisation helper by reference.
		/// </summary>
		public static TraceDetails traceDetails = null;
		ZenveraServiceApplication serviceApplication;
		/// <summary>
		/// One static lock object shared by all instances and handed to InitialiseDiagnostics by
		/// reference.
		/// </summary>
		private static Object _lock = new Object();
		/// <summary>
		/// Constructor for Service
		/// This needs to be done since the host (Central Admin Website) has no knowledge where the service is hosted.
		/// </summary>
		public ZenveraForSharePointWCFService()
		{			
			// Runs first so the logger and trace fields are assigned before any later code traces.
			ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
			// The "as" cast yields null when there is no current application or it is of another
			// type. The check below turns that into an InvalidOperationException.
			this.serviceApplication = SPIisWebServiceApplication.Current as ZenveraServiceApplication;
			if (this.serviceApplication == null)
			{
				throw new InvalidOperationException("Could not find the current Service Application?");
			}
			
			Database = this.serviceApplication.Database;
		}

		/// <summary>
		/// Takes the application directly instead of looking it up. There is no null check, so a
		/// null argument fails with NullReferenceException when Database is read.
		/// </summary>
		public ZenveraForSharePointWCFService(ZenveraServiceApplication serviceApplication)
		{
			
			ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
			this.serviceApplication = serviceApplication;
			Database = serviceApplication.Database;
		}

		/// <summary>
		/// Update user fields or add user to application if not already existing
		/// </summary>
		/// <param name="userLogin"></param>
		/// <param name="sid"></param>
		public void UpdateOrAddUser(string userLogin, string sid, Guid siteId, Guid webId)
		{
			// The closing "--" trace runs only when no exception escapes, so a missing exit line
			// marks a failed call.
			Diagnostics.TraceToDeveloper(String.Format("++UpdateOrAddUser() {0} {1} {2} {3}", userLogin, sid, siteId.ToString(), webId.ToString()), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// Both the site and the web are disposed on leaving the using blocks. EnsureUser
			// resolves the login on that web and adds the user when absent, before the job helper
			// receives it.
			using (SPSite site = new SPSite(siteId))
			{
				using (SPWeb web = site.OpenWeb(webId))
				{
					DocumentEventsJob.UpdateOrAddUser(web, web.EnsureUser(userLogin), sid, Database.DatabaseConnectionString, ref rauLogger, traceDetails);
				}
			}
			Diagnostics.TraceToDeveloper(String.Format("--UpdateOrAddUser() {0} {1} {2} {3}", userLogin, sid, siteId.ToString(), webId.ToString()), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
		}

		public void AcknowledgeReadingNotification(Int32 id, string comments, Int32 offsetMinutes = 0)
		{
			Diagnostics.TraceToDeveloper(String.Format("++AcknowledgeReadingNotification() {0}", id.ToString()), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// Failures are logged as critical and rethrown with "throw;", so the caller sees the
			// original exception and stack trace. The exit trace is then skipped.
			try
			{
				using (SqlConnection cn = new SqlConnection(this.database.DatabaseConnectionString))
				{
					cn.Open();
					using (SqlCommand cmd = new SqlCommand(@"[dbo].[procNotificationUPDATE]"))
					{
						cmd.CommandType = System.Data.CommandType.StoredProcedure;
						cmd.Connection = cn;
						// The notification id, comments and offset go to procNotificationUPDATE
						// unchanged. The offset is 0 when the caller omits it.
						cmd.Parameters.AddWithValue(@"@NotificationId", id);
						cmd.Parameters.AddWithValue(@"@Comments", comments);
						cmd.Parameters.AddWithValue(@"@OffsetMinutes", offsetMinutes);
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch (Exception xc)
			{
				Diagnostics.LogToOperations(xc, 5800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
				throw;
			}
			Diagnostics.TraceToDeveloper(@"--AcknowledgeReadingNotification()", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
		}


		public void GrantAccess(string sid)
		{
			// The SecurityIdentifier constructor rejects a malformed SID string with an exception
			// before the database is touched.
			database.GrantAccess(new System.Security.Principal.SecurityIdentifier(sid));
		}

		public string HelloWorld()
		{
			// Returns the local date and time in the current culture's long formats, joined by a
			// space.
			DateTime dt = DateTime.Now;
			return dt.ToLongDateString() + @" " + DateTime.Now.ToLongTimeString();
		}

		public object GetServiceApplicationPropertyValue(string propertyKey)
		{
			// Returns null for an unknown key. A key stored with a null value also gives null, so
			// callers cannot tell the two apart.
			object ret = null;
			if (this.serviceApplication.Properties.ContainsKey(propertyKey))
			{
				ret = this.serviceApplication.Properties[propertyKey];
			}
			return ret;
		}

		public string GetServiceApplicationDatabaseConnectionString()
		{
			return database.DatabaseConnectionString;
		}

		///
		///	Check whether any notifications are within the database that relate to the shadow list item whose guid matches the one provided
		///
		public bool IsReadingCategoryUsed(Location location, Guid itemUniqueId)
		{
			Diagnostics.TraceToDeveloper(String.Format("++IsReadingCategoryUsed() {0} ItemUniqueId: {1}", location.ToString(), itemUniqueId.ToString()), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			bool hasRows = false;
			// Resolving the id can insert the location, so even this read-only check may add a
			// Location row.
			string shadowListLocationId = ZenveraForSharePointWCFService.GetLocationId(location, database.DatabaseConnectionString, ref rauLogger, traceDetails);
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procIsShadowListItemUsedSELECT]"))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Connection = cn;
					cmd.Parameters.AddWithValue("@ShadowListLocationId", shadowListLocationId);
					// The item GUID is sent in its string form, matching how location ids are
					// passed as strings.
					cmd.Parameters.AddWithValue("@ShadowListItemUniqueId", itemUniqueId.ToString());

					using (SqlDataReader sqldr = cmd.ExecuteReader())
					{
						// Only whether the procedure returned any row matters; the rows themselves
						// are never read.
						hasRows = sqldr.HasRows;
					}
				}
			}
			Diagnostics.TraceToDeveloper(String.Format("--IsReadingCategoryUsed() rc={0}", hasRows.ToString()), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			return hasRows;
		}

		/// <summary>
		/// Returns whether a user has reading notifications
		/// </summary>
		/// <param name="sid">The <see cref="System.Security.Principal.SecurityIdentifier"/> as a string</param>
		/// <returns></returns>
		public bool UserHasNotifications(string sid)
		{
			Diagnostics.TraceToDeveloper(String.Format("++UserHasNotifications() {0}", sid), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			bool hasRows = false;
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procUserHasNotificationsSELECT]"))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Connection = cn;
					// The SID string is passed exactly as received, without parsing or validation.
					cmd.Parameters.AddWithValue("@Sid", sid);
					using (SqlDataReader sqldr = cmd.ExecuteReader())
					{
						hasRows = sqldr.HasRows;
					}
				}
			}
			Diagnostics.TraceToDeveloper(String.Format("--UserHasNotifications() rc={0}", hasRows.ToString()), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			return hasRows;
		}

		/// <summary>
		/// Returns the web and list ids of the libraries registered with a shadow list
		/// </summary>
		/// <returns></returns>
		public string[] GetrauEnabledLibraries(Location shadowListLocation)
		{
			Diagnostics.TraceToDeveloper(String.Format("++GetrauEnabledLibraries() {0}", shadowListLocation.ListTitle), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// The capacity of 25 only preallocates space; any number of rows is returned, and none
			// gives an empty array.
			List<string> enabledLibraries = new List<string>(25);
			string shadowListLocationId = GetLocationId(shadowListLocation);
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procGetrauEnabledLibrariesSELECT]"))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Connection = cn;
					cmd.Parameters.AddWithValue("@ShadowListLocationId", shadowListLocationId);

					using (SqlDataReader sqldr = cmd.ExecuteReader())
					{
						if (sqldr.HasRows == true)
						{
							while (sqldr.Read())
							{
								// Each row becomes "WebId;ListId" in GUID string form. Both
								// columns must hold non-null GUIDs, or the cast throws
								// InvalidCastException.
								enabledLibraries.Add(String.Format(@"{0};{1}", ((Guid)sqldr[sqldr.GetOrdinal("WebId")]).ToString(), ((Guid)sqldr[sqldr.GetOrdinal("ListId")]).ToString()));
							}
						}
						sqldr.Close();
					}
				}
			}
			Diagnostics.TraceToDeveloper("--GetrauEnabledLibraries() rc={0}", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			return enabledLibraries.ToArray();
		}

		/// <summary>
		/// Registers the event of a list being added
		/// </summary>
		/// <param name="listLocation"></param>
		public void ListAdded(Location listLocation)
		{
			Diagnostics.TraceToDeveloper(String.Format("++ListAdded() {0}", listLocation.ListTitle), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// The location is resolved, and possibly inserted, on its own connection before the
			// insert below.
			string listLocationId = GetLocationId(listLocation);
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procListAddedINSERT]"))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Connection = cn;
					cmd.Parameters.AddWithValue("@ListLocationId", listLocationId);
					cmd.ExecuteNonQuery();
				}
			}
			Diagnostics.TraceToDeveloper("--ListAdded() rc={0}", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
		}

		/// <summary>
		/// Registers a library together with its shadow list
		/// </summary>
		/// <param name="shadowListLocation">The shadow list to register</param>
		/// <param name="libraryLocation">The library to register</param>
		public void RegisterrauEnabledLibrary(Location libraryLocation, Location shadowListLocation)
		{
			Diagnostics.TraceToDeveloper(String.Format("++RegisterrauEnabledLibrary() {0}", libraryLocation.ListTitle), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// Both ids are resolved on separate connections outside any transaction. If
			// procAddrauEnabledLibrary then fails, any Location rows just created remain.
			string shadowListLocationId = GetLocationId(shadowListLocation);
			string libraryLocationId = GetLocationId(libraryLocation);
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procAddrauEnabledLibrary]"))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Connection = cn;
					cmd.Parameters.AddWithValue("@LibraryLocationId", libraryLocationId);
					cmd.Parameters.AddWithValue("@ShadowListLocationId", shadowListLocationId);
					cmd.ExecuteNonQuery();
				}
			}
			Diagnostics.TraceToDeveloper("--RegisterrauEnabledLibrary() rc={0}", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
		}

		/// <summary>
		/// Register a survey as a Reading Survey
		/// </summary>
		/// <param name="surveyLocation"></param>
		public void RegisterrauEnabledSurvey(Location surveyLocation)
		{
			Diagnostics.TraceToDeveloper(String.Format("++RegisterSurveyAsReadingSurvey() {0}", surveyLocation.ListTitle), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// The survey's location id is resolved first. The registration itself is done by
			// procAddrauEnabledSurvey.
			string surveyLocationId = GetLocationId(surveyLocation);
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procAddrauEnabledSurvey]"))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Connection = cn;
					cmd.Parameters.AddWithValue("@SurveyLocationId", surveyLocationId);
					cmd.ExecuteNonQuery();
				}
			}
			Diagnostics.TraceToDeveloper("--RegisterSurveyAsReadingSurvey() rc={0}", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
		}

		/// <summary>
		/// Inserts or Update completed survey details
		/// </summary>
		/// <param name="surveyLocationId"></param>
		/// <param name="userSid"></param>
		public void SurveyCompleted(Guid surveyLocationId, string userSid)
		{
			Diagnostics.TraceToDeveloper(String.Format("++SurveyCompleted() {0} {1}", surveyLocationId, userSid), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procSurveyCompletedUPDATE]"))
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.Connection = cn;
					// Unlike most methods here, the survey location id arrives as a Guid and goes
					// straight to the procedure, with no GetLocationId lookup.
					cmd.Parameters.AddWithValue("@SurveyLocationId", surveyLocationId);
					cmd.Parameters.AddWithValue("@UserSid", userSid);
					cmd.ExecuteNonQuery();
				}
			}
			Diagnostics.TraceToDeveloper("--SurveyCompleted()", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
		}

		/// <summary>
		/// Update the Location table with this survey assigned to the corresponding Document 
		/// </summary>
		/// <param name="surveyLocationId"></param>
		/// <param name="documentLocation"></param>
		public void AssignSurveyToDocument(Guid surveyLocationId, int surveyId, Location documentLocation, string itemVersion, Int32 itemVersionId, Int16 itemVersionIdDelta)
		{
			Diagnostics.TraceToDeveloper(String.Format("++AssignSurveyToDocument() {0} {1}", surveyLocationId.ToString(), documentLocation.ListTitle), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// Resolved before the try below, so a failure here, or in cn.Open, reaches the caller
			// as a plain exception rather than a fault.
			string documentLocationId = GetLocationId(documentLocation);
			using (SqlConnection cn = new SqlConnection(database.DatabaseConnectionString))
			{
				cn.Open();
				using (SqlCommand cmd = new SqlCommand(@"[dbo].[procAssignSurveyToDocumentUPDATE]"))
				{
					try
					{
						cmd.CommandType = System.Data.CommandType.StoredProcedure;
						cmd.Connection = cn;
						cmd.Parameters.AddWithValue("@SurveyId", surveyId);
						cmd.Parameters.AddWithValue("@SurveyLocationId", surveyLocationId);
						cmd.Parameters.AddWithValue("@DocumentLocationId", documentLocationId);
						// The item fields come straight from the document's Location. The shadow
						// list ids are also taken from it as given, not resolved through
						// GetLocationId.
						cmd.Parameters.AddWithValue("@ItemId", documentLocation.ItemId);
						cmd.Parameters.AddWithValue("@ItemName", documentLocation.ItemName);
						cmd.Parameters.AddWithValue("@ItemTitle", documentLocation.ItemTitle);
						cmd.Parameters.AddWithValue("@ItemUniqueId", documentLocation.ItemUniqueId);
						cmd.Parameters.AddWithValue("@ItemVersion", itemVersion);
						cmd.Parameters.AddWithValue("@ItemVersionId", itemVersionId);
						cmd.Parameters.AddWithValue("@ItemVersionIdDelta", itemVersionIdDelta);
						cmd.Parameters.AddWithValue("@ShadowListLocationId", documentLocation.ShadowListLocationId);
						cmd.Parameters.AddWithValue("@ShadowListItemUniqueId", documentLocation.ShadowListItemUniqueId);
						cmd.ExecuteNonQuery();
					}
					catch (Exception xc)
					{
						// Any failure of the update is logged first. It is then rethrown as a
						// typed WCF fault that carries the exception type, message and stack.
						Diagnostics.LogToOperations(xc, 6800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
						//
						// Serialise a fault to the calling service so it can be properly surfaced back to the user
						//
						ServiceFault fault = new ServiceFault()
							{
								ExceptionType = xc.GetType().ToString(),
								ExceptionMessage = xc.Message,
								ExceptionCallStack = xc.StackTrace
							};
						
							// The reason is always "SQL Error", whatever the exception type. The
							// ServiceFault detail lets the caller show the real cause.
							throw new FaultException<ServiceFault>(fault, new FaultReason("SQL Error"));
							
						}
					}
				}
			Diagnostics.TraceToDeveloper("--AssignSurveyToDocument() rc={0}", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
		}



		/// <summary>
		/// Queues an event within the DB 
		/// </summary>
		/// <param name="location"></param>
		/// <param name="eventId"></param>
		/// <param name="document"></param>
		public void db_QueueEvent(Location location, int eventId, Document document)
		{
			// Enum.GetName returns null for an eventId that is not a defined RAUEvents value, and
			// String.Format prints that as an empty string.
			Diagnostics.TraceToDeveloper(String.Format("++db_QueueEvent() {0} ItemId:{1} {2}", Enum.GetName(typeof(serviceConsts.RAUEvents), eventId), document.ID.ToString(), location.ToString()), 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			// The location is resolved before the TransactionScope starts, so a Location row
			// inserted here is not rolled back with the event.
			string locationId = GetLocationId(location, this.database.DatabaseConnectionString, ref rauLogger, traceDetails);
			Int32 surveyId = -1;
			Int32 itemVersionsId = -1;

			// The connection opened inside this scope joins its ambient transaction. Work commits
			// only if ts.Complete() is reached; an exception escaping earlier rolls everything
			// back when the scope is disposed.
			using (System.Transactions.TransactionScope ts = new System.Transactions.TransactionScope())
			{
				using (SqlConnection cn = new SqlConnection(this.database.DatabaseConnectionString))
				{
					cn.Open();
					// Only check-ins of documents that carry a positive survey id take this
					// branch. For example, a check-in with RauEnabledSurveyId 0 goes straight to
					// the event insert.
					if ((eventId == (int)serviceConsts.RAUEvents.ItemCheckedIn) && (document.RauEnabledSurveyId > 0))
					{
						// get the id of the surveyid set in last version
						string sSQL = @"SELECT Id, rauEnabledSurveyId, currentVersionsId        FROM [dbo].[Documents]        WHERE DocumentUniqueId = @DocumentUniqueId";
						using (SqlCommand cmd = new SqlCommand(sSQL))
						{
							cmd.CommandType = System.Data.CommandType.Text;
							cmd.Connection = cn;
							cmd.Parameters.AddWithValue("@DocumentUniqueId", String.Format("{0}", document.UniqueId));
							using (SqlDataReader sqldr = cmd.ExecuteReader())
							{
								if (sqldr.HasRows == true)
								{
									sqldr.Read();
									// These int casts need non-null columns. A DBNull value throws
									// InvalidCastException, which escapes the method and rolls
									// back the transaction.
									int Id = (int)sqldr[sqldr.GetOrdinal(@"Id")];
									surveyId = (int)sqldr[sqldr.GetOrdinal(@"rauEnabledSurveyId")];
									itemVersionsId = (int)sqldr[sqldr.GetOrdinal(@"currentVersionsId")];
									// Overwrites the caller's document with the stored survey and
									// versions ids, so the XML queued below carries them.
									document.RauEnabledSurveyId = surveyId;
									document.CurrentVersionsId = itemVersionsId;
									// The reader is closed before the update, because a connection
									// cannot run a second command while a reader is open unless
									// multiple active result sets are enabled.
									sqldr.Close();
									// Id is an int read from the table, so only digits are placed
									// into this SQL text.
									sSQL = String.Format("UPDATE dbo.Documents SET rauEnabledSurveyId = NULL, CurrentVersionsId = NULL WHERE Id = {0}", Id.ToString());
									// A failure to clear the columns is logged and swallowed. The
									// transaction can still complete with them unchanged.
									try
									{
										using (SqlCommand cmdUpdate = new SqlCommand(sSQL))
										{
											cmdUpdate.CommandType = System.Data.CommandType.Text;
											cmdUpdate.Connection = cn;
											cmdUpdate.ExecuteNonQuery();
										}
									}
									catch (Exception xc)
									{
										Diagnostics.LogToOperations(xc, 6800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
									}
								}
							}
						}
					}
					using(StringWriter sw = new StringWriter())
					{
						using (XmlTextWriter writer = new XmlTextWriter(sw))
						{
							writer.Formatting = System.Xml.Formatting.Indented;
							// The document is serialised with DataContractSerializer as indented
							// XML into the StringWriter. That text becomes the DocumentObj column
							// of the event row.
							System.Runtime.Serialization.DataContractSerializer dcs = new System.Runtime.Serialization.DataContractSerializer(typeof(Document));
							dcs.WriteObject(writer, document);
							string sDocument = sw.GetStringBuilder().ToString();
							string sSQL = "INSERT INTO [dbo].[Events]([LocationId],[EventType],[DocumentId],[DocumentObj])VALUES (@LocationId, @EventType, @DocumentId, @DocumentObj)";
							try
							{
								using (SqlCommand cmd = new SqlCommand(sSQL))
								{
									cmd.CommandType = System.Data.CommandType.Text;
									cmd.Connection = cn;
									cmd.Parameters.AddWithValue("@LocationId", locationId);
									cmd.Parameters.AddWithValue("@EventType", eventId);
									cmd.Parameters.AddWithValue("@DocumentId", document.ID);
									cmd.Parameters.AddWithValue("@DocumentObj", sDocument);
									cmd.ExecuteNonQuery();
								}
							}
							catch (Exception xc)
							{
								Diagnostics.LogToOperations(xc, 6800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
								// do nothing we dont want to care this is a supplimentary DB save 
							}
						}
					}
				}
				// Commits the work done inside the scope. Without this call, disposing the scope
				// would roll it all back.
				ts.Complete();
				Diagnostics.TraceToDeveloper("--db_QueueEvent() ", 6000, TraceSeverity.Medium, ref rauLogger, traceDetails);
			}
		}

		/// <summary>
		/// Load a Location from the database, using its guid
		/// </summary>
		/// <param name="locationId"></param>
		/// <returns></returns>
		public Location GetLocation(Guid locationId)
		{
			// Loading is delegated to DatabaseHelpers, which receives this service instance and
			// the logger by reference.
			return DatabaseHelpers.GetLocation(locationId, this, ref rauLogger);
		}

		/// <summary>
		/// Gets the database id of a location, adding the location if it is not yet known
		/// </summary>
		/// <param name="location"></param>
		/// <returns></returns>
		public string GetLocationId(Location location)
		{
			// The instance overload supplies this service's connection string and its logger to
			// the static version.
			return ZenveraForSharePointWCFService.GetLocationId(location, Database.DatabaseConnectionString, ref rauLogger, traceDetails);			
		}

		/// <summary>
		/// Static so callers without a service instance can resolve ids by passing a connection
		/// string and their own logger.
		/// </summary>
		internal static string GetLocationId(Location location, string databaseConnectionString, ref RAULogger rauLogger, TraceDetails traceDetails)
		{
			string locationId = @"";
			using (SqlConnection cn = new SqlConnection(databaseConnectionString))
			{
				cn.Open();
			
				try
				{
					using (SqlCommand cmd = new SqlCommand(@"[dbo].[procGetOrInsertLocationId]"))
					{
						cmd.CommandType = System.Data.CommandType.StoredProcedure;

						// GUIDs are passed as strings, each with its title, for the farm, site,
						// web and list levels. Item-level fields are not sent, so items in one
						// list share one location id.
						cmd.Parameters.AddWithValue("@FarmId", location.FarmId.ToString());
						cmd.Parameters.AddWithValue("@FarmTitle", location.FarmTitle);

						cmd.Parameters.AddWithValue("@SiteId", location.SiteId.ToString());
						cmd.Parameters.AddWithValue("@SiteTitle", location.SiteTitle);

						cmd.Parameters.AddWithValue("@WebId", location.WebId.ToString());
						cmd.Parameters.AddWithValue("@WebTitle", location.WebTitle);

						cmd.Parameters.AddWithValue("@ListId", location.ListId.ToString());
						cmd.Parameters.AddWithValue("@ListTitle", location.ListTitle);
						
						// @Id is InputOutput and seeded with a freshly generated GUID string. The
						// method returns whatever the procedure leaves in it after execution.
						SqlParameter outputParamId = new SqlParameter("@Id", System.Guid.NewGuid().ToString());
						outputParamId.Direction = System.Data.ParameterDirection.InputOutput;
						cmd.Parameters.Add(outputParamId);
						
						cmd.Connection = cn;
						cmd.ExecuteNonQuery();
						// The cast requires the procedure to leave a string in @Id. A DBNull there
						// throws, and the catch below logs it and rethrows.
						locationId = (string)cmd.Parameters["@Id"].Value;
					}
				}
				catch (Exception xc)
				{
					// Errors are logged as critical and rethrown unchanged, and the using block
					// still disposes the connection.
					Diagnostics.LogToOperations(xc, 6800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
					throw;
				}

				return locationId;
			}
		}
	}
}
