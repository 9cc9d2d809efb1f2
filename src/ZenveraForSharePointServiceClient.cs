/*
 * Acts as the client proxy for the service reached through "ZenveraForSharePoint.svc". Each public
 * method wraps one call on IZenveraForSharePointWCFService in a CodeToExecuteOnChannel delegate
 * and hands it to the inherited ExecuteOnChannel with false as the second argument. Results are
 * captured by closure into a local variable declared before the delegate. Each method returns
 * whatever the delegate assigned, or that local's initial value if the delegate never assigned it.
 * The methods share no state of their own, so they can be called in any order.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Zenvera.Service.Administration;

namespace Zenvera.Service
{
  public class ZenveraForSharePointServiceClient : BaseServiceClient
  {
    /// <summary>
    /// Names the service file that this client's calls are aimed at, in place of the base class's
    /// EndPoint.
    /// </summary>
    protected override string EndPoint
    {
      get
      {
        return "ZenveraForSharePoint.svc";
      }
    }

    /// <summary>
    /// offsetMinutes defaults to 0 and, like id and comments, is passed through unchanged.
    /// </summary>
    public void AcknowledgeReadingNotification(int id, string comments, int offsetMinutes = 0)
    {
      // The delegate captures id, comments and offsetMinutes, so the service call happens only
      // when ExecuteOnChannel invokes it.
      BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
      {
        serviceApplication.AcknowledgeReadingNotification(id, comments, offsetMinutes);
      };
      this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
    }

    /// <summary>
    /// Forwards the login, SID and the site and web Guids as-is, and returns nothing to the caller.
    /// </summary>
    public void UpdateOrAddUser(string userLogin, string sid, Guid siteId, Guid webId)
    {   // 1.0.1
      BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
        {
            serviceApplication.UpdateOrAddUser(userLogin, sid, siteId, webId);
        };
        this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
    }

    /// <summary>
    /// Forwards only the SID, and returns nothing to the caller.
    /// </summary>
    public void GrantAccess(string sid)
    {   // 1.0.1
     BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
		{
            serviceApplication.GrantAccess(sid);
        };
        this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false); 
    }

    public string HelloWorld()
    {
      // Starts as null, so null comes back when the delegate does not run or does not assign it.
      string rc = null;
      BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
      {
        rc = serviceApplication.HelloWorld();
      };
      this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
      return rc;
    }

    /// <summary>
    /// Returns the value as a plain object, so callers must cast it to the type stored under
    /// propertyKey. The result is null if nothing was assigned.
    /// </summary>
    public object GetServiceApplicationPropertyValue(string propertyKey)
    {
      object rc = null;
      BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
      {
        rc = serviceApplication.GetServiceApplicationPropertyValue(propertyKey);
      };
      this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
      return rc;
    }

    /// <summary>
    /// Relays the service's connection string unchanged; null means the delegate did not assign rc.
    /// </summary>
    public string GetServiceApplicationDatabaseConnectionString()
    {
      string rc = null;
      BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
      {
        rc = serviceApplication.GetServiceApplicationDatabaseConnectionString();
      };
      this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
      return rc;
    }
    public bool IsReadingCategoryUsed(Zenvera.Service.Helpers.Location location, Guid itemUniqueId)
    {   // originaly used for categories only, as the event definitions are defined on the app only,
        //  then 1.0.4 added an itemUniqueId/Guid to the event definition so,
        //  an event could be associated with an list item and the said event will be deleted when the item is deleted
        //   NOTE it has been generalised for all reaings types however, the GUID is only currently (1.0.4) the Category unique Id
        bool rc = false;
        BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
        {
            rc = serviceApplication.IsReadingCategoryUsed(location, itemUniqueId);
        };
        this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        return rc;
    }
    /// <summary>
    /// Passes only the SID, and returns false unless the service result is assigned.
    /// </summary>
    public bool UserHasNotifications(string sid)
    {   // 2.2.2 AddRecipients see StartWorkflow()
        bool rc = false;
        BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
        {
            rc = serviceApplication.UserHasNotifications(sid);
        };
        this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        return rc;
    }
        public Zenvera.Service.Helpers.Location GetLocation (Guid locationId)
        {
            // Null is returned when the delegate does not assign a Location.
            Zenvera.Service.Helpers.Location location = null;
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate (IZenveraForSharePointWCFService serviceApplication)
            {
                location = serviceApplication.GetLocation(locationId);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
            return location;
        }

        public string GetLocationId (Zenvera.Service.Helpers.Location location)
        {
            // Starts as string.Empty rather than null, so callers of this method cannot detect a
            // skipped call by testing for null.
            string locationId = string.Empty;
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                locationId = serviceApplication.GetLocationId(location);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
            return locationId;
        }

        public string[] GetrauEnabledLibraries(Zenvera.Service.Helpers.Location shadowListLocation)
        {
            // Null rather than an empty array when nothing is assigned, so callers must check
            // before iterating.
            string[] enabledLibraries = null;
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                enabledLibraries = serviceApplication.GetrauEnabledLibraries(shadowListLocation);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
            return enabledLibraries;
        }
        
        /// <summary>
        /// One-way notification: the list Location is forwarded and nothing is returned.
        /// </summary>
        public void ListAdded(Zenvera.Service.Helpers.Location listLocation)
        {
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                serviceApplication.ListAdded(listLocation);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        }

        /// <summary>
        /// Both Locations are sent in a single service call, the library first and the shadow list
        /// second.
        /// </summary>
        public void RegisterrauEnabledLibrary(Zenvera.Service.Helpers.Location libraryLocation, Zenvera.Service.Helpers.Location shadowListLocation)
        {
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                serviceApplication.RegisterrauEnabledLibrary(libraryLocation, shadowListLocation);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        }

        // (10.2.1.2) replaced {SPWebApplication, Guid, Uri} with {Guid} due to workflows as they were too big when serialised across SharePoint WCF threads
        // resolved causing "100 Continue is not supported. Turn off ExpectStatusCodes." from .Send() ; also increased limit with:
        // <knownTypes> <add type="System.Uri, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" /></knownTypes><configuration></configuration>"/>
        public void SurveyCompleted(Guid surveyLocationId, string userSid)
        {
            // Sends only the survey's location Guid and the user's SID, not full Location objects.
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                serviceApplication.SurveyCompleted(surveyLocationId, userSid);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        }

        /// <summary>
        /// Forwards the survey Location unchanged and returns nothing.
        /// </summary>
        public void RegisterrauEnabledSurvey(Zenvera.Service.Helpers.Location surveyLocation)
        {
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                serviceApplication.RegisterrauEnabledSurvey(surveyLocation);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        }

        /// <summary>
        /// All six arguments go through unchanged, including the version string, version id and
        /// short delta.
        /// </summary>
        public void AssignSurveyToDocument(Guid surveyLocationId, int surveyId, Zenvera.Service.Helpers.Location documentLocation, string itemVersion, int itemVersionId, short itemVersionIdDelta)
        {   // 2.0 used to assign surveys created in the App
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                serviceApplication.AssignSurveyToDocument(surveyLocationId, surveyId, documentLocation, itemVersion, itemVersionId, itemVersionIdDelta);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        }
        /// <summary>
        /// The Location, event id and Document are forwarded in one call, and nothing is returned
        /// to the caller.
        /// </summary>
        public void db_QueueEvent(Zenvera.Service.Helpers.Location location, int eventId, Zenvera.Service.Helpers.Document document)
            {
            BaseServiceClient.CodeToExecuteOnChannel<IZenveraForSharePointWCFService> codeToExecuteOnChannel = delegate(IZenveraForSharePointWCFService serviceApplication)
            {
                serviceApplication.db_QueueEvent(location, eventId, document);
            };
            this.ExecuteOnChannel<IZenveraForSharePointWCFService>(codeToExecuteOnChannel, false);
        }
  }
}
