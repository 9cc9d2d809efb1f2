/*
 * Declares the client-script endpoint as a WCF web contract: each operation maps one URI template
 * to a method, query-string variables bind to the parameters of the same name, and the return
 * value is serialized as JSON. Read operations carry no request body, and the one POST also takes
 * its values from the query string, so every call is a plain URL with its arguments in the query.
 * List results go out as JSON arrays, and single results go out as JSON objects.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Zenvera.Service.Client
{
    /// <summary>
    /// The REST service for client script, served as /_vti_bin/rau/rauClientAccess.svc. Reads are
    /// GETs and SetPIDServiceData is a POST, all with their parameters in the query string. Every
    /// answer is JSON.
    /// </summary>
    [ServiceContract]
    public interface IrauClientAccess
    {
        /// <summary>
        /// Takes no parameters. The URI template has no query part, so JSConstants is the whole
        /// path below the service address.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "JSConstants", ResponseFormat = WebMessageFormat.Json)]
        JSConstantsResult JSConstants();

        [OperationContract]
        [WebGet(UriTemplate = "CreateDocumentReadingCategory?itemId={itemId}&listId={listId}", ResponseFormat = WebMessageFormat.Json)]
        CreateDocumentReadingCategoryResult CreateDocumentReadingCategory(string itemId, string listId);

        [OperationContract]
        [WebGet(UriTemplate = "GetAllOwners", ResponseFormat = WebMessageFormat.Json)]
        List<GetAllOwnersResult> GetAllOwners();

        [OperationContract]
        [WebGet(UriTemplate = "GetActiveNotificationsOwnersAndTitles", ResponseFormat = WebMessageFormat.Json)]
        List<GetActiveNotificationsOwnersAndTitlesResult> GetActiveNotificationsOwnersAndTitles();

        /// <summary>
        /// pageNumber and pageSize arrive as query-string text and are converted to int before the
        /// method runs. A value such as pageSize=ten fails that conversion, so the call is refused
        /// without reaching the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetRecentNotifications?pageNumber={pageNumber}&pageSize={pageSize}&orderBy={orderBy}&ownerSid={ownerSid}", ResponseFormat = WebMessageFormat.Json)]
        List<GetRecentNotificationsResult> GetRecentNotifications(int pageNumber, int pageSize, string orderBy, string ownerSid);

        /// <summary>
        /// versionsId is converted to int like the paging values. The list answer is always written
        /// as a JSON array, even when it holds a single summary.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetDocumentSummary?versionsId={versionsId}", ResponseFormat = WebMessageFormat.Json)]
        List<GetDocumentSummaryResult> GetDocumentSummary(int versionsId);

        [OperationContract]
        [WebGet(UriTemplate = "GetGroupsAndAudiences", ResponseFormat = WebMessageFormat.Json)]
        List<GroupResult> GetGroupsAndAudiences();

        [OperationContract]
        [WebGet(UriTemplate = "GetGroupMembers?groupSID={groupSID}", ResponseFormat = WebMessageFormat.Json)]
        List<GroupMemberResult> GetGroupMembers(string groupSID);

        /// <summary>
        /// The questionnaire results as the JSON text the notification job stored.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetQuestionnaireResults?versionsId={versionsId}", ResponseFormat = WebMessageFormat.Json)]
        string GetQuestionnaireResults(int versionsId);

        [OperationContract]
        [WebGet(UriTemplate = "IsDocumentTargetedAndUserIsOwner?itemId={itemId}&listId={listId}", ResponseFormat = WebMessageFormat.Json)]
        IsDocumentTargetedAndUserIsOwnerResult IsDocumentTargetedAndUserIsOwner(string itemId, string listId);

        /// <summary>
        /// The whole request is the one data string. The contract neither splits nor checks it, so
        /// its format is settled between the script and the implementing method.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "UserHasNotifications?data={data}", ResponseFormat = WebMessageFormat.Json)]
        UserHasNotificationsResult UserHasNotifications(string data);

        [OperationContract]
        [WebGet(UriTemplate = "IsDocumentTargeted?itemId={itemId}&listId={listId}", ResponseFormat = WebMessageFormat.Json)]
        IsDocumentTargetedResult IsDocumentTargeted(string itemId, string listId);

        [OperationContract]
        [WebGet(UriTemplate = "GetActiveNotifications?pageNumber={pageNumber}&pageSize={pageSize}&ownerSid={ownerSid}&documentUniqueId={documentUniqueId}", ResponseFormat = WebMessageFormat.Json)]
        List<GetActiveNotificationsResult> GetActiveNotifications(int pageNumber, int pageSize, string ownerSid, string documentUniqueId);

        [OperationContract]
        [WebGet(UriTemplate = "GetPIDServiceData", ResponseFormat = WebMessageFormat.Json)]
        PIDServiceDataResult GetPIDServiceData();

        /// <summary>
        /// The POST method means a GET to this URI does not reach the method. Both values still
        /// come from the query string, and the request body is not read for them. The answer has
        /// the same type as GetPIDServiceData, so the client reads the stored state the same way
        /// after either call.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SetPIDServiceData?PIDGuid={PIDGuid}&PID={PID}", ResponseFormat = WebMessageFormat.Json)]
        PIDServiceDataResult SetPIDServiceData(string PIDGuid, string PID);
    }
}
