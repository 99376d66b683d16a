-- The Meldevia database: tables of Briretro.DAL.EF.DAL.MeldeviaContainer and those the code reaches with raw T-SQL.
CREATE TABLE [dbo].[Principal] (
    [PrincipalID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Type] int NOT NULL,
    [DisplayName] nvarchar(max) NULL,
    [LoginName] nvarchar(450) NULL,
    [Email] nvarchar(max) NULL,
    [LanguageTag] nvarchar(20) NULL,
    [SearchQuery] nvarchar(max) NULL,
    [ADId] uniqueidentifier NULL,
    [GroupId] uniqueidentifier NULL,
    [LastSync] datetime NULL,
    [LastActive] datetime NULL
);
GO
CREATE TABLE [dbo].[PrincipalGrouping] (
    [Groups_PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [Members_PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    PRIMARY KEY ([Groups_PrincipalID], [Members_PrincipalID])
);
GO
CREATE TABLE [dbo].[Language] (
    [LanguageTag] nvarchar(20) NOT NULL PRIMARY KEY,
    [DisplayName] nvarchar(100) NOT NULL,
    [Active] bit NOT NULL
);
GO
INSERT INTO [Principal] ([Type], [DisplayName], [SearchQuery]) VALUES (3, N'Everybody', N'Everybody');
INSERT INTO [Language] ([LanguageTag], [DisplayName], [Active]) VALUES (N'en-us', N'English', 1);
INSERT INTO [Language] ([LanguageTag], [DisplayName], [Active]) VALUES (N'da-dk', N'Dansk', 0);
INSERT INTO [Language] ([LanguageTag], [DisplayName], [Active]) VALUES (N'de-de', N'Deutsch', 0);
INSERT INTO [Language] ([LanguageTag], [DisplayName], [Active]) VALUES (N'sv-se', N'Svenska', 0);
INSERT INTO [Language] ([LanguageTag], [DisplayName], [Active]) VALUES (N'nb-no', N'Norsk', 0);
GO
CREATE TABLE [dbo].[SqlSetting] (
    [Key] nvarchar(450) NOT NULL PRIMARY KEY,
    [Value] nvarchar(max) NULL,
    [Date] datetime NOT NULL
);
GO
CREATE TABLE [dbo].[Comment] (
    [CommentID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AuthorID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [TargetID] nvarchar(450) NOT NULL,
    [TargetType] int NOT NULL,
    [Content] nvarchar(max) NOT NULL,
    [Picture] nvarchar(max) NULL,
    [ExtendedProperties] nvarchar(max) NULL,
    [Preview] bit NULL,
    [PreviewMetadata] nvarchar(max) NULL,
    [Status] int NOT NULL,
    [DatePosted] datetimeoffset NOT NULL,
    [DateModified] datetimeoffset NULL
);
GO
CREATE INDEX [IX_Comment_Target] ON [dbo].[Comment] ([TargetID], [TargetType]);
GO
CREATE TABLE [dbo].[Like] (
    [LikeID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [TargetID] nvarchar(450) NOT NULL,
    [TargetType] int NOT NULL,
    [Timestamp] datetime NOT NULL
);
GO
CREATE TABLE [dbo].[Mentio] (
    [MentioID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SenderID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [ReceiverID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [TargetID] nvarchar(450) NOT NULL,
    [TargetType] int NOT NULL,
    [Timestamp] datetime NOT NULL
);
GO
CREATE TABLE [dbo].[SP_Read] (
    [TargetID] nvarchar(450) NOT NULL,
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [Timestamp] datetime NOT NULL,
    PRIMARY KEY ([TargetID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[BA_App] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(450) NOT NULL,
    [SiteTemplatePath] nvarchar(max) NULL
);
GO
CREATE TABLE [dbo].[BA_Instance] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AppId] int NOT NULL REFERENCES [BA_App]([Id]),
    [Title] nvarchar(max) NULL,
    [Url] nvarchar(max) NULL,
    [SharePointWebId] uniqueidentifier NULL,
    [IsArchived] bit NOT NULL DEFAULT 0
);
GO
CREATE TABLE [dbo].[BA_Principal] (
    [PrincipalId] int NOT NULL PRIMARY KEY
);
GO
CREATE TABLE [dbo].[BA_InstancePrincipal] (
    [BA_Instance_Id] int NOT NULL REFERENCES [BA_Instance]([Id]),
    [Administrators_PrincipalId] int NOT NULL,
    PRIMARY KEY ([BA_Instance_Id], [Administrators_PrincipalId])
);
GO
CREATE TABLE [dbo].[BA_InstanceBA_Principal] (
    [BA_Instance_Id] int NOT NULL REFERENCES [BA_Instance]([Id]),
    [SiteCreators_PrincipalId] int NOT NULL,
    PRIMARY KEY ([BA_Instance_Id], [SiteCreators_PrincipalId])
);
GO
CREATE TABLE [dbo].[BA_SiteType] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [InstanceId] int NOT NULL REFERENCES [BA_Instance]([Id]),
    [Name] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NULL,
    [ApprovalEnabled] bit NOT NULL DEFAULT 0,
    [RepositoryUrl] nvarchar(max) NULL,
    [Template] nvarchar(100) NULL,
    [Lcid] int NOT NULL DEFAULT 1033,
    [Prefix] nvarchar(100) NULL,
    [CreateO365Group] bit NOT NULL DEFAULT 0,
    [CreateTeam] bit NOT NULL DEFAULT 0,
    [IsPrivate] bit NOT NULL DEFAULT 0
);
GO
CREATE TABLE [dbo].[BA_Role] (
    [RepositoryConfigRoleId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SiteType_Id] int NOT NULL REFERENCES [BA_SiteType]([Id]),
    [Name] nvarchar(450) NOT NULL,
    [InternalName] nvarchar(450) NULL,
    [Description] nvarchar(max) NULL,
    [SortOrder] int NOT NULL DEFAULT 0,
    [SharePointGroup] nvarchar(50) NULL,
    [IsModernSiteOwners] bit NOT NULL DEFAULT 0,
    [IsModernSiteMembers] bit NOT NULL DEFAULT 0,
    [CanEditMetadata] bit NOT NULL DEFAULT 0,
    [CanEditRoles] bit NOT NULL DEFAULT 0
);
GO
CREATE TABLE [dbo].[BA_RoleDefaultPrincipals] (
    [BA_Role_RepositoryConfigRoleId] int NOT NULL REFERENCES [BA_Role]([RepositoryConfigRoleId]),
    [DefaultPrincipals_PrincipalId] int NOT NULL,
    PRIMARY KEY ([BA_Role_RepositoryConfigRoleId], [DefaultPrincipals_PrincipalId])
);
GO
CREATE TABLE [dbo].[BA_Site] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SiteType_Id] int NOT NULL REFERENCES [BA_SiteType]([Id]),
    [Name] nvarchar(max) NOT NULL,
    [Url] nvarchar(450) NULL,
    [SharePointWebId] uniqueidentifier NULL,
    [Status] int NOT NULL,
    [O365GroupId] uniqueidentifier NULL,
    [Created] datetime NOT NULL,
    [CreatedBy_PrincipalId] int NULL
);
GO
CREATE TABLE [dbo].[BA_SiteRole] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Site_Id] int NOT NULL REFERENCES [BA_Site]([Id]),
    [Role_RepositoryConfigRoleId] int NOT NULL REFERENCES [BA_Role]([RepositoryConfigRoleId])
);
GO
CREATE TABLE [dbo].[BA_SiteRolePrincipals] (
    [BA_SiteRoleId] int NOT NULL REFERENCES [BA_SiteRole]([Id]),
    [BA_PrincipalPrincipalId] int NOT NULL,
    [Created] datetime NOT NULL,
    [CreatedBy_PrincipalId] int NOT NULL,
    PRIMARY KEY ([BA_SiteRoleId], [BA_PrincipalPrincipalId])
);
GO
CREATE TABLE [dbo].[BA_MetadataDefinition] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Instance_Id] int NULL,
    [SiteType_Id] int NULL,
    [InstanceDefinition_Id] int NULL,
    [Name] nvarchar(450) NOT NULL,
    [Title] nvarchar(max) NULL,
    [Type] nvarchar(50) NOT NULL,
    [Required] bit NOT NULL DEFAULT 0,
    [SortOrder] int NOT NULL DEFAULT 0,
    [Options] nvarchar(max) NULL
);
GO
CREATE TABLE [dbo].[BA_SiteMetadata] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Site_Id] int NOT NULL,
    [MetadataDefinition_Id] int NOT NULL,
    [Value] nvarchar(max) NULL
);
GO
-- Noticeboard: content types, the channel tree (channel 1 is the root) with rights, items (dates in UTC) in channels,
-- their tags, translations and readers; the item feed is the stored procedure NBGetItems.
CREATE TABLE [dbo].[NB_ContentType] (
    [ContentTypeID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(100) NOT NULL,
    [ExtendedProperties] nvarchar(max) NOT NULL DEFAULT N'{}',
    [Active] bit NOT NULL
);
GO
CREATE TABLE [dbo].[NB_Channel] (
    [ChannelID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NOT NULL,
    [ParentChannelID] int NULL REFERENCES [NB_Channel]([ChannelID]),
    [BreakRightsInherit] bit NOT NULL DEFAULT 0,
    [CanContainItems] bit NOT NULL DEFAULT 1
);
GO
CREATE TABLE [dbo].[NB_ChannelRights] (
    [ChannelID] int NOT NULL REFERENCES [NB_Channel]([ChannelID]),
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [RightsLevel] int NOT NULL,
    [CanOnlyEditItsOwn] bit NOT NULL DEFAULT 0,
    PRIMARY KEY ([ChannelID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[NB_Item] (
    [ItemID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Heading] nvarchar(max) NOT NULL,
    [Summary] nvarchar(max) NULL,
    [Content] nvarchar(max) NOT NULL,
    [Startdate] datetime2 NOT NULL,
    [Enddate] datetime2 NOT NULL,
    [Created] datetime2 NOT NULL,
    [Modified] datetime2 NOT NULL,
    [ExtendedProperties] nvarchar(max) NULL,
    [ExternalId] nvarchar(255) NULL,
    [AuthorID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [AlternateAuthorID] int NULL REFERENCES [Principal]([PrincipalID]),
    [ContentTypeID] int NOT NULL REFERENCES [NB_ContentType]([ContentTypeID])
);
GO
CREATE TABLE [dbo].[NB_Channel_Item] (
    [NB_Channel_ChannelID] int NOT NULL REFERENCES [NB_Channel]([ChannelID]),
    [NB_Item_ItemID] int NOT NULL REFERENCES [NB_Item]([ItemID]),
    PRIMARY KEY ([NB_Channel_ChannelID], [NB_Item_ItemID])
);
GO
CREATE TABLE [dbo].[NB_Read] (
    [ItemID] int NOT NULL REFERENCES [NB_Item]([ItemID]),
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    PRIMARY KEY ([ItemID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[NB_ItemTag] (
    [ItemID] int NOT NULL REFERENCES [NB_Item]([ItemID]),
    [TermId] uniqueidentifier NOT NULL,
    [TermSetId] uniqueidentifier NOT NULL,
    [Labels] nvarchar(max) NOT NULL,
    PRIMARY KEY ([ItemID], [TermId])
);
GO
CREATE TABLE [dbo].[NB_ItemTranslation] (
    [ItemID] int NOT NULL REFERENCES [NB_Item]([ItemID]),
    [LanguageCode] nvarchar(20) NOT NULL,
    [TranslatedValues] nvarchar(max) NOT NULL,
    PRIMARY KEY ([ItemID], [LanguageCode])
);
GO
-- Channel sets: the channels a view shows; per channel of a set the principals (users, groups, Everybody) for
-- whom it is mandatory or suggested, the users who deselected a suggested one and the users' own selections. A view
-- belongs to one set.
CREATE TABLE [dbo].[NB_ChannelSet] (
    [ChannelSetID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NOT NULL
);
GO
CREATE TABLE [dbo].[NB_ChannelSet_Channel] (
    [ChannelSetID] int NOT NULL REFERENCES [NB_ChannelSet]([ChannelSetID]),
    [ChannelID] int NOT NULL REFERENCES [NB_Channel]([ChannelID]),
    [IsLimited] bit NOT NULL DEFAULT 0,
    PRIMARY KEY ([ChannelSetID], [ChannelID])
);
GO
CREATE TABLE [dbo].[NB_Mandatory] (
    [ChannelSetID] int NOT NULL REFERENCES [NB_ChannelSet]([ChannelSetID]),
    [ChannelID] int NOT NULL REFERENCES [NB_Channel]([ChannelID]),
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    PRIMARY KEY ([ChannelSetID], [ChannelID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[NB_Suggested] (
    [ChannelSetID] int NOT NULL REFERENCES [NB_ChannelSet]([ChannelSetID]),
    [ChannelID] int NOT NULL REFERENCES [NB_Channel]([ChannelID]),
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    PRIMARY KEY ([ChannelSetID], [ChannelID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[NB_SuggestedDeny] (
    [NB_ChannelSetID] int NOT NULL REFERENCES [NB_ChannelSet]([ChannelSetID]),
    [NB_ChannelId] int NOT NULL REFERENCES [NB_Channel]([ChannelID]),
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    PRIMARY KEY ([NB_ChannelSetID], [NB_ChannelId], [PrincipalID])
);
GO
CREATE TABLE [dbo].[NB_Personal] (
    [ChannelSetID] int NOT NULL REFERENCES [NB_ChannelSet]([ChannelSetID]),
    [ChannelID] int NOT NULL REFERENCES [NB_Channel]([ChannelID]),
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    PRIMARY KEY ([ChannelSetID], [ChannelID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[NB_View] (
    [ViewID] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL,
    [DeviceIdentifier] nvarchar(100) NOT NULL,
    [ChannelSetID] int NOT NULL REFERENCES [NB_ChannelSet]([ChannelSetID]),
    [Settings] nvarchar(max) NULL,
    [CreatedByID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [Created] datetime2 NOT NULL
);
GO
INSERT INTO [NB_Channel] ([Name], [ParentChannelID], [BreakRightsInherit], [CanContainItems]) VALUES (N'Noticeboard', NULL, 0, 0);
INSERT INTO [NB_ContentType] ([Name], [ExtendedProperties], [Active]) VALUES (N'News', N'{}', 1);
INSERT INTO [NB_ContentType] ([Name], [ExtendedProperties], [Active]) VALUES (N'Video', N'{}', 1);
INSERT INTO [NB_ContentType] ([Name], [ExtendedProperties], [Active]) VALUES (N'RSS', N'{}', 1);
INSERT INTO [NB_ContentType] ([Name], [ExtendedProperties], [Active]) VALUES (N'Office365Video', N'{}', 0);
INSERT INTO [NB_ContentType] ([Name], [ExtendedProperties], [Active]) VALUES (N'CorporateNews', N'{}', 1);
GO
-- The item feed (GetItems): the items the principal may read (of a view or a channel set: in the channels selected there),
-- filtered, newest first; result sets: TotalCount (after @skip, at most @maxTotalCount), the page of items, then, when asked
-- for, their comments (replies after their parents) and the likes of the items, of the top comments and of the replies.
-- Author, channels and tags come as <x><row>..</row></x>.
CREATE PROCEDURE [dbo].[NBGetItems]
    @principalId int, @isNoticeboardAdmin bit, @take int, @skip int, @likesToGet int, @commentsToGet int, @maxTotalCount int,
    @channelSetId int = NULL, @viewId uniqueidentifier = NULL, @itemId int = NULL,
    @mine bit = 0, @unread bit = 0, @news bit = 0, @video bit = 0, @rss bit = 0, @office365video bit = 0, @corporatenews bit = 0,
    @minStartDate datetimeoffset = NULL, @maxStartDate datetimeoffset = NULL, @minEndDate datetimeoffset = NULL, @maxEndDate datetimeoffset = NULL,
    @channelIds nvarchar(max) = NULL, @authorIds nvarchar(max) = NULL, @tagIds nvarchar(max) = NULL, @searchTerm nvarchar(400) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    -- A view or a channel set: only the channels of its set that the principal has selected (mandatory for them, their
    -- groups or Everybody; suggested so and not deselected; or their own selection), limited ones only when targeted.
    DECLARE @setId int = @channelSetId;
    IF @viewId IS NOT NULL
        SET @setId = ISNULL((SELECT [ChannelSetID] FROM [NB_View] WHERE [ViewID] = @viewId), -1);
    DECLARE @selected TABLE ([ChannelID] int PRIMARY KEY);
    IF @setId IS NOT NULL
    BEGIN
        WITH [Me] AS (
            SELECT @principalId AS [PrincipalID] UNION SELECT 1
            UNION SELECT [Groups_PrincipalID] FROM [PrincipalGrouping] WHERE [Members_PrincipalID] = @principalId
        ), [SetChannels] AS (
            SELECT csc.[ChannelID], csc.[IsLimited],
                CASE WHEN EXISTS (SELECT 1 FROM [NB_Mandatory] m INNER JOIN [Me] ON [Me].[PrincipalID] = m.[PrincipalID]
                    WHERE m.[ChannelSetID] = csc.[ChannelSetID] AND m.[ChannelID] = csc.[ChannelID]) THEN 1 ELSE 0 END AS [Mandatory],
                CASE WHEN EXISTS (SELECT 1 FROM [NB_Suggested] s INNER JOIN [Me] ON [Me].[PrincipalID] = s.[PrincipalID]
                    WHERE s.[ChannelSetID] = csc.[ChannelSetID] AND s.[ChannelID] = csc.[ChannelID]) THEN 1 ELSE 0 END AS [Suggested],
                CASE WHEN EXISTS (SELECT 1 FROM [NB_SuggestedDeny] d WHERE d.[NB_ChannelSetID] = csc.[ChannelSetID]
                    AND d.[NB_ChannelId] = csc.[ChannelID] AND d.[PrincipalID] = @principalId) THEN 1 ELSE 0 END AS [Denied],
                CASE WHEN EXISTS (SELECT 1 FROM [NB_Personal] p WHERE p.[ChannelSetID] = csc.[ChannelSetID]
                    AND p.[ChannelID] = csc.[ChannelID] AND p.[PrincipalID] = @principalId) THEN 1 ELSE 0 END AS [Personal]
            FROM [NB_ChannelSet_Channel] csc WHERE csc.[ChannelSetID] = @setId
        )
        INSERT INTO @selected ([ChannelID])
        SELECT [ChannelID] FROM [SetChannels]
        WHERE ([IsLimited] = 0 OR [Mandatory] = 1 OR [Suggested] = 1)
            AND ([Mandatory] = 1 OR ([Suggested] = 1 AND [Denied] = 0) OR [Personal] = 1);
    END;

    DECLARE @rights TABLE ([ChannelID] int PRIMARY KEY, [RightsLevel] int, [CanOnlyEditItsOwn] int);
    WITH [Principals] AS (
        SELECT @principalId AS [PrincipalID] UNION SELECT 1
        UNION SELECT [Groups_PrincipalID] FROM [PrincipalGrouping] WHERE [Members_PrincipalID] = @principalId
    ), [OwnRights] AS (
        SELECT [ChannelID], [RightsLevel], [CanOnlyEditItsOwn] FROM (
            SELECT r.[ChannelID], r.[RightsLevel], CAST(r.[CanOnlyEditItsOwn] AS int) AS [CanOnlyEditItsOwn],
                ROW_NUMBER() OVER (PARTITION BY r.[ChannelID] ORDER BY r.[RightsLevel] DESC, r.[CanOnlyEditItsOwn]) AS [n]
            FROM [NB_ChannelRights] r INNER JOIN [Principals] p ON p.[PrincipalID] = r.[PrincipalID]) b
        WHERE b.[n] = 1
    ), [ChannelOwn] AS (
        SELECT c.[ChannelID], c.[ParentChannelID], CAST(c.[BreakRightsInherit] AS int) AS [BreakRightsInherit],
            CASE WHEN c.[ChannelID] = 1 AND ISNULL(o.[RightsLevel], 0) = 0 THEN 1 ELSE ISNULL(o.[RightsLevel], 0) END AS [RightsLevel],
            ISNULL(o.[CanOnlyEditItsOwn], 0) AS [CanOnlyEditItsOwn]
        FROM [NB_Channel] c LEFT OUTER JOIN [OwnRights] o ON o.[ChannelID] = c.[ChannelID]
    ), [ChannelRights] AS (
        SELECT [ChannelID], [RightsLevel], [CanOnlyEditItsOwn] FROM [ChannelOwn] WHERE [ParentChannelID] IS NULL
        UNION ALL
        SELECT c.[ChannelID],
            CASE WHEN c.[BreakRightsInherit] = 0 AND p.[RightsLevel] > c.[RightsLevel] THEN p.[RightsLevel] ELSE c.[RightsLevel] END,
            CASE WHEN c.[BreakRightsInherit] = 0 AND p.[RightsLevel] > c.[RightsLevel] THEN p.[CanOnlyEditItsOwn] ELSE c.[CanOnlyEditItsOwn] END
        FROM [ChannelOwn] c INNER JOIN [ChannelRights] p ON c.[ParentChannelID] = p.[ChannelID]
    )
    INSERT INTO @rights ([ChannelID], [RightsLevel], [CanOnlyEditItsOwn])
    SELECT [ChannelID], CASE WHEN @isNoticeboardAdmin = 1 THEN 2 ELSE [RightsLevel] END, CASE WHEN @isNoticeboardAdmin = 1 THEN 0 ELSE [CanOnlyEditItsOwn] END
    FROM [ChannelRights] WHERE [RightsLevel] > 0 OR @isNoticeboardAdmin = 1;

    DECLARE @found TABLE ([ItemID] int PRIMARY KEY, [RowNo] int);
    INSERT INTO @found ([ItemID], [RowNo])
    SELECT TOP (@skip + @maxTotalCount) i.[ItemID], ROW_NUMBER() OVER (ORDER BY i.[Startdate] DESC, i.[ItemID] DESC)
    FROM [NB_Item] i INNER JOIN [NB_ContentType] ct ON ct.[ContentTypeID] = i.[ContentTypeID]
    WHERE (@itemId IS NULL OR i.[ItemID] = @itemId)
        AND EXISTS (SELECT 1 FROM [NB_Channel_Item] ci INNER JOIN @rights r ON r.[ChannelID] = ci.[NB_Channel_ChannelID]
            WHERE ci.[NB_Item_ItemID] = i.[ItemID]
                AND (@channelIds IS NULL OR ci.[NB_Channel_ChannelID] IN (SELECT CAST([value] AS int) FROM STRING_SPLIT(@channelIds, N',')))
                AND (@setId IS NULL OR ci.[NB_Channel_ChannelID] IN (SELECT [ChannelID] FROM @selected)))
        AND (@mine = 0 OR i.[AuthorID] = @principalId OR i.[AlternateAuthorID] = @principalId)
        AND (@unread = 0 OR NOT EXISTS (SELECT 1 FROM [NB_Read] rd WHERE rd.[ItemID] = i.[ItemID] AND rd.[PrincipalID] = @principalId))
        AND ((@news | @video | @rss | @office365video | @corporatenews) = 0
            OR (@news = 1 AND ct.[Name] = N'News') OR (@video = 1 AND ct.[Name] = N'Video') OR (@rss = 1 AND ct.[Name] = N'RSS')
            OR (@office365video = 1 AND ct.[Name] = N'Office365Video') OR (@corporatenews = 1 AND ct.[Name] = N'CorporateNews'))
        AND (@minStartDate IS NULL OR i.[Startdate] >= @minStartDate) AND (@maxStartDate IS NULL OR i.[Startdate] <= @maxStartDate)
        AND (@minEndDate IS NULL OR i.[Enddate] >= @minEndDate) AND (@maxEndDate IS NULL OR i.[Enddate] <= @maxEndDate)
        AND (@authorIds IS NULL OR i.[AuthorID] IN (SELECT CAST([value] AS int) FROM STRING_SPLIT(@authorIds, N',')))
        AND (@tagIds IS NULL OR EXISTS (SELECT 1 FROM [NB_ItemTag] t WHERE t.[ItemID] = i.[ItemID]
            AND t.[TermId] IN (SELECT CAST([value] AS uniqueidentifier) FROM STRING_SPLIT(@tagIds, N','))))
        AND (ISNULL(@searchTerm, N'') = N'' OR i.[Heading] LIKE N'%' + @searchTerm + N'%' OR i.[Summary] LIKE N'%' + @searchTerm + N'%'
            OR i.[Content] LIKE N'%' + @searchTerm + N'%')
    ORDER BY i.[Startdate] DESC, i.[ItemID] DESC;

    SELECT CASE WHEN COUNT(*) > @skip THEN COUNT(*) - @skip ELSE 0 END AS [TotalCount] FROM @found;

    DECLARE @page TABLE ([ItemID] int PRIMARY KEY, [RowNo] int);
    INSERT INTO @page ([ItemID], [RowNo]) SELECT [ItemID], [RowNo] FROM @found WHERE [RowNo] > @skip AND [RowNo] <= @skip + @take;

    SELECT i.[ItemID] AS [ItemId], i.[Heading], i.[Summary], i.[Content],
        TODATETIMEOFFSET(i.[Startdate], 0) AS [Startdate], TODATETIMEOFFSET(i.[Enddate], 0) AS [Enddate],
        TODATETIMEOFFSET(i.[Created], 0) AS [Created], TODATETIMEOFFSET(i.[Modified], 0) AS [Modified],
        i.[ExtendedProperties], i.[ExternalId],
        CASE WHEN EXISTS (SELECT 1 FROM [NB_Read] rd WHERE rd.[ItemID] = i.[ItemID] AND rd.[PrincipalID] = @principalId) THEN 1 ELSE 0 END AS [ReadByUser],
        (SELECT a.[PrincipalID] AS [id], ISNULL(a.[DisplayName], N'') AS [DisplayName], ISNULL(a.[LoginName], N'') AS [LoginName]
            FROM [Principal] a WHERE a.[PrincipalID] = i.[AuthorID] FOR XML PATH('row'), ROOT('x')) AS [Author],
        (SELECT a.[PrincipalID] AS [id], ISNULL(a.[DisplayName], N'') AS [DisplayName], ISNULL(a.[LoginName], N'') AS [LoginName]
            FROM [Principal] a WHERE a.[PrincipalID] = i.[AlternateAuthorID] FOR XML PATH('row'), ROOT('x')) AS [AlternateAuthor],
        (SELECT COUNT(*) FROM [Comment] cm WHERE cm.[TargetType] = 1 AND cm.[TargetID] = CAST(i.[ItemID] AS nvarchar(20))) AS [CommentTopLevelCount],
        (SELECT COUNT(*) FROM [Comment] cm INNER JOIN [Comment] top1 ON cm.[TargetID] = CAST(top1.[CommentID] AS nvarchar(20))
            WHERE cm.[TargetType] = 2 AND top1.[TargetType] = 1 AND top1.[TargetID] = CAST(i.[ItemID] AS nvarchar(20))) AS [CommentNestedCount],
        (SELECT c.[ChannelID] AS [id], c.[Name] AS [name], r.[RightsLevel], r.[CanOnlyEditItsOwn]
            FROM [NB_Channel_Item] ci INNER JOIN [NB_Channel] c ON c.[ChannelID] = ci.[NB_Channel_ChannelID]
            INNER JOIN @rights r ON r.[ChannelID] = c.[ChannelID]
            WHERE ci.[NB_Item_ItemID] = i.[ItemID] ORDER BY c.[Name] FOR XML PATH('row'), ROOT('x')) AS [Channels],
        (SELECT t.[TermId], t.[TermSetId], t.[Labels] FROM [NB_ItemTag] t WHERE t.[ItemID] = i.[ItemID] FOR XML PATH('row'), ROOT('x')) AS [Tags],
        ct.[ContentTypeID], ct.[Name] AS [ContentTypeName], ct.[ExtendedProperties] AS [ContentTypeMetaData], ct.[Active] AS [ContentTypeIsActive],
        (SELECT COUNT(*) FROM [Like] l WHERE l.[TargetType] = 1 AND l.[TargetID] = CAST(i.[ItemID] AS nvarchar(20)) AND l.[PrincipalID] = @principalId) AS [LikedByCurrentUser],
        (SELECT COUNT(*) FROM [Like] l WHERE l.[TargetType] = 1 AND l.[TargetID] = CAST(i.[ItemID] AS nvarchar(20))) AS [LikeCount],
        (SELECT N'[' + STRING_AGG(N'{"LanguageCode":' + QUOTENAME(tr.[LanguageCode], '"') + N',"TranslatedValues":' + tr.[TranslatedValues] + N'}', N',') + N']'
            FROM [NB_ItemTranslation] tr WHERE tr.[ItemID] = i.[ItemID]) AS [TranslatedValues]
    FROM @page pg INNER JOIN [NB_Item] i ON i.[ItemID] = pg.[ItemID] INNER JOIN [NB_ContentType] ct ON ct.[ContentTypeID] = i.[ContentTypeID]
    ORDER BY pg.[RowNo];

    DECLARE @comments TABLE ([CommentID] int PRIMARY KEY, [TargetType] int);
    IF @commentsToGet > 0
    BEGIN
        INSERT INTO @comments ([CommentID], [TargetType])
        SELECT [CommentID], 1 FROM (SELECT cm.[CommentID], ROW_NUMBER() OVER (PARTITION BY cm.[TargetID] ORDER BY cm.[DatePosted] DESC) AS [n]
            FROM [Comment] cm INNER JOIN @page pg ON cm.[TargetID] = CAST(pg.[ItemID] AS nvarchar(20)) WHERE cm.[TargetType] = 1) s
        WHERE s.[n] <= @commentsToGet;
        INSERT INTO @comments ([CommentID], [TargetType])
        SELECT [CommentID], 2 FROM (SELECT cm.[CommentID], ROW_NUMBER() OVER (PARTITION BY cm.[TargetID] ORDER BY cm.[DatePosted] DESC) AS [n]
            FROM [Comment] cm INNER JOIN @comments p ON cm.[TargetID] = CAST(p.[CommentID] AS nvarchar(20)) WHERE cm.[TargetType] = 2) s
        WHERE s.[n] <= @commentsToGet;

        SELECT cm.[CommentID], cm.[Content], cm.[DatePosted], cm.[DateModified], cm.[Picture], cm.[ExtendedProperties], cm.[Status],
            (SELECT COUNT(*) FROM [Like] l WHERE l.[TargetType] = 2 AND l.[TargetID] = CAST(cm.[CommentID] AS nvarchar(20)) AND l.[PrincipalID] = @principalId) AS [LikedByCurrentUser],
            a.[PrincipalID], ISNULL(a.[DisplayName], N'') AS [DisplayName], ISNULL(a.[LoginName], N'') AS [LoginName],
            (SELECT COUNT(*) FROM [Like] l WHERE l.[TargetType] = 2 AND l.[TargetID] = CAST(cm.[CommentID] AS nvarchar(20))) AS [LikeCount],
            cm.[TargetID], cm.[TargetType]
        FROM @comments s INNER JOIN [Comment] cm ON cm.[CommentID] = s.[CommentID] INNER JOIN [Principal] a ON a.[PrincipalID] = cm.[AuthorID]
        ORDER BY s.[TargetType], cm.[DatePosted];
    END

    IF @likesToGet > 0
    BEGIN
        SELECT [NbItemId], [LikeID], [PrincipalID], [DisplayName], [LoginName] FROM (
            SELECT pg.[ItemID] AS [NbItemId], l.[LikeID], a.[PrincipalID], ISNULL(a.[DisplayName], N'') AS [DisplayName], ISNULL(a.[LoginName], N'') AS [LoginName],
                ROW_NUMBER() OVER (PARTITION BY pg.[ItemID] ORDER BY l.[LikeID] DESC) AS [n]
            FROM @page pg INNER JOIN [Like] l ON l.[TargetType] = 1 AND l.[TargetID] = CAST(pg.[ItemID] AS nvarchar(20))
            INNER JOIN [Principal] a ON a.[PrincipalID] = l.[PrincipalID]) s
        WHERE s.[n] <= @likesToGet ORDER BY [NbItemId];
        SELECT [TopComment], [LikeID], [PrincipalID], [DisplayName], [LoginName] FROM (
            SELECT c.[CommentID] AS [TopComment], l.[LikeID], a.[PrincipalID], ISNULL(a.[DisplayName], N'') AS [DisplayName], ISNULL(a.[LoginName], N'') AS [LoginName],
                ROW_NUMBER() OVER (PARTITION BY c.[CommentID] ORDER BY l.[LikeID] DESC) AS [n]
            FROM @comments c INNER JOIN [Like] l ON l.[TargetType] = 2 AND l.[TargetID] = CAST(c.[CommentID] AS nvarchar(20))
            INNER JOIN [Principal] a ON a.[PrincipalID] = l.[PrincipalID] WHERE c.[TargetType] = 1) s
        WHERE s.[n] <= @likesToGet ORDER BY [TopComment];
        SELECT [ReplyComment], [LikeID], [PrincipalID], [DisplayName], [LoginName] FROM (
            SELECT c.[CommentID] AS [ReplyComment], l.[LikeID], a.[PrincipalID], ISNULL(a.[DisplayName], N'') AS [DisplayName], ISNULL(a.[LoginName], N'') AS [LoginName],
                ROW_NUMBER() OVER (PARTITION BY c.[CommentID] ORDER BY l.[LikeID] DESC) AS [n]
            FROM @comments c INNER JOIN [Like] l ON l.[TargetType] = 2 AND l.[TargetID] = CAST(c.[CommentID] AS nvarchar(20))
            INNER JOIN [Principal] a ON a.[PrincipalID] = l.[PrincipalID] WHERE c.[TargetType] = 2) s
        WHERE s.[n] <= @likesToGet ORDER BY [ReplyComment];
    END
END
GO
CREATE TABLE [dbo].[Manual] (
    [ManualId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PageId] nvarchar(50) NULL,
    [Email] nvarchar(450) NULL,
    [PageVersion] nvarchar(20) NULL,
    [PageFinder] nvarchar(max) NULL,
    [TimeStamp] datetime NOT NULL
);
GO
CREATE INDEX [IX_Manual_PageId_Email] ON [dbo].[Manual] ([PageId], [Email]);
GO
ALTER TABLE [dbo].[BA_Role] ADD [CanAddToOwnRole] bit NOT NULL DEFAULT 0;
ALTER TABLE [dbo].[BA_Role] ADD [CanRemoveFromOwnRole] bit NOT NULL DEFAULT 0;
GO
CREATE TABLE [dbo].[Courses_InstanceConfiguration] (
    [InstanceId] int NOT NULL PRIMARY KEY,
    [SignupTemplate] nvarchar(400) NULL,
    [DeregisterTemplate] nvarchar(400) NULL,
    [MessageToTeacherTemplate] nvarchar(400) NULL,
    [CourseCanceledTemplate] nvarchar(400) NULL,
    [ShareTemplate] nvarchar(400) NULL,
    [RegisterColleagureTemplate] nvarchar(400) NULL,
    [AddedToWaitinglistTemplate] nvarchar(400) NULL,
    [NoLongerOnWaitinglistTemplate] nvarchar(400) NULL,
    [MetadataChangedTemplate] nvarchar(400) NULL,
    [PrintParticipantsTemplate] nvarchar(400) NULL,
    [CalendarInviteTemplate] nvarchar(400) NULL,
    [CalendarCancelTemplate] nvarchar(400) NULL,
    [UserMovedFromWaitingListTemplate] nvarchar(400) NULL
);
GO
CREATE TABLE [dbo].[PL_Category] (
    [CategoryID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [IsSystemCategory] bit NOT NULL
);
GO
CREATE TABLE [dbo].[PL_View] (
    [ViewID] uniqueidentifier NOT NULL PRIMARY KEY,
    [AllowPersonalLinks] bit NOT NULL,
    [AllowUserSortPredefLinks] bit NOT NULL,
    [AllowUserDeletePredefLinks] bit NOT NULL
);
GO
CREATE TABLE [dbo].[PL_Link] (
    [LinkID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CategoryID] int NULL REFERENCES [PL_Category]([CategoryID]),
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [Url] nvarchar(max) NULL,
    [ImageUrl] nvarchar(max) NULL,
    [OpenInNewWindow] bit NOT NULL,
    [PrincipalID] int NOT NULL,
    [Type] int NOT NULL,
    [BackgroundColor] nvarchar(50) NULL,
    [FontColor] nvarchar(50) NULL,
    [IconName] nvarchar(200) NULL,
    [IsRound] bit NOT NULL,
    [UseIcon] bit NOT NULL,
    [IsSystemLink] bit NOT NULL
);
GO
CREATE TABLE [dbo].[PL_LinkViewers] (
    [LinkID] int NOT NULL REFERENCES [PL_Link]([LinkID]),
    [PrincipalID] int NOT NULL,
    PRIMARY KEY ([LinkID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[PL_ViewLink] (
    [PL_View_ViewID] uniqueidentifier NOT NULL REFERENCES [PL_View]([ViewID]),
    [PL_Link_LinkID] int NOT NULL REFERENCES [PL_Link]([LinkID]),
    PRIMARY KEY ([PL_View_ViewID], [PL_Link_LinkID])
);
GO
CREATE TABLE [dbo].[PL_ViewLinkDenied] (
    [PrincipalID] int NOT NULL,
    [LinkID] int NOT NULL REFERENCES [PL_Link]([LinkID]),
    [ViewID] uniqueidentifier NOT NULL REFERENCES [PL_View]([ViewID]),
    PRIMARY KEY ([PrincipalID], [LinkID], [ViewID])
);
GO
CREATE TABLE [dbo].[PL_UserCategory] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [ViewId] uniqueidentifier NOT NULL REFERENCES [PL_View]([ViewID])
);
GO
CREATE TABLE [dbo].[PL_LinkOrder] (
    [PrincipalID] int NOT NULL,
    [UserCategoryId] int NOT NULL REFERENCES [PL_UserCategory]([Id]),
    [ViewID] uniqueidentifier NOT NULL REFERENCES [PL_View]([ViewID]),
    [Order] nvarchar(max) NULL,
    PRIMARY KEY ([PrincipalID], [UserCategoryId], [ViewID])
);
GO
CREATE TABLE [dbo].[PL_LinkUserCategories] (
    [LinkID] int NOT NULL,
    [UserCategoryId] int NOT NULL,
    [PrincipalID] int NULL,
    PRIMARY KEY ([LinkID], [UserCategoryId])
);
GO
-- Tables of parts not shipped here (push notifications, gamification, canteen menu, favourite sites) that the duplicate
-- principals fix (ValidateDuplicatePrincipals) updates: only the columns it names.
CREATE TABLE [dbo].[NB_NotificationLog] (
    [PrincipalID] int NOT NULL,
    [ItemID] int NOT NULL,
    [DeviceID] nvarchar(450) NULL
);
GO
CREATE TABLE [dbo].[NB_Personal_PushedEvents] (
    [PrincipalID] int NOT NULL
);
GO
CREATE TABLE [dbo].[NB_Personal_PushedEvent_Defaults] (
    [PrincipalID] int NOT NULL
);
GO
CREATE TABLE [dbo].[GF_Accolade] (
    [Reciever_PrincipalID] int NOT NULL,
    [Author_PrincipalID] int NOT NULL
);
GO
CREATE TABLE [dbo].[GF_InternalTeamMember] (
    [GF_InteralTeam_Id] int NOT NULL,
    [Principal_PrincipalID] int NOT NULL
);
GO
CREATE TABLE [dbo].[CM_CanteenEditor] (
    [CM_Canteen_Id] int NOT NULL,
    [Editors_PrincipalID] int NOT NULL
);
GO
CREATE TABLE [dbo].[BA_PrincipalBA_Site] (
    [FavouriteBy_PrincipalId] int NOT NULL,
    [BA_Site_Id] int NOT NULL
);
GO
