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
-- issue 8
-- issue 9 and 10
-- issue 11
-- issue 12
-- issue 13
-- issue 14
-- issue 15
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
CREATE TABLE [dbo].[PL_LinkViewer] (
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
CREATE TABLE [dbo].[PL_LinkUserCategory] (
    [LinkID] int NOT NULL,
    [UserCategoryId] int NOT NULL,
    PRIMARY KEY ([LinkID], [UserCategoryId])
);
GO
