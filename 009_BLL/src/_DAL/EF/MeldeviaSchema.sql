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
-- issue 12
-- issue 13
-- issue 14
-- issue 15
