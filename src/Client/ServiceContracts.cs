/*
 * Declares plain data classes, each only a set of public get/set auto-properties with no
 * constructors, validation or methods. They carry result data for notifications, document
 * targeting, owners, groups and licensing, and none of them reads or sets another's values.
 * Because nothing links properties, any consistency between flags, counts and dates depends on the
 * code that fills them. Unset properties keep language defaults: false for bool, 0 for int, the
 * zero value for LicenceErrorCode, DateTime.MinValue for dates, and null for strings and arrays.
 */
using System;
using Zenvera.SharePoint.Common;
using Zenvera.SharePoint.Common.PID;

namespace Zenvera.Service.Client
{
    #region Results
    /// <summary>
    /// Property names here start in lower case, unlike most classes in this file; renaming one
    /// changes the name that callers and any name-bound serializer see.
    /// </summary>
    public class JSConstantsResult
    {
        public string fileVersion { get; set; }
        public string lfsPidService { get; set; }
        public bool isDebug { get; set; }
    }
    public class UserHasNotificationsResult
    {
        public string UserHasNotifications { get; set; }
    }
    /// <summary>
    /// Has the same seven string properties as IsDocumentTargetedResult but no shared base type, so
    /// a change to one does not reach the other. Result, CanEditReadingCategory and RequiresSurvey
    /// are typed as string, not bool, so callers must compare or parse text.
    /// </summary>
    public class IsDocumentTargetedAndUserIsOwnerResult
    {
        public string Result { get; set; }
        public string CanEditReadingCategory { get; set; }
        public string ReadingCategoryType { get; set; }
        public string EditUrl { get; set; }
        public string RequiresSurvey { get; set; }
        public string ShadowListLocationId { get; set; }
        public string ShadowListItemUniqueId { get; set; }
    }
    public class IsDocumentTargetedResult
    {
        public string Result { get; set; }
        public string CanEditReadingCategory { get; set; }
        public string ReadingCategoryType { get; set; }
        public string EditUrl { get; set; }
        public string RequiresSurvey { get; set; }
        public string ShadowListLocationId { get; set; }
        public string ShadowListItemUniqueId { get; set; }
    }
    public class CreateDocumentReadingCategoryResult
    {
        public string EditUrl { get; set; }
    }
    public class GetAllOwnersResult
    {
        public string Name { get; set; }
        public string SID { get; set; }
        public int Id { get; set; }
    }
    public class GetActiveNotificationsOwnersAndTitlesResult
    {
        public string Owner { get; set; }
        public string UniqueTitle { get; set; }
    }
    /// <summary>
    /// Acknowledged, Sent and Completed are non-nullable DateTime, so a missing date can only
    /// appear as DateTime.MinValue. ErrorMessage sits in the same row, so one class carries both
    /// the data and any failure text.
    /// </summary>
    public class GetDocumentSummaryResult
    {
        public string Category { get; set; }
        public string LoginName { get; set; }
        public string Name { get; set; }
        public DateTime Acknowledged { get; set; }
        public string Comments { get; set; }
        public DateTime Sent { get; set; }
        public DateTime Completed { get; set; }
        public string ErrorMessage { get; set; }
    }
    /// <summary>
    /// Each element has its own TotalRows and TotalDocuments beside its per-document fields, so
    /// these totals are read from an element rather than from a list wrapper. No code here ties the
    /// cycle flags, such as HadSurveyCycle, to their counts or completion dates.
    /// </summary>
    public class GetRecentNotificationsResult
    {
        public string ListTitle { get; set; }
        public string WebTitle { get; set; }
        public string SiteTitle { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string OwnerSid { get; set; }
        public string Version { get; set; }
        public int VersionsId { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool HadNotificationCycle { get; set; }
        public int NoNotifications { get; set; }
        public int NoNotifySentOk { get; set; }
        public int NoNotifySendErorrs { get; set; }
        public DateTime NotificationCycleCompleted { get; set; }
        public bool HadAcknowledgementCycle { get; set; }
        public int NoAcknowledgements { get; set; }
        public int NoAckSendErrors { get; set; }
        public int NoAckSentOk { get; set; }
        public int NoAcknowledgementRecipients { get; set; }
        public DateTime AcknowledgementCycleCompleted { get; set; }
        public bool HadSurveyCycle { get; set; }
        public int NoSurveySentOK { get; set; }
        public int NoSurveySendErrors { get; set; }
        public DateTime SurveyCycleCompleted { get; set; }
        public int NoRequestedResponses { get; set; }
        public int NoResponses { get; set; }
        public int NoCorrectAnswers { get; set; }
        public int NoIncorrectAnswers { get; set; }
        public int NoUnAnswered { get; set; }
        public int NoAnswerableQuestions { get; set; }
        public int TotalRows { get; set; }
        public int TotalDocuments { get; set; }
    }
    public class GroupResult
    {
        public string Name { get; set; }
        public string SID { get; set; }
        public string Type { get; set; }
        public bool Deleted { get; set; }
        public DateTime MembershipLastResolved { get; set; }
        public DateTime LastVerified { get; set; }
        public bool IsCurrent { get; set; }
        public DateTime Created { get; set; }
    }
    /// <summary>
    /// UserDeleted and UserDeletedFromGroup each pair with a date, but nothing keeps the two in
    /// step. When a flag is false, its date keeps whatever was assigned, or DateTime.MinValue if
    /// nothing was.
    /// </summary>
    public class GroupMemberResult
    {
        public bool UserDeletedFromGroup { get; set; }
        public DateTime UserDeletedFromGroupOn { get; set; }
        public DateTime WasGroupMemberUntil { get; set; }
        public string SID { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string LoginName { get; set; }
        public bool IsDomainGroup { get; set; }
        public DateTime LastVerified { get; set; }
        public bool UserDeleted { get; set; }
        public DateTime UserDeletedOn { get; set; }
        public bool AccountEnabled { get; set; }
        public DateTime UserCreated { get; set; }
        public DateTime UserCreatedForGroup { get; set; }
    }
    /// <summary>
    /// Category is an int here but a string in GetDocumentSummaryResult, so a value can't be
    /// assigned from one to the other without conversion. TotalRows and TotalDocuments again sit on
    /// each element.
    /// </summary>
    public class GetActiveNotificationsResult
    {
        public string Title { get; set; }
        public DateTime Published { get; set; }
        public DateTime DueOn { get; set; }
        public string Version { get; set; }
        public int Category { get; set; }
        public string Owner { get; set; }
        public string OwnerSid { get; set; }
        public string WebTitle { get; set; }
        public string ListTitle { get; set; }
        public int Recipients { get; set; }
        public int SentSuccessfully { get; set; }
        public int ErroredOnSend { get; set; }
        public int OutstandingNotificationCycles { get; set; }
        public int ReminderCyclesDue { get; set; }
        public int ReminderCyclesSent { get; set; }
        public DateTime CompletionDueOn { get; set; }
        public int TotalRows { get; set; }
        public int TotalDocuments { get; set; }
    }
    /// <summary>
    /// The class is recursive: additionalUsersLicenses and optionsLicenses hold arrays of this same
    /// class, so one result can nest further results, and both arrays are null until set.
    /// InitialLicenceDate, LastRenewed and Expires are strings, while Expired and ExpiredByDays are
    /// typed, and nothing here computes one from another.
    /// </summary>
    public class PIDServiceDataResult
    {
        public string PIDGuid { get; set; }
        public string PID { get; set; }
        public string InitialLicenceDate { get; set; }
        public string LastRenewed { get; set; }
        public string Expires { get; set; }
        public string LicenceeEmail { get; set; }
        public string PricePlan { get; set; }
        public string DiscountPct { get; set; }
        public string o1 { get; set; }
        public string OrganisationSizeName { get; set; }
        public string FarmID { get; set; }
        public bool LicenceIsValid { get; set; }
        /// <summary>
        /// Uses the LicenceErrorCodes enum from Zenvera.SharePoint.Common.PID.
        /// </summary>
        public LicenceErrorCodes LicenceErrorCode { get; set; }
        public bool isDEBUG { get; set; }
        public bool isFreeForeverVersion { get; set; }
        public int PlanInclusiveUsers { get; set; }
        public int AddtionalUsers { get; set; }
        public string UsersId { get; set; }
        public PIDServiceDataResult[] additionalUsersLicenses { get; set; }
        public PIDServiceDataResult[] optionsLicenses { get; set; }
        /// <summary>
        /// This class does not compute it from PlanInclusiveUsers and AddtionalUsers; it holds
        /// whatever value is assigned.
        /// </summary>
        public int TotalLicensedUsers { get; set; }
        public int TotalSystemUsers { get; set; }
        public int TotalSystemDocuments { get; set; }
        public int TotalAcknowledgements { get; set; }
        public int TotalQuestionnaires { get; set; }
        public bool Expired { get; set; }
        public int ExpiredByDays { get; set; }
    }
    #endregion
}
