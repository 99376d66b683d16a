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
-- issue 6
-- issue 7
-- issue 8
CREATE TABLE [dbo].[BA_App] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(450) NOT NULL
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
-- issue 9 and 10
-- issue 11
-- issue 12
-- issue 13
-- issue 14
-- issue 15
