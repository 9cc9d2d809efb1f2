/*
 * Gathers the service's shared constants: product and timer job names, the settings list location
 * and content type names, message and email text, and enums. The enums number error codes, events,
 * properties, reading category columns, recipient types and the parts of stored selection strings.
 * Const strings are copied into referencing assemblies at compile time, while static readonly
 * fields are read at run time. EmailTemplateCategoryDescriptions is a plain public static array
 * that any code can replace or alter.
 */
using System;
using System.Linq;

namespace Zenvera.Service
{
    public static class serviceConsts
    {
        public static readonly string rauReadingCategoryFieldControlScriptVersion = "1.2013.0511.1656";

        #region Titles (Lfs = Zenvera For SharePoint and LfsNameWithMacron = Lēgeris for SharePoint)

        public static readonly string lfsName = "Zenvera for SharePoint";
        public static readonly string lfsNameWithMacron = "Lēgeris for SharePoint";

        /// <summary>
        /// Static initialisers run in text order, so lfsNameWithMacron must stay above these lines.
        /// Below them it would still be null, and each name would start with just a space and the
        /// suffix.
        /// </summary>
        public static readonly string documentEventsTimerJobName = lfsNameWithMacron + " Document Events";
        public static readonly string notificationServiceTimerJobName = lfsNameWithMacron + " Notification Services";
        public static readonly string usersGroupsAndAudiencesTimerJob = lfsNameWithMacron+ " User, Group and Audience Services"; 

        #endregion

        #region Notification consts

        public const string shadowListUri = "/Lists/rausettings";
        public const string shadowListFolder = "rausettings";

        public const string ctLibraryReadingCategory = "Document Library reading category";
        public const string ctDocumentReadingCategory = "Document reading category";
        public const string ctContentTypeReadingCategory = "Content Type reading category";
        public const string ctSiteReadingCategory = "Site reading category";
        public const string ctReadingCategory = "Email templates reading category";
        #endregion

        #region Survey consts
        public static readonly string SURVEYPERMISSIONLEVELNAME = "Zenvera - Survey Contribute (No Delete)";
        #endregion
        #region image consts
        public const string strInheritedMessage =
            "<img src=\"/_layouts/styles/rau/images/downarrow.png\" alt=\"Inherited from parent\" />";
        #endregion
        #region Txt constants
        public static readonly string WEBAPPLICATIONWSPMISSING = "Zenvera.Service.wsp is not deployed to this site's web application, your SharePoint Administrator needs to deploy the solution before this feature can be activated.";

        public const string ownerSummarySubject = "Summary of readership acknowledgement for [Title] in [<LIBRARY TITLE>]";
        public const string surveySummarySubject = "Summary of questionnaire completion for [Title] in [<LIBRARY TITLE>]";
        public static readonly string ZENVERANOTLICENCED = "Zenvera needs to be activated using the supplied licence details using the Licensing page in Zenvera Service Application Administration.";

        /// <summary>
        /// The placeholders are HTML-escaped with &amp;lt; and &amp;gt;, so a browser shows them as
        /// literal text between line breaks.
        /// </summary>
        public const string ownerSummaryDefault = "<br/>&lt;ACKNOWLEDGMENTS&gt;<br/>&lt;OVERDUE&gt;<br/>&lt;ERRORS&gt;<br/>";
        /// <summary>
        /// Indexed by EmailTemplateCategory values, so the empty entry at index 4 fills the gap in
        /// that enum. For example, (int)SurveyReminder is 6, giving "Questionnaire Reminder".
        /// </summary>
        public static string[] EmailTemplateCategoryDescriptions = new string[] { "Notification", "Acknowledgement Remider", "Acknowledgement Overdue", "Acknowledgement Owner Summary", "", "Questionnaire", "Questionnaire Reminder", "Questionnaire Overdue", "Questionnaire Owner Summary" };
        
        #endregion
        #region Enums

        /// <summary>
        /// Several error-code enums share the values 999, 801 and 800, and the two timer job enums
        /// add 998. A bare number alone does not tell which enum it came from.
        /// </summary>
        public enum Database_Helpers
        {
            Unsuported = 999,
            NullArgument = 801,
            Unexpected = 800
        }

        public enum Document_Events_TimerJob
        {
            Unsuported = 999,
            NullArgument = 801,
            Unexpected = 800
        }

        /// <summary>
        /// The state of one reading category column: inherited adds 1, locked 2 and own data 4 to
        /// Unlocked. Own data that is also inherited (5) is not a valid state.
        /// </summary>
        public enum ColumnState
        {
            /// <summary>
            /// Worked sums: IsLockedInheritedValue 3 = 1 + 2 and IsLockedOwnData 6 = 2 + 4. No
            /// member has the value 7.
            /// </summary>
            Unlocked = 0,
            InheritedValue = 1,
            IsLocked = 2,
            IsLockedInheritedValue = 3,
            IsOwnData = 4,
            IsOwnDataIsInherited = 5,
            IsLockedOwnData = 6
        }

        public enum EmailTemplateCategory
        {
            Notification = 0,
            AckReminder = 1,
            AckOverDue = 2,
            AckOwnerSummary = 3,
            Survey = 5,
            SurveyReminder = 6,
            SurveyOverDue = 7,
            SurveyOwnerSummary = 8
        }

        public enum EventReceivers
        {
            Unsuported = 999,
            NullArgument = 801,
            Unexpected = 800
        }

        public enum Installation
        {
            Unsuported = 999
        }

        public enum Notificaiton_Events_TimerJob
        {
            Unsuported = 999,
            NoRecipients = 998,
            NullArgument = 801,
            Unexpected = 800

        }

        /// <summary>
        /// Event ids of operations log entries; above 500 in the thousand marks them critical.
        /// </summary>
        public enum LoggingID
        {
            /// <summary>
            /// ItemUpdated, 5800, has 800 within its thousand, so it counts as critical under that
            /// rule.
            /// </summary>
            ItemUpdated = 5800
        }

        public enum NotificationStatus
        {
            RecepientsUnresolved = 0,
            RecepientsResolved = 1,
            NotificationsSent = 2,
            NotificationsSentWithErrors = 3,
            NotificationAwaitingReprocessing = 4

        }

        public enum RAUEvents
        {
            ItemAdded = 1011,
            ItemUpdated = 1012,
            ItemCheckedIn = 1013,
            ItemCheckedOut = 1014,
            ItemUnCheckedOut = 1015,
            ItemDeleted = 1016
        }

        public enum RAUProperties
        {
            RAU_SiteCollectionShadowLists = 0,
            RAU_OwningShadowList = 1,
            RAU_ListsShadowed = 2,
            RAU_SiteIdentity = 3,
            SVC_emailForCriticalErrorOnly = 4,
            SVC_emailLogTo = 5,
            RAU_Survey = 6,
            RAU_IDWhenEnabled = 7
        }

        public enum ReadingCategoryFieldColumn
        {
            /// <summary>
            /// The survey block mirrors the acknowledgement block at an offset of 22. For example,
            /// AcknowledgementDueDays 7 pairs with SurveyDueDays 29, and dummySendNotificationOnly
            /// 28 sits where SendNotificationOnly 6 would map.
            /// </summary>
            ColumnInheritanceStates = 0,
            BusinessDescription = 1,

            AcknowledgementAddressees = 2,
            AcknowledgementSubject = 3,
            AcknowledgementBody = 4,
            AcknowledgementBodyIsRichText = 5,
            SendNotificationOnly = 6,
            AcknowledgementDueDays = 7,
            AcknowledgementReminderDays = 8,
            AcknowledgementReminderRepeats = 9,
            AcknowledgementReminderSubject = 10,
            AcknowledgementReminderBody = 11,
            AcknowledgementReminderBodyIsRichText = 12,
            AcknowledgementOverdueSubject = 13,
            AcknowledgementOverdueBody = 14,
            AcknowledgementOverdueBodyIsRichText = 15,
            AcknowledgementSendOverDueEmail = 16,
            AcknowledgementOverdueCCs = 17,

            Owner = 18,
            IsJustATemplate = 19,

            NotifyAddressees = 20,
            NotifySubject = 21,
            NotifyBody = 22,
            NotifyBodyIsRichText = 23,

            SurveyAddressees = 24,
            SurveySubject = 25,
            SurveyBody = 26,
            SurveyBodyIsRichText = 27,
            dummySendNotificationOnly = 28,
            SurveyDueDays = 29,
            SurveyReminderDays = 30,
            SurveyReminderRepeats = 31,
            SurveyReminderSubject = 32,
            SurveyReminderBody = 33,
            SurveyReminderBodyIsRichText = 34,
            SurveyOverdueSubject = 35,
            SurveyOverdueBody = 36,
            SurveyOverdueBodyIsRichText = 37,
            SurveySendOverDueEmail = 38,
            SurveyOverdueCCs = 39
        }

        public enum RecipientType
        {
            User = 0,
            SecGroup = 1,
            DistList = 2,
            SPGroup = 3
        }

        public enum Service_Application
        {
            Unsuported = 999,
            NullArgument = 801,
            Unexpected = 800
        }

        public enum Users_Groups_And_Audiences_TimerJob
        {
            Unsuported = 999,
            NoRecipients = 998,
            NullArgument = 801,
            Unexpected = 800
        }
        #region EvntReceiver enums
        public enum raCodes 
        {
            IllegalUrl = -1,
            IllegalUser = -5,
            IllegalSid = -7,
            IllegalPairing = -12,
            Valid = 0
        }

        public enum rcSelectedContentType
        {
            /// <summary>
            /// Positions of the "::" parts of a stored content type selection, matching the order
            /// rcSelectedContentType.InitClass reads them: id, web, library.
            /// </summary>
            ContentTypeId = 0,
            WebId = 1,
            LibraryId = 2
        }

        public enum rcSelectedDocument
        {
            /// <summary>
            /// Document parts run item, library, web, as rcSelectedDocument builds and parses them.
            /// </summary>
            FileItemId = 0,
            LibraryId = 1,
            WebId = 2
        }

        public enum rcSelectedLibrary
        {
            /// <summary>
            /// Library strings start with the web id and then the library id, as rcSelectedLibrary
            /// writes them.
            /// </summary>
            WebId = 0,
            LibraryId = 1
        }

        public enum rcSelectedSite
        {
            /// <summary>
            /// rcSelectedSite reads only position 0 and stores just the web id, so the strings it
            /// writes have no WebTitle part.
            /// </summary>
            WebId = 0,
            WebTitle = 1
        }
        #endregion //eventrec enums
        #endregion //enums
    }
}
