/*
 * Declares the SOAP operations of the service application endpoint: user and access updates,
 * acknowledgement of reading notifications, location and library registration, survey assignment
 * and event queuing. The contract namespace is part of every message and action name, so clients
 * generated against it stop matching if it changes.
 */
using System;
using System.ServiceModel;
using Zenvera.Service.Helpers;

namespace Zenvera.Service
{
    /// <summary>
    /// The operations of the service application's endpoint, ZenveraForSharePoint.svc.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.zenvera.com/sharepoint/service")]
    public interface IZenveraForSharePointWCFService
    {
        [OperationContract]
        void AcknowledgeReadingNotification(int id, string comments, int offsetMinutes);

        [OperationContract]
        void UpdateOrAddUser(string userLogin, string sid, Guid siteId, Guid webId);

        [OperationContract]
        void GrantAccess(string sid);

        [OperationContract]
        string HelloWorld();

        /// <summary>
        /// The return type is object, so the value sent back must be of a type the serializer
        /// already knows. A property value of any other type fails when the reply is written, not
        /// when the client reads it.
        /// </summary>
        [OperationContract]
        object GetServiceApplicationPropertyValue(string propertyKey);

        [OperationContract]
        string GetServiceApplicationDatabaseConnectionString();

        [OperationContract]
        bool IsReadingCategoryUsed(Location location, Guid itemUniqueId);

        [OperationContract]
        bool UserHasNotifications(string sid);

        [OperationContract]
        Location GetLocation(Guid locationId);

        [OperationContract]
        string GetLocationId(Location location);

        [OperationContract]
        string[] GetrauEnabledLibraries(Location shadowListLocation);

        [OperationContract]
        void ListAdded(Location listLocation);

        [OperationContract]
        void RegisterrauEnabledLibrary(Location libraryLocation, Location shadowListLocation);

        [OperationContract]
        void SurveyCompleted(Guid surveyLocationId, string userSid);

        [OperationContract]
        void RegisterrauEnabledSurvey(Location surveyLocation);

        /// <summary>
        /// A database error comes back as a FaultException of ServiceFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ServiceFault))]
        void AssignSurveyToDocument(Guid surveyLocationId, int surveyId, Location documentLocation, string itemVersion, int itemVersionId, short itemVersionIdDelta);

        [OperationContract]
        void db_QueueEvent(Location location, int eventId, Document document);
    }
}
