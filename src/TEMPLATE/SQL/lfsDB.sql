-- Zenvera for SharePoint: the database of one service application.
-- Run batch by batch (split on GO lines) against a new, empty database.
-- Ids of farm objects (farm, site, web, list, document) are uniqueidentifier columns; callers may
-- pass them as GUID strings, which SQL Server converts implicitly.

-------------------------------------------------------------------------------------------------
-- Tables
-------------------------------------------------------------------------------------------------

-- A farm object (site, web or list) the product has seen; its Id is handed out as a GUID string.
CREATE TABLE [dbo].[Locations] (
	[Id] uniqueidentifier NOT NULL PRIMARY KEY,
	[FarmId] uniqueidentifier NOT NULL,
	[FarmTitle] nvarchar(256) NOT NULL DEFAULT (''),
	[SiteId] uniqueidentifier NOT NULL,
	[SiteTitle] nvarchar(256) NOT NULL DEFAULT (''),
	[WebId] uniqueidentifier NOT NULL,
	[WebTitle] nvarchar(256) NOT NULL DEFAULT (''),
	[ListId] uniqueidentifier NOT NULL,
	[ListTitle] nvarchar(256) NOT NULL DEFAULT (''),
	[IsCurrent] bit NOT NULL DEFAULT (1),
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO
CREATE UNIQUE INDEX [IX_Locations_Object] ON [dbo].[Locations] ([FarmId], [SiteId], [WebId], [ListId])
GO

-- A document of a library (LocationId is the library's location).
CREATE TABLE [dbo].[Documents] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[LocationId] uniqueidentifier NOT NULL REFERENCES [dbo].[Locations] ([Id]),
	[DocumentUniqueId] uniqueidentifier NOT NULL,
	[Name] nvarchar(256) NOT NULL DEFAULT (''),
	[Title] nvarchar(256) NOT NULL DEFAULT (''),
	[rauEnabledSurveyId] int NULL,
	[CurrentVersionsId] int NULL,
	[Deleted] datetime NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO
CREATE INDEX [IX_Documents_DocumentUniqueId] ON [dbo].[Documents] ([DocumentUniqueId], [LocationId])
GO

-- A version of a document as targeted by one reading category (shadow list item).
CREATE TABLE [dbo].[Versions] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[DocumentId] int NOT NULL REFERENCES [dbo].[Documents] ([Id]),
	[Version] nvarchar(50) NOT NULL,
	[VersionId] int NOT NULL,
	[VersionIdDelta] smallint NOT NULL DEFAULT (0),
	[Published] datetime NOT NULL,
	[ShadowListLocationId] uniqueidentifier NULL,
	[ShadowListItemUniqueId] uniqueidentifier NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO
CREATE INDEX [IX_Versions_DocumentId] ON [dbo].[Versions] ([DocumentId])
GO

-- One mail of a notification cycle: the base row (BaseId NULL, category 0 or 5) and its
-- reminder, overdue and owner-summary rows (BaseId = base).
CREATE TABLE [dbo].[EmailTemplates] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[BaseId] int NULL,
	[DocumentId] int NOT NULL REFERENCES [dbo].[Documents] ([Id]),
	[VersionsId] int NOT NULL REFERENCES [dbo].[Versions] ([Id]),
	[Category] int NOT NULL,
	[Final] bit NOT NULL DEFAULT (0),
	[NotificationStatus] int NOT NULL DEFAULT (0),
	[BusinessDescription] nvarchar(max) NOT NULL DEFAULT (''),
	[Subject] nvarchar(max) NOT NULL DEFAULT (''),
	[Body] nvarchar(max) NOT NULL DEFAULT (''),
	[Recipients] nvarchar(max) NOT NULL DEFAULT (''),
	[Owner] nvarchar(max) NULL,
	[OverdueCC] nvarchar(max) NULL,
	[DueOn] datetime NOT NULL,
	[DueInDays] int NOT NULL DEFAULT (0),
	[rauEnabledSurveyId] int NULL,
	[Processed] datetime NULL,
	[Completed] datetime NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO
CREATE INDEX [IX_EmailTemplates_BaseId] ON [dbo].[EmailTemplates] ([BaseId])
GO
CREATE INDEX [IX_EmailTemplates_VersionsId] ON [dbo].[EmailTemplates] ([VersionsId])
GO

-- One recipient of a base (or owner-summary) template. No foreign key to EmailTemplates: rows are
-- added from other connections while the job's transaction still holds the new templates.
CREATE TABLE [dbo].[Notifications] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[EmailTemplateId] int NOT NULL,
	[UserSID] nvarchar(128) NOT NULL,
	[Acknowledged] datetime NULL,
	[Comments] nvarchar(max) NULL,
	[Removed] datetime NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO
CREATE INDEX [IX_Notifications_EmailTemplateId] ON [dbo].[Notifications] ([EmailTemplateId], [UserSID])
GO

-- A mail sent to a recipient for a template (initial, reminder or overdue).
CREATE TABLE [dbo].[NotificationsSent] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[NotificationId] int NOT NULL,
	[EmailTemplateId] int NOT NULL,
	[Sent] datetime NOT NULL
)
GO

-- A failure to notify a recipient (NotificationId may be -1 or -2 for owner mails).
CREATE TABLE [dbo].[NotificationErrors] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[NotificationId] int NOT NULL,
	[EmailTemplateId] int NOT NULL,
	[ErrorMessage] nvarchar(max) NOT NULL DEFAULT (''),
	[ExceptionMessage] nvarchar(max) NOT NULL DEFAULT (''),
	[ExceptionStacktrace] nvarchar(max) NOT NULL DEFAULT (''),
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO
CREATE INDEX [IX_NotificationErrors_NotificationId] ON [dbo].[NotificationErrors] ([NotificationId])
GO

-- Users (and directory groups that are members of SharePoint groups), keyed by SID.
CREATE TABLE [dbo].[Users] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[SID] nvarchar(128) NOT NULL UNIQUE,
	[Name] nvarchar(256) NOT NULL DEFAULT (''),
	[Email] nvarchar(256) NOT NULL DEFAULT (''),
	[LoginName] nvarchar(256) NOT NULL DEFAULT (''),
	[IsDomainGroup] bit NOT NULL DEFAULT (0),
	[AccountEnabled] bit NOT NULL DEFAULT (1),
	[UserDeleted] bit NOT NULL DEFAULT (0),
	[UserDeletedOn] datetime NULL,
	[LastVerified] datetime NULL,
	[IsCurrent] bit NOT NULL DEFAULT (1),
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- Security groups (1), distribution lists (2) and SharePoint groups (3, SID "<group id>-<site location id>").
CREATE TABLE [dbo].[Groups] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[SID] nvarchar(128) NOT NULL UNIQUE,
	[Name] nvarchar(256) NOT NULL DEFAULT (''),
	[Type] smallint NOT NULL,
	[Deleted] bit NOT NULL DEFAULT (0),
	[DeletedOn] datetime NULL,
	[MembershipLastResolved] datetime NULL,
	[LastVerified] datetime NULL,
	[IsCurrent] bit NOT NULL DEFAULT (1),
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- Membership of a user in a group; a removed membership is kept with UserDeleted = 1.
CREATE TABLE [dbo].[GroupMembership] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[GroupSID] nvarchar(128) NOT NULL,
	[UserSID] nvarchar(128) NOT NULL,
	[UserDeleted] bit NOT NULL DEFAULT (0),
	[UserDeletedOn] datetime NULL,
	[WasGroupMemberUntil] datetime NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO
CREATE UNIQUE INDEX [IX_GroupMembership_Member] ON [dbo].[GroupMembership] ([GroupSID], [UserSID])
GO

-- Document events queued by the event receivers for the document events job.
CREATE TABLE [dbo].[Events] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[LocationId] uniqueidentifier NOT NULL,
	[EventType] smallint NOT NULL,
	[DocumentId] int NOT NULL,
	[DocumentObj] nvarchar(max) NOT NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE()),
	[Dequeued] datetime NULL,
	[DequeuedBy] uniqueidentifier NULL
)
GO

-- Libraries registered with a shadow (reading category) list.
CREATE TABLE [dbo].[rauEnabledLibraries] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[LibraryLocationId] uniqueidentifier NOT NULL,
	[ShadowListLocationId] uniqueidentifier NOT NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- Survey lists enabled as questionnaires; DocumentLocationId, ItemId and VersionsId are set once
-- the questionnaire is assigned to a document version.
CREATE TABLE [dbo].[rauEnabledSurveys] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[SurveyLocationId] uniqueidentifier NOT NULL,
	[DocumentLocationId] uniqueidentifier NULL,
	[ItemId] int NULL,
	[VersionsId] int NULL,
	[ShadowListLocationId] uniqueidentifier NULL,
	[NoRequestedRepsonses] int NULL,
	[NoResponses] int NULL,
	[NoCorrectAnswers] int NULL,
	[NoIncorrectAnswers] int NULL,
	[NoUnAnswered] int NULL,
	[NoAnswerableQuestions] int NULL,
	[Result] nvarchar(max) NULL,
	[Created] datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- Default subject and body of each mail type, per language.
CREATE TABLE [dbo].[DefaultEmailTemplates] (
	[Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[LanguageCode] varchar(5) NOT NULL,
	[MailType] char(4) NOT NULL,
	[Subject] nvarchar(255) NOT NULL,
	[Body] nvarchar(max) NOT NULL,
	[IsRichText] bit NOT NULL DEFAULT (1),
	CONSTRAINT [UQ_DefaultEmailTemplates] UNIQUE ([LanguageCode], [MailType])
)
GO

-------------------------------------------------------------------------------------------------
-- Seed: default mail templates (English). Tokens are those MailHelper fills in; the owner
-- summaries carry the HTML-escaped list markers the notifications job replaces.
-------------------------------------------------------------------------------------------------
INSERT INTO [dbo].[DefaultEmailTemplates] ([LanguageCode], [MailType], [Subject], [Body], [IsRichText]) VALUES
('1033', 'NOTI', N'Published: [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>The document [Title] in [<LIBRARY TITLE>] has been published.</p><p>[<BUSINESSDESCRIPTION>]</p><p>[a:Open the document:<ITEMVIEW>]</p><p>Regards,<br/>[<OWNER.FULLNAME>]</p>', 1),
('1033', 'INIT', N'Please read and acknowledge [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>Please read the document [Title] in [<LIBRARY TITLE>] within [<DUEDAYS>] days and then confirm that you have read it.</p><p>[<BUSINESSDESCRIPTION>]</p><p>[a:Open the document:<ITEMVIEW>]</p><p>[a:I have read and understood this document:<ACKNOWLEDGE>]</p><p>Regards,<br/>[<OWNER.FULLNAME>]</p>', 1),
('1033', 'REMI', N'Reminder: please acknowledge [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>This is a reminder that you have not yet confirmed that you have read [Title] in [<LIBRARY TITLE>]. [<DUEDAYS>] days are left.</p><p>[a:Open the document:<ITEMVIEW>]</p><p>[a:I have read and understood this document:<ACKNOWLEDGE>]</p><p>Regards,<br/>[<OWNER.FULLNAME>]</p>', 1),
('1033', 'OVER', N'Overdue: acknowledgement of [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>Your confirmation that you have read [Title] in [<LIBRARY TITLE>] is now overdue. Please read it and confirm as soon as possible.</p><p>[a:Open the document:<ITEMVIEW>]</p><p>[a:I have read and understood this document:<ACKNOWLEDGE>]</p><p>Regards,<br/>[<OWNER.FULLNAME>]</p>', 1),
('1033', 'SURI', N'Please complete the questionnaire on [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>Please read the document [Title] in [<LIBRARY TITLE>] and complete its questionnaire within [<DUEDAYS>] days.</p><p>[a:Open the document:<ITEMVIEW>]</p><p>[a:Open the questionnaire:<SURVEY>]</p><p>Regards,<br/>[<OWNER.FULLNAME>]</p>', 1),
('1033', 'SURR', N'Reminder: please complete the questionnaire on [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>This is a reminder that you have not yet completed the questionnaire on [Title] in [<LIBRARY TITLE>]. [<DUEDAYS>] days are left.</p><p>[a:Open the document:<ITEMVIEW>]</p><p>[a:Open the questionnaire:<SURVEY>]</p><p>Regards,<br/>[<OWNER.FULLNAME>]</p>', 1),
('1033', 'SURO', N'Overdue: questionnaire on [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>The questionnaire on [Title] in [<LIBRARY TITLE>] is now overdue. Please complete it as soon as possible.</p><p>[a:Open the document:<ITEMVIEW>]</p><p>[a:Open the questionnaire:<SURVEY>]</p><p>Regards,<br/>[<OWNER.FULLNAME>]</p>', 1),
('1033', 'NERR', N'Notification errors for [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>The following errors occurred while sending the [<CATEGORY>] mails for [Title] in [<LIBRARY TITLE>]:</p>&lt;ERRORS&gt;', 1),
('1033', 'OWNA', N'Summary of readership acknowledgement for [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>This is the summary of the acknowledgements of [Title] in [<LIBRARY TITLE>].</p><p>Acknowledged:</p>&lt;ACKNOWLEDGMENTS&gt;<p>Not yet acknowledged:</p>&lt;OVERDUE&gt;<p>Errors:</p>&lt;ERRORS&gt;', 1),
('1033', 'OWNS', N'Summary of questionnaire completion for [Title] in [<LIBRARY TITLE>]',
 N'<p>Dear [<RECIPIENT.FIRSTNAME>],</p><p>This is the summary of the questionnaire on [Title] in [<LIBRARY TITLE>].</p><p>Completed:</p>&lt;ACKNOWLEDGMENTS&gt;<p>Not yet completed:</p>&lt;OVERDUE&gt;<p>Errors:</p>&lt;ERRORS&gt;', 1)
GO

-------------------------------------------------------------------------------------------------
-- Views
-------------------------------------------------------------------------------------------------

-- Cycles still running: one row per base template not completed.
CREATE VIEW [dbo].[ActiveDocumentNotifications] AS
SELECT E.Id, D.DocumentUniqueId AS DId, D.Title, D.Name, V.Version, V.Published, E.DueOn,
	CAST(E.Category AS smallint) AS Category, ISNULL(O.Name, ISNULL(E.Owner, '')) AS Owner, ISNULL(E.Owner, '') AS OwnerSid,
	L.SiteTitle, L.WebTitle, L.ListTitle,
	(SELECT COUNT(*) FROM Notifications N WHERE N.EmailTemplateId = E.Id AND N.Removed IS NULL) AS Recipients,
	(SELECT COUNT(*) FROM NotificationsSent S WHERE S.EmailTemplateId = E.Id) AS SentSuccessfully,
	(SELECT COUNT(*) FROM NotificationErrors R WHERE R.EmailTemplateId = E.Id) AS ErroredOnSend,
	(SELECT COUNT(*) FROM EmailTemplates C WHERE (C.Id = E.Id OR C.BaseId = E.Id) AND C.Processed IS NULL) AS OutstandingNotificationCycles,
	(SELECT COUNT(*) FROM EmailTemplates C WHERE C.BaseId = E.Id AND C.Category IN (1, 6) AND C.Processed IS NULL) AS ReminderCyclesDue,
	(SELECT COUNT(*) FROM EmailTemplates C WHERE C.BaseId = E.Id AND C.Category IN (1, 6) AND C.Processed IS NOT NULL) AS ReminderCyclesSent,
	(SELECT MAX(C.DueOn) FROM EmailTemplates C WHERE C.BaseId = E.Id AND C.Final = 1) AS CompletionDueOn
FROM EmailTemplates E
INNER JOIN Documents D ON D.Id = E.DocumentId
INNER JOIN Versions V ON V.Id = E.VersionsId
INNER JOIN Locations L ON L.Id = D.LocationId
LEFT JOIN Users O ON O.SID = E.Owner
WHERE E.BaseId IS NULL AND E.Completed IS NULL
GO

-- Completed cycles: one row per completed base template, with its counts.
CREATE VIEW [dbo].[CompletedNotifications] AS
SELECT E.Id, E.VersionsId, E.DocumentId, E.Category, E.Final, E.Completed, E.Owner,
	(SELECT COUNT(*) FROM Notifications N WHERE N.EmailTemplateId = E.Id AND N.Removed IS NULL) AS Recipients,
	(SELECT COUNT(*) FROM Notifications N WHERE N.EmailTemplateId = E.Id AND N.Acknowledged IS NOT NULL) AS Acknowledgements,
	(SELECT COUNT(*) FROM NotificationsSent S INNER JOIN EmailTemplates C ON C.Id = S.EmailTemplateId WHERE C.Id = E.Id OR C.BaseId = E.Id) AS SentOk,
	(SELECT COUNT(*) FROM NotificationErrors R INNER JOIN EmailTemplates C ON C.Id = R.EmailTemplateId WHERE C.Id = E.Id OR C.BaseId = E.Id) AS SendErrors
FROM EmailTemplates E
WHERE E.BaseId IS NULL AND E.Completed IS NOT NULL
GO

-- One row per document version with completed cycles: notification (category 0, final),
-- acknowledgement (category 0, not final) and questionnaire (category 5).
CREATE VIEW [dbo].[CompletedNoficationsDetails] AS
SELECT C.VersionsId, L.FarmTitle, L.SiteTitle, L.WebTitle, L.ListTitle, D.Title, D.Name, V.Version, V.Created,
	CAST(MAX(CASE WHEN C.Category = 0 AND C.Final = 1 THEN 1 ELSE 0 END) AS bit) AS HadNotificationCycle,
	SUM(CASE WHEN C.Category = 0 AND C.Final = 1 THEN C.Recipients ELSE 0 END) AS NoNotifications,
	SUM(CASE WHEN C.Category = 0 AND C.Final = 1 THEN C.SentOk ELSE 0 END) AS NoNotifySentOk,
	SUM(CASE WHEN C.Category = 0 AND C.Final = 1 THEN C.SendErrors ELSE 0 END) AS NoNotifySendErorrs,
	MAX(CASE WHEN C.Category = 0 AND C.Final = 1 THEN C.Completed END) AS NotificationCycleCompleted,
	CAST(MAX(CASE WHEN C.Category = 0 AND C.Final = 0 THEN 1 ELSE 0 END) AS bit) AS HadAcknowledgementCycle,
	SUM(CASE WHEN C.Category = 0 AND C.Final = 0 THEN C.Acknowledgements ELSE 0 END) AS NoAcknowledgements,
	SUM(CASE WHEN C.Category = 0 AND C.Final = 0 THEN C.SendErrors ELSE 0 END) AS NoAckSendErrors,
	SUM(CASE WHEN C.Category = 0 AND C.Final = 0 THEN C.SentOk ELSE 0 END) AS NoAckSentOk,
	SUM(CASE WHEN C.Category = 0 AND C.Final = 0 THEN C.Recipients ELSE 0 END) AS NoAcknowledgementRecipients,
	MAX(CASE WHEN C.Category = 0 AND C.Final = 0 THEN C.Completed END) AS AcknowledgementCycleCompleted,
	CAST(MAX(CASE WHEN C.Category = 5 THEN 1 ELSE 0 END) AS bit) AS HadSurveyCycle,
	SUM(CASE WHEN C.Category = 5 THEN C.SentOk ELSE 0 END) AS NoSurveySentOK,
	SUM(CASE WHEN C.Category = 5 THEN C.SendErrors ELSE 0 END) AS NoSurveySendErrors,
	MAX(CASE WHEN C.Category = 5 THEN C.Completed END) AS SurveyCycleCompleted,
	MAX(S.NoRequestedRepsonses) AS NoRequestedRepsonses, MAX(S.NoResponses) AS NoResponses, MAX(S.NoCorrectAnswers) AS NoCorrectAnswers,
	MAX(S.NoIncorrectAnswers) AS NoIncorrectAnswers, MAX(S.NoUnAnswered) AS NoUnAnswered, MAX(S.NoAnswerableQuestions) AS NoAnswerableQuestions,
	MAX(C.Owner) AS OwnerSid, MAX(O.Name) AS Owner
FROM CompletedNotifications C
INNER JOIN Versions V ON V.Id = C.VersionsId
INNER JOIN Documents D ON D.Id = V.DocumentId
INNER JOIN Locations L ON L.Id = D.LocationId
LEFT JOIN Users O ON O.SID = C.Owner
LEFT JOIN (SELECT VersionsId, MAX(NoRequestedRepsonses) AS NoRequestedRepsonses, MAX(NoResponses) AS NoResponses, MAX(NoCorrectAnswers) AS NoCorrectAnswers,
		MAX(NoIncorrectAnswers) AS NoIncorrectAnswers, MAX(NoUnAnswered) AS NoUnAnswered, MAX(NoAnswerableQuestions) AS NoAnswerableQuestions
	FROM rauEnabledSurveys WHERE VersionsId IS NOT NULL GROUP BY VersionsId) S ON S.VersionsId = C.VersionsId
GROUP BY C.VersionsId, L.FarmTitle, L.SiteTitle, L.WebTitle, L.ListTitle, D.Title, D.Name, V.Version, V.Created
GO

-- Every recipient of a document version's cycles with its acknowledgement, last send and last error.
CREATE VIEW [dbo].[DocumentNotificationSummary] AS
SELECT N.Id, E.VersionsId, E.Id AS EmailTemplateId,
	CASE E.Category WHEN 0 THEN CASE WHEN E.Final = 1 THEN 'Notification' ELSE 'Acknowledgement' END
		WHEN 3 THEN 'Acknowledgement Owner Summary' WHEN 5 THEN 'Questionnaire' WHEN 8 THEN 'Questionnaire Owner Summary' ELSE 'Other' END AS Category,
	ISNULL(U.Name, N.UserSID) AS Name, N.UserSID, N.Acknowledged, N.Comments,
	(SELECT MAX(S.Sent) FROM NotificationsSent S WHERE S.NotificationId = N.Id) AS Sent,
	E.Completed,
	(SELECT TOP (1) R.ErrorMessage FROM NotificationErrors R WHERE R.NotificationId = N.Id ORDER BY R.Id DESC) AS ErrorMessage
FROM Notifications N
INNER JOIN EmailTemplates E ON E.Id = N.EmailTemplateId
LEFT JOIN Users U ON U.SID = N.UserSID
WHERE N.Removed IS NULL
GO

-- The groups and audiences whose members are resolved by the users and groups job.
CREATE VIEW [dbo].[GroupsAndAudiences] AS
SELECT Id, Name, SID, Type, Deleted, DeletedOn, MembershipLastResolved, LastVerified, IsCurrent, Created
FROM Groups
GO

-------------------------------------------------------------------------------------------------
-- Locations and libraries
-------------------------------------------------------------------------------------------------

-- The id of the location (farm, site, web, list), inserted under @Id when it is new.
CREATE PROCEDURE [dbo].[procGetOrInsertLocationId]
	@FarmId uniqueidentifier, @FarmTitle nvarchar(256) = '',
	@SiteId uniqueidentifier, @SiteTitle nvarchar(256) = '',
	@WebId uniqueidentifier, @WebTitle nvarchar(256) = '',
	@ListId uniqueidentifier, @ListTitle nvarchar(256) = '',
	@Id nvarchar(36) OUTPUT
AS
SET NOCOUNT ON
DECLARE @Existing uniqueidentifier
SELECT @Existing = Id FROM Locations WHERE FarmId = @FarmId AND SiteId = @SiteId AND WebId = @WebId AND ListId = @ListId
IF @Existing IS NULL
BEGIN
	SET @Existing = ISNULL(CONVERT(uniqueidentifier, @Id), NEWID())
	INSERT INTO Locations (Id, FarmId, FarmTitle, SiteId, SiteTitle, WebId, WebTitle, ListId, ListTitle)
	VALUES (@Existing, @FarmId, ISNULL(@FarmTitle, ''), @SiteId, ISNULL(@SiteTitle, ''), @WebId, ISNULL(@WebTitle, ''), @ListId, ISNULL(@ListTitle, ''))
END
ELSE
	UPDATE Locations SET FarmTitle = ISNULL(@FarmTitle, ''), SiteTitle = ISNULL(@SiteTitle, ''), WebTitle = ISNULL(@WebTitle, ''), ListTitle = ISNULL(@ListTitle, ''), IsCurrent = 1
	WHERE Id = @Existing
SET @Id = CONVERT(nvarchar(36), @Existing)
GO

-- The ids and titles of a location (no row count: ExecuteNonQuery gives -1).
CREATE PROCEDURE [dbo].[procLocationSELECT]
	@LocationId uniqueidentifier,
	@FarmId uniqueidentifier = NULL OUTPUT, @FarmTitle nvarchar(256) = NULL OUTPUT,
	@SiteId uniqueidentifier = NULL OUTPUT, @SiteTitle nvarchar(256) = NULL OUTPUT,
	@WebId uniqueidentifier = NULL OUTPUT, @WebTitle nvarchar(256) = NULL OUTPUT,
	@ListId uniqueidentifier = NULL OUTPUT, @ListTitle nvarchar(256) = NULL OUTPUT
AS
SET NOCOUNT ON
SELECT @FarmId = FarmId, @FarmTitle = FarmTitle, @SiteId = SiteId, @SiteTitle = SiteTitle,
	@WebId = WebId, @WebTitle = WebTitle, @ListId = ListId, @ListTitle = ListTitle
FROM Locations WHERE Id = @LocationId
GO

-- Records that a list was added: its location is current.
CREATE PROCEDURE [dbo].[procListAddedINSERT]
	@ListLocationId uniqueidentifier
AS
SET NOCOUNT ON
UPDATE Locations SET IsCurrent = 1 WHERE Id = @ListLocationId
GO

-- Registers a library with its shadow list (once).
CREATE PROCEDURE [dbo].[procAddrauEnabledLibrary]
	@LibraryLocationId uniqueidentifier, @ShadowListLocationId uniqueidentifier
AS
SET NOCOUNT ON
IF NOT EXISTS (SELECT 1 FROM rauEnabledLibraries WHERE LibraryLocationId = @LibraryLocationId AND ShadowListLocationId = @ShadowListLocationId)
	INSERT INTO rauEnabledLibraries (LibraryLocationId, ShadowListLocationId) VALUES (@LibraryLocationId, @ShadowListLocationId)
GO

-- The web and list ids of the libraries registered with a shadow list.
CREATE PROCEDURE [dbo].[procGetrauEnabledLibrariesSELECT]
	@ShadowListLocationId uniqueidentifier
AS
SET NOCOUNT ON
SELECT L.WebId, L.ListId
FROM rauEnabledLibraries R INNER JOIN Locations L ON L.Id = R.LibraryLocationId
WHERE R.ShadowListLocationId = @ShadowListLocationId
ORDER BY R.Id
GO

-- A row when some document version was handled under this reading category (shadow list item).
CREATE PROCEDURE [dbo].[procIsShadowListItemUsedSELECT]
	@ShadowListLocationId uniqueidentifier, @ShadowListItemUniqueId uniqueidentifier
AS
SET NOCOUNT ON
SELECT TOP (1) V.Id FROM Versions V
WHERE V.ShadowListLocationId = @ShadowListLocationId AND V.ShadowListItemUniqueId = @ShadowListItemUniqueId
GO

-------------------------------------------------------------------------------------------------
-- Document events and notification cycles
-------------------------------------------------------------------------------------------------

-- Hands out the next queued events, each once, oldest first.
CREATE PROCEDURE [dbo].[procDequeueEvents]
AS
SET NOCOUNT ON
DECLARE @Batch uniqueidentifier
SET @Batch = NEWID()
UPDATE Events SET Dequeued = GETDATE(), DequeuedBy = @Batch
WHERE Dequeued IS NULL AND Id IN (SELECT TOP (50) Id FROM Events WHERE Dequeued IS NULL ORDER BY Id)
SELECT DocumentObj, LocationId AS LocationID, EventType, Created FROM Events WHERE DequeuedBy = @Batch ORDER BY Id
GO

-- @Id: the version of this document already handled under this reading category, else NULL.
CREATE PROCEDURE [dbo].[procDocumentSELECT]
	@ShadowListLocationId uniqueidentifier, @ShadowListItemUniqueId uniqueidentifier,
	@LocationId uniqueidentifier, @DocumentUniqueId uniqueidentifier,
	@DocumentVersion nvarchar(50), @DocumentVersionId int, @DocumentVersionIdDelta smallint = 0,
	@Id int = NULL OUTPUT
AS
SET NOCOUNT ON
SET @Id = NULL
SELECT TOP (1) @Id = V.Id
FROM Versions V INNER JOIN Documents D ON D.Id = V.DocumentId
WHERE D.LocationId = @LocationId AND D.DocumentUniqueId = @DocumentUniqueId
	AND V.Version = @DocumentVersion AND V.VersionId = @DocumentVersionId
	AND V.ShadowListLocationId = @ShadowListLocationId AND V.ShadowListItemUniqueId = @ShadowListItemUniqueId
	AND EXISTS (SELECT 1 FROM EmailTemplates E WHERE E.VersionsId = V.Id)
GO

-- Gets or adds the document and its version (the one its questionnaire was assigned to, by
-- @CurrentVersionsId or @rauEnabledSurveyId, when there is one), then adds the base template of a cycle.
CREATE PROCEDURE [dbo].[procDocumentAndTemplateINSERT]
	@ShadowListLocationId uniqueidentifier, @ShadowListItemUniqueId uniqueidentifier,
	@LocationId uniqueidentifier, @DocumentUniqueId uniqueidentifier,
	@DocumentVersion nvarchar(50), @DocumentVersionId int, @DocumentVersionIdDelta smallint = 0,
	@CurrentVersionsId int = -1, @Published datetime,
	@Title nvarchar(256) = '', @Name nvarchar(256) = '',
	@BusinessDescription nvarchar(max) = '', @rauEnabledSurveyId int = -1, @Owner nvarchar(max) = '',
	@Body nvarchar(max) = '', @Subject nvarchar(max) = '', @Recipients nvarchar(max) = '',
	@DueInDays int = 0, @DueOn datetime, @Category int, @Final int = 0,
	@Id int = NULL OUTPUT, @DocumentId int = NULL OUTPUT
AS
SET NOCOUNT ON
DECLARE @VersionsId int
SET @DocumentId = NULL
SELECT @DocumentId = Id FROM Documents WHERE LocationId = @LocationId AND DocumentUniqueId = @DocumentUniqueId
IF @DocumentId IS NULL
BEGIN
	INSERT INTO Documents (LocationId, DocumentUniqueId, Name, Title) VALUES (@LocationId, @DocumentUniqueId, ISNULL(@Name, ''), ISNULL(@Title, ''))
	SET @DocumentId = SCOPE_IDENTITY()
END
ELSE
	UPDATE Documents SET Name = ISNULL(@Name, ''), Title = ISNULL(@Title, ''), Deleted = NULL WHERE Id = @DocumentId
SELECT @VersionsId = V.Id FROM Versions V
WHERE V.DocumentId = @DocumentId AND (V.Id = @CurrentVersionsId OR V.Id = (SELECT S.VersionsId FROM rauEnabledSurveys S WHERE S.Id = @rauEnabledSurveyId))
IF @VersionsId IS NULL
	SELECT TOP (1) @VersionsId = Id FROM Versions
	WHERE DocumentId = @DocumentId AND Version = @DocumentVersion AND VersionId = @DocumentVersionId
		AND ShadowListLocationId = @ShadowListLocationId AND ShadowListItemUniqueId = @ShadowListItemUniqueId
IF @VersionsId IS NULL
BEGIN
	INSERT INTO Versions (DocumentId, Version, VersionId, VersionIdDelta, Published, ShadowListLocationId, ShadowListItemUniqueId)
	VALUES (@DocumentId, @DocumentVersion, @DocumentVersionId, ISNULL(@DocumentVersionIdDelta, 0), @Published, @ShadowListLocationId, @ShadowListItemUniqueId)
	SET @VersionsId = SCOPE_IDENTITY()
END
ELSE
	UPDATE Versions SET Version = @DocumentVersion, VersionId = @DocumentVersionId, VersionIdDelta = ISNULL(@DocumentVersionIdDelta, 0), Published = @Published,
		ShadowListLocationId = @ShadowListLocationId, ShadowListItemUniqueId = @ShadowListItemUniqueId
	WHERE Id = @VersionsId
INSERT INTO EmailTemplates (DocumentId, VersionsId, Category, Final, BusinessDescription, Subject, Body, Recipients, Owner, DueOn, DueInDays, rauEnabledSurveyId)
VALUES (@DocumentId, @VersionsId, @Category, @Final, ISNULL(@BusinessDescription, ''), ISNULL(@Subject, ''), ISNULL(@Body, ''), ISNULL(@Recipients, ''),
	@Owner, @DueOn, ISNULL(@DueInDays, 0), NULLIF(@rauEnabledSurveyId, -1))
SET @Id = SCOPE_IDENTITY()
GO

-- Adds a reminder, overdue or owner-summary template to the cycle of @basedEmailTemplateId.
CREATE PROCEDURE [dbo].[procReminderOrOverdueTemplateINSERT]
	@basedEmailTemplateId int, @DocumentId int,
	@DocumentVersion nvarchar(50) = NULL, @DocumentVersionId int = NULL, @DocumentVersionIdDelta smallint = NULL,
	@CurrentVersionsId int = -1, @Published datetime = NULL, @NotificationStatus int = 1,
	@Owner nvarchar(max) = '', @BusinessDescription nvarchar(max) = '', @Body nvarchar(max) = '', @Subject nvarchar(max) = '',
	@Recipients nvarchar(max) = '', @OverdueCC nvarchar(max) = '',
	@DueOn datetime, @DueInDays int = 0, @Category int, @Final int = 0,
	@Id int = NULL OUTPUT
AS
SET NOCOUNT ON
SET @Id = NULL
INSERT INTO EmailTemplates (BaseId, DocumentId, VersionsId, Category, Final, NotificationStatus, BusinessDescription, Subject, Body, Recipients, Owner, OverdueCC, DueOn, DueInDays, rauEnabledSurveyId)
SELECT B.Id, B.DocumentId, B.VersionsId, @Category, @Final, ISNULL(@NotificationStatus, 1), ISNULL(@BusinessDescription, ''), ISNULL(@Subject, ''), ISNULL(@Body, ''),
	ISNULL(@Recipients, ''), @Owner, NULLIF(@OverdueCC, ''), @DueOn, ISNULL(@DueInDays, 0), B.rauEnabledSurveyId
FROM EmailTemplates B WHERE B.Id = @basedEmailTemplateId
IF @@ROWCOUNT = 1 SET @Id = SCOPE_IDENTITY()
GO

-- The template whose recipients are to be scheduled, with the site and web of its document.
CREATE PROCEDURE [dbo].[procRecipientResolutionSELECT]
	@EmailTemplateId int
AS
SET NOCOUNT ON
UPDATE EmailTemplates SET NotificationStatus = 1 WHERE Id = @EmailTemplateId AND NotificationStatus = 0
SELECT E.Id, E.Recipients, L.SiteId, L.WebId
FROM EmailTemplates E
INNER JOIN Documents D ON D.Id = E.DocumentId
INNER JOIN Locations L ON L.Id = D.LocationId
WHERE E.Id = @EmailTemplateId
GO

-- Schedules a user (by SID) for a template, once.
CREATE PROCEDURE [dbo].[procNotificationINSERT]
	@EmailTemplateId int, @SID nvarchar(128)
AS
SET NOCOUNT ON
IF NOT EXISTS (SELECT 1 FROM Notifications WHERE EmailTemplateId = @EmailTemplateId AND UserSID = @SID)
	INSERT INTO Notifications (EmailTemplateId, UserSID) VALUES (@EmailTemplateId, @SID)
GO

-- The next template due (or @targetEmailTemplateId) in the outputs, and its recipients: for an
-- initial mail every recipient, for a reminder or overdue mail those not yet acknowledged, for an
-- owner summary (category 3 or 8) every recipient of the cycle with acknowledgement and last error.
-- No template: no result and @Subject NULL.
CREATE PROCEDURE [dbo].[procGetNotificationsToBeSentSELECT]
	@offsetMinutes int = 0, @targetEmailTemplateId int = -1,
	@Id int = NULL OUTPUT, @BaseId int = NULL OUTPUT, @DueInDays int = NULL OUTPUT, @DueOn datetime = NULL OUTPUT,
	@BusinessDescription nvarchar(max) = NULL OUTPUT, @Body nvarchar(max) = NULL OUTPUT, @Subject nvarchar(max) = NULL OUTPUT,
	@DocumentUniqueId uniqueidentifier = NULL OUTPUT, @SiteId uniqueidentifier = NULL OUTPUT,
	@WebId uniqueidentifier = NULL OUTPUT, @ListId uniqueidentifier = NULL OUTPUT,
	@Category int = NULL OUTPUT, @Final bit = NULL OUTPUT, @Owner nvarchar(max) = NULL OUTPUT,
	@OverdueCC nvarchar(max) = NULL OUTPUT, @rauEnabledSurveyId int = NULL OUTPUT
AS
SET NOCOUNT ON
SET @Id = NULL
SET @Subject = NULL
SELECT TOP (1) @Id = E.Id, @BaseId = E.BaseId, @DueInDays = E.DueInDays, @DueOn = E.DueOn,
	@BusinessDescription = E.BusinessDescription, @Body = E.Body, @Subject = E.Subject,
	@DocumentUniqueId = D.DocumentUniqueId, @SiteId = L.SiteId, @WebId = L.WebId, @ListId = L.ListId,
	@Category = E.Category, @Final = E.Final, @Owner = E.Owner, @OverdueCC = E.OverdueCC, @rauEnabledSurveyId = E.rauEnabledSurveyId
FROM EmailTemplates E
INNER JOIN Documents D ON D.Id = E.DocumentId
INNER JOIN Locations L ON L.Id = D.LocationId
WHERE E.Processed IS NULL AND E.Completed IS NULL
	AND (E.Id = @targetEmailTemplateId OR (@targetEmailTemplateId = -1 AND E.DueOn <= DATEADD(minute, @offsetMinutes, GETDATE())))
ORDER BY E.DueOn, E.Category, E.Id
IF @Id IS NULL RETURN
IF @Category IN (3, 8)
	SELECT ISNULL(U.Name, N.UserSID) AS UserName, N.Acknowledged, N.Comments, R.ErrorMessage, R.Created, R.ExceptionMessage
	FROM Notifications N
	LEFT JOIN Users U ON U.SID = N.UserSID
	LEFT JOIN NotificationErrors R ON R.Id = (SELECT MAX(X.Id) FROM NotificationErrors X WHERE X.NotificationId = N.Id)
	WHERE N.EmailTemplateId = @BaseId AND N.Removed IS NULL
	ORDER BY N.Id
ELSE
	SELECT N.Id, N.UserSID, ISNULL(U.UserDeleted, 0) AS UserDeleted, ISNULL(U.Name, N.UserSID) AS Name, ISNULL(U.AccountEnabled, 0) AS AccountEnabled
	FROM Notifications N
	LEFT JOIN Users U ON U.SID = N.UserSID
	WHERE N.EmailTemplateId = ISNULL(@BaseId, @Id) AND N.Removed IS NULL AND (@BaseId IS NULL OR N.Acknowledged IS NULL)
	ORDER BY N.Id
GO

-- Marks a template as processed, so the queue moves on.
CREATE PROCEDURE [dbo].[procGetNotificationsToBeSentUPDATE]
	@targetEmailTemplateId int
AS
SET NOCOUNT ON
UPDATE EmailTemplates SET Processed = GETDATE(),
	NotificationStatus = CASE WHEN EXISTS (SELECT 1 FROM NotificationErrors R WHERE R.EmailTemplateId = @targetEmailTemplateId) THEN 3 ELSE 2 END
WHERE Id = @targetEmailTemplateId
GO

-- Completes the whole cycle of the base template (no row count: ExecuteNonQuery gives -1).
CREATE PROCEDURE [dbo].[procSetNotificationsCompleteUPDATED]
	@EmailTemplateId int, @BasedEmailTemplateId int, @RowCount int = NULL OUTPUT
AS
SET NOCOUNT ON
UPDATE EmailTemplates SET Completed = GETDATE()
WHERE Completed IS NULL AND (Id = @BasedEmailTemplateId OR BaseId = @BasedEmailTemplateId OR Id = @EmailTemplateId)
SET @RowCount = @@ROWCOUNT
GO

-- The login and mail address of a user.
CREATE PROCEDURE [dbo].[procRetrieveCurrentUserSelect]
	@SID nvarchar(128)
AS
SET NOCOUNT ON
SELECT LoginName, Email, Name FROM Users WHERE SID = @SID
GO

-- Records a mail sent to a recipient (one row counted).
CREATE PROCEDURE [dbo].[procAddUserNotificationSentINSERT]
	@NotificationId int, @EmailTemplateId int, @Sent datetime
AS
INSERT INTO NotificationsSent (NotificationId, EmailTemplateId, Sent) VALUES (@NotificationId, @EmailTemplateId, @Sent)
GO

-- Records a notification failure (one row counted).
CREATE PROCEDURE [dbo].[procNotificationErrorsINSERT]
	@NotificationId int, @EmailTemplateId int, @ErrorMessage nvarchar(max) = '',
	@ExceptionMessage nvarchar(max) = '', @ExceptionStacktrace nvarchar(max) = ''
AS
INSERT INTO NotificationErrors (NotificationId, EmailTemplateId, ErrorMessage, ExceptionMessage, ExceptionStacktrace)
VALUES (@NotificationId, @EmailTemplateId, ISNULL(@ErrorMessage, ''), ISNULL(@ExceptionMessage, ''), ISNULL(@ExceptionStacktrace, ''))
GO

-- Acknowledges a notification (the first time), shifted by the client's offset, with comments.
CREATE PROCEDURE [dbo].[procNotificationUPDATE]
	@NotificationId int, @Comments nvarchar(max) = NULL, @OffsetMinutes int = 0
AS
SET NOCOUNT ON
UPDATE Notifications SET Acknowledged = ISNULL(Acknowledged, DATEADD(minute, ISNULL(@OffsetMinutes, 0), GETDATE())), Comments = ISNULL(@Comments, Comments)
WHERE Id = @NotificationId
GO

-- Rows when the user has outstanding notifications.
CREATE PROCEDURE [dbo].[procUserHasNotificationsSELECT]
	@Sid nvarchar(128)
AS
SET NOCOUNT ON
SELECT TOP (1) N.Id FROM Notifications N INNER JOIN EmailTemplates E ON E.Id = N.EmailTemplateId
WHERE N.UserSID = @Sid AND N.Acknowledged IS NULL AND N.Removed IS NULL AND E.Completed IS NULL
GO

-- Owners of cycles known as users.
CREATE PROCEDURE [dbo].[procGetAllOwnersSELECT]
AS
SET NOCOUNT ON
SELECT U.Name, U.SID, U.Id FROM Users U
WHERE EXISTS (SELECT 1 FROM EmailTemplates E WHERE E.Owner = U.SID)
ORDER BY U.Name
GO

-------------------------------------------------------------------------------------------------
-- Questionnaires
-------------------------------------------------------------------------------------------------

-- Enables a survey list as a questionnaire: an unassigned row (once).
CREATE PROCEDURE [dbo].[procAddrauEnabledSurvey]
	@SurveyLocationId uniqueidentifier
AS
SET NOCOUNT ON
IF NOT EXISTS (SELECT 1 FROM rauEnabledSurveys WHERE SurveyLocationId = @SurveyLocationId AND DocumentLocationId IS NULL)
	INSERT INTO rauEnabledSurveys (SurveyLocationId) VALUES (@SurveyLocationId)
GO

-- Ties a questionnaire to a document version (added if missing); errors are shown to the user.
CREATE PROCEDURE [dbo].[procAssignSurveyToDocumentUPDATE]
	@SurveyId int, @SurveyLocationId uniqueidentifier, @DocumentLocationId uniqueidentifier, @ItemId int,
	@ItemName nvarchar(256) = '', @ItemTitle nvarchar(256) = '', @ItemUniqueId uniqueidentifier,
	@ItemVersion nvarchar(50), @ItemVersionId int, @ItemVersionIdDelta smallint = 0,
	@ShadowListLocationId uniqueidentifier = NULL, @ShadowListItemUniqueId uniqueidentifier = NULL
AS
SET NOCOUNT ON
DECLARE @DocumentId int, @VersionsId int
IF NOT EXISTS (SELECT 1 FROM rauEnabledSurveys WHERE Id = @SurveyId AND SurveyLocationId = @SurveyLocationId)
BEGIN
	RAISERROR('is not registered as a questionnaire.', 16, 1)
	RETURN
END
IF EXISTS (SELECT 1 FROM rauEnabledSurveys S WHERE S.Id = @SurveyId AND S.VersionsId IS NOT NULL
	AND (S.DocumentLocationId <> @DocumentLocationId OR S.ItemId <> @ItemId OR EXISTS (SELECT 1 FROM EmailTemplates E WHERE E.VersionsId = S.VersionsId)))
BEGIN
	RAISERROR('is already assigned to another document or has been sent.', 16, 1)
	RETURN
END
SELECT @DocumentId = Id FROM Documents WHERE LocationId = @DocumentLocationId AND DocumentUniqueId = @ItemUniqueId
IF @DocumentId IS NULL
BEGIN
	INSERT INTO Documents (LocationId, DocumentUniqueId, Name, Title) VALUES (@DocumentLocationId, @ItemUniqueId, ISNULL(@ItemName, ''), ISNULL(@ItemTitle, ''))
	SET @DocumentId = SCOPE_IDENTITY()
END
SELECT TOP (1) @VersionsId = Id FROM Versions
WHERE DocumentId = @DocumentId AND Version = @ItemVersion AND VersionId = @ItemVersionId
	AND ShadowListLocationId = @ShadowListLocationId AND ShadowListItemUniqueId = @ShadowListItemUniqueId
IF @VersionsId IS NULL
BEGIN
	INSERT INTO Versions (DocumentId, Version, VersionId, VersionIdDelta, Published, ShadowListLocationId, ShadowListItemUniqueId)
	VALUES (@DocumentId, @ItemVersion, @ItemVersionId, ISNULL(@ItemVersionIdDelta, 0), GETDATE(), @ShadowListLocationId, @ShadowListItemUniqueId)
	SET @VersionsId = SCOPE_IDENTITY()
END
-- a questionnaire assigned to this document before and not yet sent is released
UPDATE rauEnabledSurveys SET DocumentLocationId = NULL, ItemId = NULL, VersionsId = NULL, ShadowListLocationId = NULL
WHERE Id <> @SurveyId AND DocumentLocationId = @DocumentLocationId AND ItemId = @ItemId
	AND NOT EXISTS (SELECT 1 FROM EmailTemplates E WHERE E.VersionsId = rauEnabledSurveys.VersionsId)
UPDATE rauEnabledSurveys SET DocumentLocationId = @DocumentLocationId, ItemId = @ItemId, VersionsId = @VersionsId, ShadowListLocationId = @ShadowListLocationId
WHERE Id = @SurveyId
UPDATE Documents SET rauEnabledSurveyId = @SurveyId, CurrentVersionsId = @VersionsId WHERE Id = @DocumentId
GO

-- A user completed a questionnaire: the questionnaire notification counts as acknowledged.
CREATE PROCEDURE [dbo].[procSurveyCompletedUPDATE]
	@SurveyLocationId uniqueidentifier, @UserSid nvarchar(128)
AS
SET NOCOUNT ON
UPDATE Notifications SET Acknowledged = GETDATE()
WHERE UserSID = @UserSid AND Acknowledged IS NULL
	AND EmailTemplateId IN (SELECT E.Id FROM EmailTemplates E INNER JOIN rauEnabledSurveys S ON S.VersionsId = E.VersionsId
		WHERE S.SurveyLocationId = @SurveyLocationId AND E.Category = 5)
GO

-- Stores the results of a finished questionnaire.
CREATE PROCEDURE [dbo].[procEnabledSurveyStatsUPDATE]
	@EnabledSurveyId int, @NoRequestedRepsonses int = 0, @NoResponses int = 0, @NoCorrectAnswers int = 0,
	@NoIncorrectAnswers int = 0, @NoUnAnswered int = 0, @NoAnswerableQuestions int = 0, @Result nvarchar(max) = ''
AS
SET NOCOUNT ON
UPDATE rauEnabledSurveys SET NoRequestedRepsonses = @NoRequestedRepsonses, NoResponses = @NoResponses, NoCorrectAnswers = @NoCorrectAnswers,
	NoIncorrectAnswers = @NoIncorrectAnswers, NoUnAnswered = @NoUnAnswered, NoAnswerableQuestions = @NoAnswerableQuestions, Result = @Result
WHERE Id = @EnabledSurveyId
GO

-------------------------------------------------------------------------------------------------
-- Users, groups and audiences
-------------------------------------------------------------------------------------------------

-- The users to check against the directory.
CREATE PROCEDURE [dbo].[procGetCurrentUsersSELECT]
AS
SET NOCOUNT ON
SELECT LoginName, SID, Name, Email, AccountEnabled FROM Users
WHERE IsCurrent = 1 AND UserDeleted = 0 AND IsDomainGroup = 0
ORDER BY Id
GO

-- Flags a user that the directory no longer has.
CREATE PROCEDURE [dbo].[procFlagUserDeletedUPDATE]
	@SID nvarchar(128)
AS
SET NOCOUNT ON
UPDATE Users SET UserDeleted = 1, UserDeletedOn = GETDATE(), LastVerified = GETDATE() WHERE SID = @SID AND UserDeleted = 0
GO

-- Updates the user with this SID, or adds it.
CREATE PROCEDURE [dbo].[procUpdateOrAddUserINSERT]
	@Name nvarchar(256) = '', @SID nvarchar(128), @Email nvarchar(256) = '', @LoginName nvarchar(256) = '', @AccountEnabled int = 1
AS
SET NOCOUNT ON
UPDATE Users SET Name = ISNULL(@Name, ''), Email = ISNULL(@Email, ''), LoginName = ISNULL(@LoginName, ''),
	AccountEnabled = ISNULL(@AccountEnabled, 1), LastVerified = GETDATE(), IsCurrent = 1
WHERE SID = @SID
IF @@ROWCOUNT = 0
	INSERT INTO Users (SID, Name, Email, LoginName, AccountEnabled, LastVerified)
	VALUES (@SID, ISNULL(@Name, ''), ISNULL(@Email, ''), ISNULL(@LoginName, ''), ISNULL(@AccountEnabled, 1), GETDATE())
GO

-- The SID of a login ('' when unknown).
CREATE PROCEDURE [dbo].[procGetUsersSidSELECT]
	@LoginName nvarchar(256), @SID nvarchar(128) = NULL OUTPUT
AS
SET NOCOUNT ON
SET @SID = ''
SELECT TOP (1) @SID = SID FROM Users WHERE LoginName = @LoginName ORDER BY UserDeleted, Id DESC
GO

-- The groups to check against the directory and the portal.
CREATE PROCEDURE [dbo].[procGetCurrentGroupsSELECT]
AS
SET NOCOUNT ON
SELECT Name, SID, Type FROM Groups WHERE IsCurrent = 1 AND Deleted = 0 ORDER BY Id
GO

-- Renames the group with this SID, or adds it.
CREATE PROCEDURE [dbo].[procUpdateOrAddGroupUPDATE]
	@Name nvarchar(256), @SID nvarchar(128), @Type int
AS
SET NOCOUNT ON
UPDATE Groups SET Name = @Name, Type = @Type, LastVerified = GETDATE() WHERE SID = @SID
IF @@ROWCOUNT = 0
	INSERT INTO Groups (Name, SID, Type, LastVerified) VALUES (@Name, @SID, @Type, GETDATE())
GO

-- ";#"-joined logins of the current members of a group; with @ExpandDomainGroups = 1 directory
-- groups among them are replaced by their own members. '' when there are none.
CREATE PROCEDURE [dbo].[procGetGroupMembersSELECT]
	@SID nvarchar(128), @Users nvarchar(max) = NULL OUTPUT, @ExpandDomainGroups int = 0
AS
SET NOCOUNT ON
SET @Users = ''
SELECT @Users = @Users + X.LoginName + ';#'
FROM (SELECT U.LoginName FROM GroupMembership M INNER JOIN Users U ON U.SID = M.UserSID
		WHERE M.GroupSID = @SID AND M.UserDeleted = 0 AND (@ExpandDomainGroups = 0 OR U.IsDomainGroup = 0)
	UNION
	SELECT U2.LoginName FROM GroupMembership M INNER JOIN Users U ON U.SID = M.UserSID
		INNER JOIN GroupMembership M2 ON M2.GroupSID = U.SID AND M2.UserDeleted = 0
		INNER JOIN Users U2 ON U2.SID = M2.UserSID
		WHERE @ExpandDomainGroups = 1 AND M.GroupSID = @SID AND M.UserDeleted = 0 AND U.IsDomainGroup = 1) X
GO

-- The members of a SharePoint group, found by its name.
CREATE PROCEDURE [dbo].[procGetSPGroupMembersSELECT]
	@SPGroupName nvarchar(256), @ExpandDomainGroups int = 0, @Users nvarchar(max) = NULL OUTPUT
AS
SET NOCOUNT ON
DECLARE @SID nvarchar(128)
SELECT TOP (1) @SID = SID FROM Groups WHERE Name = @SPGroupName AND Type = 3 AND Deleted = 0 ORDER BY Id DESC
EXEC [dbo].[procGetGroupMembersSELECT] @SID, @Users OUTPUT, @ExpandDomainGroups
GO

-- Adds or updates a group (its stored name is kept) and the members listed in @Members
-- (<Members><Member Name= SID= eMail= LoginName= IsDomainGroup=/></Members>); with
-- @AddToActiveNotifications = 1 the new members join the running cycles addressed to the group.
-- @Users: the group's member logins (see procGetGroupMembersSELECT).
CREATE PROCEDURE [dbo].[procGroupAndMembersINSERT]
	@Name nvarchar(256), @SID nvarchar(128), @Type int, @Members xml = NULL,
	@ExpandDomainGroups int = 0, @AddToActiveNotifications int = 0, @Users nvarchar(max) = NULL OUTPUT
AS
SET NOCOUNT ON
DECLARE @M TABLE (SID nvarchar(128), Name nvarchar(256), Email nvarchar(256), LoginName nvarchar(256), IsDomainGroup int)
INSERT INTO @M (SID, Name, Email, LoginName, IsDomainGroup)
SELECT T.c.value('@SID', 'nvarchar(128)'), T.c.value('@Name', 'nvarchar(256)'), T.c.value('@eMail', 'nvarchar(256)'),
	T.c.value('@LoginName', 'nvarchar(256)'), T.c.value('@IsDomainGroup', 'int')
FROM @Members.nodes('/Members/Member') AS T(c)
DELETE FROM @M WHERE SID IS NULL OR SID = ''
IF EXISTS (SELECT 1 FROM Groups WHERE SID = @SID)
	UPDATE Groups SET Type = @Type, Deleted = 0, DeletedOn = NULL, IsCurrent = 1, MembershipLastResolved = GETDATE() WHERE SID = @SID
ELSE
	INSERT INTO Groups (Name, SID, Type, MembershipLastResolved) VALUES (@Name, @SID, @Type, GETDATE())
UPDATE Users SET IsCurrent = 1,
	Name = ISNULL((SELECT MAX(NULLIF(M.Name, '')) FROM @M M WHERE M.SID = Users.SID), Name),
	LoginName = ISNULL((SELECT MAX(NULLIF(M.LoginName, '')) FROM @M M WHERE M.SID = Users.SID), LoginName),
	Email = ISNULL((SELECT MAX(M.Email) FROM @M M WHERE M.SID = Users.SID AND M.Email <> ''), Email),
	IsDomainGroup = (SELECT MAX(ISNULL(M.IsDomainGroup, 0)) FROM @M M WHERE M.SID = Users.SID)
WHERE SID IN (SELECT SID FROM @M)
INSERT INTO Users (SID, Name, Email, LoginName, IsDomainGroup)
SELECT M.SID, ISNULL(MAX(M.Name), ''), ISNULL(MAX(M.Email), ''), ISNULL(MAX(M.LoginName), ''), MAX(ISNULL(M.IsDomainGroup, 0))
FROM @M M WHERE NOT EXISTS (SELECT 1 FROM Users U WHERE U.SID = M.SID)
GROUP BY M.SID
UPDATE GroupMembership SET UserDeleted = 0, UserDeletedOn = NULL, WasGroupMemberUntil = NULL
WHERE GroupSID = @SID AND UserDeleted = 1 AND UserSID IN (SELECT SID FROM @M)
INSERT INTO GroupMembership (GroupSID, UserSID)
SELECT DISTINCT @SID, M.SID FROM @M M
WHERE NOT EXISTS (SELECT 1 FROM GroupMembership G WHERE G.GroupSID = @SID AND G.UserSID = M.SID)
IF @AddToActiveNotifications = 1
BEGIN
	UPDATE Notifications SET Removed = NULL
	WHERE Removed IS NOT NULL AND UserSID IN (SELECT SID FROM @M WHERE ISNULL(IsDomainGroup, 0) = 0)
		AND EmailTemplateId IN (SELECT E.Id FROM EmailTemplates E WHERE E.BaseId IS NULL AND E.Completed IS NULL AND ',' + E.Recipients + ',' LIKE '%,' + @SID + ',%')
	INSERT INTO Notifications (EmailTemplateId, UserSID)
	SELECT E.Id, M.SID FROM EmailTemplates E CROSS JOIN (SELECT DISTINCT SID FROM @M WHERE ISNULL(IsDomainGroup, 0) = 0) M
	WHERE E.BaseId IS NULL AND E.Completed IS NULL AND ',' + E.Recipients + ',' LIKE '%,' + @SID + ',%'
		AND NOT EXISTS (SELECT 1 FROM Notifications N WHERE N.EmailTemplateId = E.Id AND N.UserSID = M.SID)
END
EXEC [dbo].[procGetGroupMembersSELECT] @SID, @Users OUTPUT, @ExpandDomainGroups
GO

-- After members of a group were removed at @Removed: their outstanding notifications from
-- cycles addressed to the group (and not to them directly) are removed, and users left with no
-- membership and nothing outstanding are no longer current. Lines are added to @Log.
CREATE PROCEDURE [dbo].[procGroupMembersRemovedUPDATE]
	@GroupSID nvarchar(128), @Removed datetime, @RemoveFromActiveNotifications int = 1, @Log nvarchar(max) = '' OUTPUT
AS
SET NOCOUNT ON
DECLARE @M TABLE (SID nvarchar(128))
INSERT INTO @M (SID) SELECT UserSID FROM GroupMembership WHERE GroupSID = @GroupSID AND UserDeleted = 1 AND UserDeletedOn = @Removed
SET @Log = ISNULL(@Log, '')
SELECT @Log = @Log + 'Removed member: ' + U.LoginName + ';#' FROM Users U WHERE U.SID IN (SELECT SID FROM @M)
IF @RemoveFromActiveNotifications = 1
BEGIN
	UPDATE Notifications SET Removed = @Removed
	WHERE Removed IS NULL AND Acknowledged IS NULL AND UserSID IN (SELECT SID FROM @M)
		AND EXISTS (SELECT 1 FROM EmailTemplates E WHERE E.Id = Notifications.EmailTemplateId AND E.Completed IS NULL
			AND ',' + E.Recipients + ',' LIKE '%,' + @GroupSID + ',%' AND ',' + E.Recipients + ',' NOT LIKE '%,' + Notifications.UserSID + ',%')
	SET @Log = @Log + CONVERT(nvarchar(10), @@ROWCOUNT) + ' active notification(s) removed;#'
END
UPDATE Users SET IsCurrent = 0
WHERE IsCurrent = 1 AND SID IN (SELECT SID FROM @M)
	AND NOT EXISTS (SELECT 1 FROM GroupMembership G WHERE G.UserSID = Users.SID AND G.UserDeleted = 0)
	AND NOT EXISTS (SELECT 1 FROM Notifications N INNER JOIN EmailTemplates E ON E.Id = N.EmailTemplateId
		WHERE N.UserSID = Users.SID AND N.Removed IS NULL AND N.Acknowledged IS NULL AND E.Completed IS NULL)
SET @Log = @Log + CONVERT(nvarchar(10), @@ROWCOUNT) + ' user(s) no longer current;#'
GO

-- Removes the members listed in @Members (<Members><Member SID=/></Members>) from a group.
CREATE PROCEDURE [dbo].[procRemoveUsersFromGroupUPDATE]
	@Name nvarchar(256), @SID nvarchar(128), @Type int = NULL, @Log nvarchar(max) = NULL OUTPUT, @Members xml
AS
SET NOCOUNT ON
DECLARE @Now datetime
SET @Now = GETDATE()
SET @Log = 'Group ' + ISNULL(@Name, @SID) + ';#'
UPDATE GroupMembership SET UserDeleted = 1, UserDeletedOn = @Now, WasGroupMemberUntil = @Now
WHERE GroupSID = @SID AND UserDeleted = 0
	AND UserSID IN (SELECT T.c.value('@SID', 'nvarchar(128)') FROM @Members.nodes('/Members/Member') AS T(c))
EXEC [dbo].[procGroupMembersRemovedUPDATE] @SID, @Now, 1, @Log OUTPUT
GO

-- Flags a group deleted and removes all its members.
CREATE PROCEDURE [dbo].[procSetGroupDeletedUPDATE]
	@SID nvarchar(128), @RemoveUsersFromActiveNotifications int = 1, @Log nvarchar(max) = NULL OUTPUT
AS
SET NOCOUNT ON
DECLARE @Now datetime
SET @Now = GETDATE()
SELECT @Log = 'Group flagged as deleted: ' + Name + ';#' FROM Groups WHERE SID = @SID
SET @Log = ISNULL(@Log, 'Group not found: ' + @SID + ';#')
UPDATE Groups SET Deleted = 1, DeletedOn = @Now WHERE SID = @SID
UPDATE GroupMembership SET UserDeleted = 1, UserDeletedOn = @Now, WasGroupMemberUntil = @Now WHERE GroupSID = @SID AND UserDeleted = 0
EXEC [dbo].[procGroupMembersRemovedUPDATE] @SID, @Now, @RemoveUsersFromActiveNotifications, @Log OUTPUT
GO

-------------------------------------------------------------------------------------------------
-- Default mail templates
-------------------------------------------------------------------------------------------------

-- Adds the template of a language and mail type (or replaces it).
CREATE PROCEDURE [dbo].[procDefaultEmailTemplatesINSERT]
	@LanguageCode varchar(5), @MailType char(4), @Subject nvarchar(255) = '', @Body nvarchar(max) = '', @IsRichText bit = 1
AS
SET NOCOUNT ON
UPDATE DefaultEmailTemplates SET Subject = ISNULL(@Subject, ''), Body = ISNULL(@Body, ''), IsRichText = ISNULL(@IsRichText, 1)
WHERE LanguageCode = @LanguageCode AND MailType = @MailType
IF @@ROWCOUNT = 0
	INSERT INTO DefaultEmailTemplates (LanguageCode, MailType, Subject, Body, IsRichText)
	VALUES (@LanguageCode, @MailType, ISNULL(@Subject, ''), ISNULL(@Body, ''), ISNULL(@IsRichText, 1))
GO

-- Updates a template by id.
CREATE PROCEDURE [dbo].[procDefaultEmailTemplatesUPDATE]
	@Id int, @Subject nvarchar(255) = '', @Body nvarchar(max) = '', @IsRichText bit = 1
AS
SET NOCOUNT ON
UPDATE DefaultEmailTemplates SET Subject = ISNULL(@Subject, ''), Body = ISNULL(@Body, ''), IsRichText = ISNULL(@IsRichText, 1) WHERE Id = @Id
GO
