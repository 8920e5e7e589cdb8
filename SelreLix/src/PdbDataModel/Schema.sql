--
-- PdbDataModel schema script (main schema 183, sync schema 9, procedure schema 20).
--
-- Run by PdbDataContext.PerformDatabaseUpgrade on a database that holds no schema yet. Batches are
-- separated by lines holding only GO; each batch is sent on its own.
--
-- Tables shared with other libraries:
--   PdbConfig_Local(Name nvarchar(100) PK, Value nvarchar(max))   local settings (this database only)
--   PdbConfig_Global(Name nvarchar(100) PK, Value nvarchar(max))  global settings (synchronised)
--     Schema numbers are local settings: "Main Schema", "Sync Schema", "Proc Schema";
--     "Schema In Progress" holds the main schema being activated.
--   _WebApp_BackgroundTask   CmnWebAppExt.TaskEngine's tasks
--   _WebApp_Log              DbLogAppender's rows
--
CREATE TABLE [dbo].[PdbConfig_Local] (
	[Name] nvarchar(100) NOT NULL PRIMARY KEY,
	[Value] nvarchar(max) NULL
);
GO
CREATE TABLE [dbo].[PdbConfig_Global] (
	[Name] nvarchar(100) NOT NULL PRIMARY KEY,
	[Value] nvarchar(max) NULL
);
GO
CREATE TABLE [dbo].[_PackageLock] (
	[LockID] int NOT NULL PRIMARY KEY,
	[LockCount] bigint NOT NULL DEFAULT 0
);
GO
CREATE TABLE [dbo].[_PackageHistory] (
	[PackageID] uniqueidentifier NOT NULL PRIMARY KEY,
	[ApplyOrder] bigint NOT NULL,
	[PackageData] varbinary(max) NULL,
	[Signature] nvarchar(max) NULL,
	[SignatureTime] datetime NOT NULL,
	[AffectedRegion] nvarchar(50) NULL,
	[Description] nvarchar(max) NULL,
	[UserGUID] nvarchar(50) NULL
);
GO
CREATE UNIQUE INDEX [IX_PackageHistory_ApplyOrder] ON [dbo].[_PackageHistory] ([ApplyOrder]);
GO
CREATE TABLE [dbo].[_ActivePackages] (
	[PackageID] uniqueidentifier NOT NULL PRIMARY KEY,
	[ApplyOrder] int NOT NULL,
	[PackageData] varbinary(max) NULL,
	[Signature] nvarchar(max) NULL
);
GO
CREATE TABLE [dbo].[_UnresolvedConflicts] (
	[PackageID] uniqueidentifier NOT NULL PRIMARY KEY,
	[UnappliedData] varbinary(max) NULL
);
GO
CREATE TABLE [dbo].[_ActiveSessions] (
	[SessionID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[UserGUID] nvarchar(50) NULL,
	[Comments] nvarchar(max) NULL,
	[LastActiveTime] datetime NOT NULL,
	[CompletedTime] datetime NULL
);
GO
CREATE TABLE [dbo].[_ActiveSessionData] (
	[SessionID] bigint NOT NULL,
	[ApplyOrder] int NOT NULL,
	[PackageData] varbinary(max) NULL,
	[Signature] nvarchar(max) NOT NULL DEFAULT N'',
	PRIMARY KEY ([SessionID], [ApplyOrder])
);
GO
CREATE TABLE [dbo].[_SyncStatistics] (
	[SyncID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[VersionInfo] nvarchar(max) NULL,
	[UserGUID] nvarchar(50) NULL,
	[SelectedRegions] nvarchar(max) NULL,
	[StartTime] datetime NOT NULL,
	[EndTime] datetime NULL,
	[ErrorMessage] nvarchar(max) NULL,
	[BytesPushed] bigint NOT NULL DEFAULT 0,
	[BytesPulled] bigint NOT NULL DEFAULT 0
);
GO
CREATE TABLE [dbo].[_ChangeLog] (
	[ChangeID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ChangeTime] datetime NOT NULL,
	[UserGUID] nvarchar(50) NULL,
	[Description] nvarchar(max) NULL,
	[TableID] int NOT NULL,
	[KeyData] nvarchar(max) NOT NULL,
	[OldData] nvarchar(max) NULL,
	[NewData] nvarchar(max) NULL
);
GO
CREATE TABLE [dbo].[PdbUserAccount] (
	[UserGUID] nvarchar(50) NOT NULL PRIMARY KEY,
	[UserName] nvarchar(255) NULL,
	[FullName] nvarchar(255) NULL,
	[Description] nvarchar(max) NULL,
	[Privilege] int NULL,
	[bUserMustChange] int NULL,
	[bUserCannotChange] int NULL,
	[bAccountDisabled] int NULL,
	[bIsDel] int NULL,
	[DeleteInfo] nvarchar(max) NULL,
	[RegionGuid] nvarchar(50) NULL,
	[RegionDate] datetime NULL,
	[PhoneNo] nvarchar(100) NULL,
	[Email] nvarchar(255) NULL,
	[CustomInfo1] nvarchar(max) NULL,
	[CustomInfo2] nvarchar(max) NULL,
	[CustomInfo3] nvarchar(max) NULL,
	[FeatureMask] int NULL,
	[LoggingLevel] int NULL,
	[LoggingLevelSetTime] datetime NULL,
	[PermissionsInfoStr] nvarchar(max) NULL,
	[DateModified] datetime NULL,
	[DateCreated] datetime NULL,
	[LastModBy] nvarchar(50) NULL,
	[CreatorGuid] nvarchar(50) NULL,
	[StatFlg] int NULL,
	[PasswordHash] nvarchar(max) NULL,
	[PasswordTime] datetime NULL,
	[SecurityStamp] nvarchar(50) NULL,
	[ExternalLogins] nvarchar(max) NULL
);
GO
CREATE TABLE [dbo].[PdbRegion] (
	[RegionGUID] nvarchar(50) NOT NULL PRIMARY KEY,
	[Name] nvarchar(255) NOT NULL
);
GO
CREATE TABLE [dbo].[PdbSynchTrack] (
	[SynchGUID] nvarchar(50) NOT NULL,
	[RegionGUID] nvarchar(50) NOT NULL,
	[Date] datetime NOT NULL,
	[EndDate] datetime NOT NULL,
	[UserGUID] nvarchar(50) NULL,
	PRIMARY KEY ([SynchGUID], [RegionGUID])
);
GO
--
-- Sample data tables of the product: what packages change and publishing writes.
--
CREATE TABLE [dbo].[PdbJob] (
	[JobGUID] uniqueidentifier NOT NULL PRIMARY KEY,
	[RegionGUID] nvarchar(50) NOT NULL,
	[JobName] nvarchar(255) NOT NULL,
	[Description] nvarchar(max) NULL,
	[DateModified] datetime NOT NULL
);
GO
CREATE TABLE [dbo].[PdbJobEquipment] (
	[EquipmentGUID] uniqueidentifier NOT NULL PRIMARY KEY,
	[JobGUID] uniqueidentifier NOT NULL,
	[RegionGUID] nvarchar(50) NOT NULL,
	[EquipmentName] nvarchar(255) NOT NULL,
	[Quantity] int NOT NULL DEFAULT 1,
	CONSTRAINT [PdbJobEquipment$PdbJobEquipment_fk_1] FOREIGN KEY ([JobGUID]) REFERENCES [dbo].[PdbJob] ([JobGUID])
);
GO
CREATE INDEX [IX_PdbJobEquipment_JobGUID] ON [dbo].[PdbJobEquipment] ([JobGUID]);
GO
--
-- A job's other rows, deleted with it by FK_CASCADE_PdbJob. ConfigurePublishedDatabase drops the
-- foreign key above and rewrites the trigger without the PdbJobEquipment delete.
--
CREATE TABLE [dbo].[JobAttribute] ([JobGUID] uniqueidentifier NOT NULL);
GO
CREATE TABLE [dbo].[JobUserAccount] ([JobGUID] uniqueidentifier NOT NULL);
GO
CREATE TABLE [dbo].[PdbJob_Print_Order] ([JobGUID] uniqueidentifier NOT NULL);
GO
CREATE TABLE [dbo].[PdbJobInfo] ([JobGUID] uniqueidentifier NOT NULL);
GO
CREATE TABLE [dbo].[PdbJobArchive] ([JobGUID] uniqueidentifier NOT NULL);
GO
CREATE TRIGGER [dbo].[FK_CASCADE_PdbJob] ON [dbo].[PdbJob]
INSTEAD OF DELETE AS
BEGIN
  SET NOCOUNT ON;
  DELETE FROM [dbo].[JobAttribute] WHERE [JobGUID] IN (SELECT [JobGUID] FROM [DELETED]);
  DELETE FROM [dbo].[JobUserAccount] WHERE [JobGUID] IN (SELECT [JobGUID] FROM [DELETED]);
  DELETE FROM [dbo].[PdbJob_Print_Order] WHERE [JobGUID] IN (SELECT [JobGUID] FROM [DELETED]);
  DELETE FROM [dbo].[PdbJobEquipment] WHERE [JobGUID] IN (SELECT [JobGUID] FROM [DELETED]);
  DELETE FROM [dbo].[PdbJobInfo] WHERE [JobGUID] IN (SELECT [JobGUID] FROM [DELETED]);
  DELETE FROM [dbo].[PdbJobArchive] WHERE [JobGUID] IN (SELECT [JobGUID] FROM [DELETED]);
  DELETE FROM [dbo].[PdbJob] WHERE [JobGUID] IN (SELECT [JobGUID] FROM [DELETED]);
END;
GO
--
-- CmnWebAppExt.TaskEngine and DbLogAppender
--
CREATE TABLE [dbo].[_WebApp_BackgroundTask] (
	[TaskID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[TaskType] nvarchar(100) NOT NULL,
	[UserGUID] nvarchar(50) NULL,
	[Status] int NOT NULL,
	[UserStatus] nvarchar(max) NULL,
	[UserSettings] nvarchar(max) NULL,
	[ErrorMsg] nvarchar(max) NULL,
	[ErrorDetail] nvarchar(max) NULL,
	[CreateTime] datetime NOT NULL,
	[UpdateTime] datetime NOT NULL
);
GO
CREATE TABLE [dbo].[_WebApp_Log] (
	[LogID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[LogTime] datetime NOT NULL,
	[Level] nvarchar(20) NULL,
	[Logger] nvarchar(255) NULL,
	[Message] nvarchar(max) NULL,
	[Exception] nvarchar(max) NULL
);
GO
CREATE TYPE [dbo].[_pdbtype_DbStringList] AS TABLE ([Value] nvarchar(max));
GO
CREATE TYPE [dbo].[_pdbtype_DbGuidList] AS TABLE ([Value] uniqueidentifier);
GO
INSERT INTO [dbo].[_PackageLock] ([LockID], [LockCount]) VALUES (1, 0);
GO
