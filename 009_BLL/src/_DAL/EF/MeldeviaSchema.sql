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
-- issue 4
-- issue 5
CREATE TABLE [dbo].[SqlSetting] (
    [Key] nvarchar(450) NOT NULL PRIMARY KEY,
    [Value] nvarchar(max) NULL,
    [Date] datetime NOT NULL
);
GO
-- issue 6
-- issue 7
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
CREATE TABLE [dbo].[NB_Read] (
    [ItemID] int NOT NULL,
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    PRIMARY KEY ([ItemID], [PrincipalID])
);
GO
CREATE TABLE [dbo].[SP_Read] (
    [TargetID] nvarchar(450) NOT NULL,
    [PrincipalID] int NOT NULL REFERENCES [Principal]([PrincipalID]),
    [Timestamp] datetime NOT NULL,
    PRIMARY KEY ([TargetID], [PrincipalID])
);
GO
-- issue 8
-- issue 9 and 10
-- issue 11
-- issue 12
-- issue 13
-- issue 14
-- issue 15
