/*
 * Builds a notification error from an error number, a user and a document or site location. It can
 * encode the error as a ';#'-delimited string for storage, or render it as HTML text. The location
 * is kept only as an id from the service client. Before either output, HydrateDocumentLocationId
 * looks that id up and opens the site to fill in the document name, library title, web title and
 * link. The third constructor reads the encoded form back, so a stored error can be rendered later
 * with an exception attached.
 */
using Zenvera.Service.Extensions;
using Zenvera.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Web;

namespace Zenvera.Service.TimerJobs
{
    public class NotificationErrorMsg
    {
        /// <summary>
        /// Each member's integer value indexes notificationErrorStrings, so the order here must
        /// match the array's order.
        /// </summary>
        public enum ErrorNumber
        {
            NoPermissionToItem,
            ErrorSendMailTo,
            UserHasNoAccessRights,
            UserHasNoEmailAddress,
            UserIsADeletedUser,
            UserAccountIsDisabled,
            OwnerNoLongerHasAccess,
            FreeForEverDocumentLimitExceeded,
            ZenveraLicensedUserCountHasBeenExceeded,
            OneOrMoreZenveraSubscriptionRenewalsAreOverdue,
            OneOrMoreZenveraSubscriptionRenwalsAreOverdueBySixtyOrMoreDays,
            OneOrMoreZenveraLicenceSubscriptionsHaveExpiredAndThisNoticationHasNotBeProcessed
        }
        /// <summary>
        /// Placeholders are {0} the enum name, {1} user name, {2} login name, {3} document name,
        /// {4} library title, {5} web title, {6} library link and {7} exception message. GetMessage
        /// always supplies all eight, and each string uses only the ones it needs.
        /// </summary>
        public string[] notificationErrorStrings = {
            "User: {1} ({2}) does not have permission to view: <b>{3}</b> in <a href='{6}'>{5} - {4}</a>",
            "Error sending email to {1} ({2}) for document <b>{3}</b> in <a href='{6}'>{5} - {4}</a> {7}",
            "User: {1} ({2}) no longer has access rights to <a href='{6}'>{5} - {4}</a>",            
            "User: {1} ({2}) has no email address",
            "User: {1} ({2}) is a deleted user",
            "User: {1} ({2}) account is disabled",
            "Owner: {1} ({2}) no longer has access rights to <a href='{6}'>{5} - {4}</a>",
            "ATTENTION: Your Free Forever edition of Zenvera for SharePoint has exceeded the number of supported documents and this notification has not been processed.",
            "ATTENTION: your Zenvera for SharePoint licensed user count has been exceeded and this notification has not been processed.",
            "Please note that one or more Zenvera subscription renewals are now overdue.",
            "WARNING: one or more Zenvera subscription renewals are overdue by 60 or more days, notifications will be be suspended at 90 or more days overdue.",
            "ATTENTION: one or more Zenvera subscription renewals have expired and this notification has not been processed."};

        private ErrorNumber _errorNumber;
        /// <summary>
        /// Location id string from the service client. It stays null when neither a document nor a
        /// web is given, and then hydration is skipped.
        /// </summary>
        private string _locationId;
        private string _userName = string.Empty;
        private string _userLoginName = string.Empty;
        private string _documentName = string.Empty;
        private string _libraryTitle = string.Empty;
        private string _webTitle = string.Empty;
        private string _serverRelativeUrlToLibrary = string.Empty;
        private string _exceptionMessage = string.Empty;
        private string _exceptionStackTrace = string.Empty;

        /// <summary>
        /// A document item takes precedence over the web, so when both are passed only the
        /// document's location is recorded. Each call creates a service client and makes a lookup.
        /// </summary>
        public NotificationErrorMsg(ErrorNumber errorNumber, SPUser user, SPListItem documentItem, SPWeb web = null)
        {
            _errorNumber = errorNumber;
            if (user != null) { _userName = user.Name; _userLoginName = user.LoginName; }
            var client = new ZenveraForSharePointServiceClient();
            if (documentItem != null)
            {
                _locationId = client.GetLocationId(new Location(documentItem));
                _documentName = documentItem.Name;
            }
            else if (web != null)                           
            {
                _locationId = client.GetLocationId(new Location(web));
            }
        }

        /// <summary>
        /// Works the same as the constructor above, but takes the display name and login name as
        /// strings instead of an SPUser.
        /// </summary>
        public NotificationErrorMsg(ErrorNumber errorNumber, string userName, string userLoginName, SPListItem documentItem, SPWeb web = null)
        {
            _errorNumber = errorNumber;
            _userName = userName;
            _userLoginName = userLoginName;
            var client = new ZenveraForSharePointServiceClient();
            if (documentItem != null)
            {
                _locationId = client.GetLocationId(new Location(documentItem));
                _documentName = documentItem.Name;
            }
            else if (web != null)
            {
                _locationId = client.GetLocationId(new Location(web));
            }
        }

        /// <summary>
        /// Reverses GetMessageEncoding. Field 0 holds the error number as an integer string, which
        /// Enum.Parse accepts, so "3" gives UserHasNoEmailAddress. Fields 1 to 4 are the user name,
        /// login name, document name and location id, and null or empty values become empty
        /// strings.
        /// </summary>
        public NotificationErrorMsg(SPFieldMultiColumnValue errorMessage, string exceptionMessage, string exceptionStackTrace)
        {
            _errorNumber = (ErrorNumber)Enum.Parse(typeof(ErrorNumber), errorMessage[0]);
            _userName = string.IsNullOrEmpty(errorMessage[1]) ? "" : errorMessage[1];
            _userLoginName = string.IsNullOrEmpty(errorMessage[2]) ? "" : errorMessage[2];
            _documentName = string.IsNullOrEmpty(errorMessage[3]) ? "" : errorMessage[3];
            _locationId = string.IsNullOrEmpty(errorMessage[4]) ? "" : errorMessage[4];
            _exceptionMessage = exceptionMessage;
            _exceptionStackTrace = exceptionStackTrace;
        }

        public string GetMessageEncoding()
        {
            HydrateDocumentLocationId();
            return string.Format(";#{0};#{1};#{2};#{3};#{4};#", ((int)_errorNumber).ToString(), _userName, _userLoginName, _documentName, _locationId);
        }

        /// <summary>
        /// Picks the template by the integer value of the error number. A value beyond the end of
        /// the array uses the enum name turned into a sentence instead. Every substituted value
        /// except {0} is HTML-encoded, because the templates themselves contain markup.
        /// </summary>
        public string GetMessage()
        {
            HydrateDocumentLocationId();
            string errormsg = (int)_errorNumber < notificationErrorStrings.Length ? notificationErrorStrings[(int)_errorNumber] : StringExtensions.ToSentence(Enum.GetName(typeof(ErrorNumber), _errorNumber));
            return string.Format(errormsg, _errorNumber.ToString(), HttpUtility.HtmlEncode(_userName), HttpUtility.HtmlEncode(_userLoginName), HttpUtility.HtmlEncode(_documentName), HttpUtility.HtmlEncode(_libraryTitle), HttpUtility.HtmlEncode(_webTitle), HttpUtility.HtmlEncode(_serverRelativeUrlToLibrary), HttpUtility.HtmlEncode(_exceptionMessage));
        }

        /// <summary>
        /// Does nothing when there is no location id. Otherwise it resolves the id through the
        /// service client, and new Guid throws if the id is malformed. It then opens the site and
        /// web by id inside using blocks, so both are disposed.
        /// </summary>
        private void HydrateDocumentLocationId()
        {
            if (string.IsNullOrEmpty(_locationId)) return;
            var client = new ZenveraForSharePointServiceClient();
            Location tmpLocation = client.GetLocation(new Guid(_locationId));
            using (SPSite spDocSite = new SPSite(tmpLocation.SiteId))
            {
                using (SPWeb spDocWeb = spDocSite.OpenWeb(tmpLocation.WebId))
                {
                    SPList docLibrary = null;
                    // An empty ListId means a site-level location. The library title and document
                    // name stay unchanged, and the link falls back to the web's Url.
                    if (tmpLocation.ListId!= Guid.Empty)
                    {
                       docLibrary = spDocWeb.Lists[tmpLocation.ListId];
                       // The document name is overwritten only when the location names a specific
                       // item.
                       if (tmpLocation.ItemUniqueId != Guid.Empty)
                       {
                          SPListItem docItem = docLibrary.Items[tmpLocation.ItemUniqueId];
                          _documentName = docItem.Name;
                       }
                       _libraryTitle = docLibrary.Title;
                    }
                    _webTitle = spDocWeb.Title;
                    if (docLibrary == null)
                    {
                        _serverRelativeUrlToLibrary = spDocWeb.Url ;
                    }
                    else
                    {
                        // Library link: the web Url, then "/", then the root folder's web-relative
                        // URL (for example "Lists/Tasks").
                        _serverRelativeUrlToLibrary = $"{spDocWeb.Url}/{docLibrary.RootFolder.Url}";
                    }
                }
            }
        }
    }
}
