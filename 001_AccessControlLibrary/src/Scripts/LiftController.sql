-- LiftController database: one table per entity of LiftControllerEntities.
-- No foreign keys: the code deletes parents before children. Safe to run again.
IF DB_ID(N'LiftController') IS NULL CREATE DATABASE [LiftController]
GO
USE [LiftController]
GO
IF OBJECT_ID(N'[dbo].[LiftController]', N'U') IS NULL CREATE TABLE [dbo].[LiftController] (
    [LiftControllerID] INT IDENTITY(1,1) PRIMARY KEY,
    [Description] NVARCHAR(100) NULL,
    [SerialNumber] NVARCHAR(50) NULL,
    [IpAddress] NVARCHAR(50) NULL,
    [Port] INT NOT NULL,
    [Enabled] BIT NOT NULL,
    [AlarmOut_InvalidCard] BIT NOT NULL,
    [AlarmOut_InvalidTime] BIT NOT NULL,
    [Direct] BIT NOT NULL,
    [Duress] INT NOT NULL,
    [AlarmTime] INT NOT NULL,
    [FirstFloorDelay] INT NOT NULL,
    [OpenTime] INT NOT NULL,
    [Group] INT NOT NULL,
    [Direction] VARBINARY(MAX) NULL
)
GO
IF OBJECT_ID(N'[dbo].[Floor]', N'U') IS NULL CREATE TABLE [dbo].[Floor] (
    [FloorID] INT IDENTITY(1,1) PRIMARY KEY,
    [FloorNumber] INT NOT NULL,
    [LiftControllerID] INT NOT NULL,
    [Description] NVARCHAR(100) NULL,
    [Active] BIT NOT NULL
)
GO
IF OBJECT_ID(N'[dbo].[TimeZone]', N'U') IS NULL CREATE TABLE [dbo].[TimeZone] (
    [TimeZoneID] INT IDENTITY(1,1) PRIMARY KEY,
    [LiftControllerID] INT NOT NULL,
    [TimeZoneIndex] INT NOT NULL,
    [Group] INT NOT NULL,
    [VerificationMode] INT NOT NULL,
    [Description] NVARCHAR(100) NULL,
    [Enabled] BIT NOT NULL,
    [StartTime] TIME NOT NULL,
    [EndTime] TIME NOT NULL,
    [ValidDate] DATETIME NOT NULL,
    [SelectedDays] INT NOT NULL
)
GO
IF OBJECT_ID(N'[dbo].[LiftAccessGroup]', N'U') IS NULL CREATE TABLE [dbo].[LiftAccessGroup] (
    [LiftAccessGroupID] INT IDENTITY(1,1) PRIMARY KEY,
    [AccessGroupID] INT NOT NULL,
    [Group] NVARCHAR(100) NULL
)
GO
IF OBJECT_ID(N'[dbo].[LiftAccess]', N'U') IS NULL CREATE TABLE [dbo].[LiftAccess] (
    [AuthorisedLiftAccessID] INT IDENTITY(1,1) PRIMARY KEY,
    [LiftAccessGroupID] INT NOT NULL,
    [LiftControllerID] INT NOT NULL,
    [AccessLevel] VARBINARY(MAX) NULL,
    [Description] NVARCHAR(100) NULL
)
GO
IF OBJECT_ID(N'[dbo].[EventRecord]', N'U') IS NULL CREATE TABLE [dbo].[EventRecord] (
    [EventRecordID] INT IDENTITY(1,1) PRIMARY KEY,
    [LiftControllerID] INT NOT NULL,
    [FloorID] INT NOT NULL,
    [Reader] INT NOT NULL,
    [CardNumber] INT NOT NULL,
    [EventID] INT NOT NULL,
    [Time] DATETIME NOT NULL
)
GO
