-- AccessController database: one table per entity of AccessControlDataClassesDataContext.
-- No foreign keys: the code deletes parents before children. Safe to run again.
IF DB_ID(N'AccessController') IS NULL CREATE DATABASE [AccessController]
GO
USE [AccessController]
GO
IF OBJECT_ID(N'[dbo].[Area]', N'U') IS NULL CREATE TABLE [dbo].[Area] (
    [AreaID] INT IDENTITY(1,1) PRIMARY KEY,
    [Description] NVARCHAR(100) NULL
)
GO
IF OBJECT_ID(N'[dbo].[Controller]', N'U') IS NULL CREATE TABLE [dbo].[Controller] (
    [ControllerID] INT IDENTITY(1,1) PRIMARY KEY,
    [Description] NVARCHAR(100) NULL,
    [SerialNumber] NVARCHAR(50) NULL,
    [Enabled] BIT NOT NULL,
    [isConnected] BIT NULL,
    [IpAddress] NVARCHAR(50) NULL,
    [Port] INT NOT NULL,
    [Address] INT NOT NULL,
    [NumberOfDoors] INT NOT NULL,
    [FireTime] INT NULL,
    [AlarmTime] INT NULL,
    [Duress] INT NULL,
    [InterlockingDoors] INT NULL
)
GO
IF OBJECT_ID(N'[dbo].[Door]', N'U') IS NULL CREATE TABLE [dbo].[Door] (
    [DoorID] INT IDENTITY(1,1) PRIMARY KEY,
    [ControllerID] INT NOT NULL,
    [DoorNumber] INT NOT NULL,
    [Description] NVARCHAR(100) NULL,
    [AreaID] INT NULL,
    [OpenTime] INT NULL,
    [OutTime] INT NULL,
    [AlarmIfOpen] BIT NULL,
    [DoubleDirection] BIT NULL,
    [AlarmOutputDoor] BIT NULL,
    [AlarmOutputIfDoorOpenTooLong] BIT NULL,
    [AlarmOutputInvalidCard] BIT NULL,
    [AlarmOutputInvalidTime] BIT NULL,
    [AlarmTime] INT NULL,
    [Persons] INT NOT NULL,
    [DIR] INT NOT NULL,
    [LockState] BIT NOT NULL,
    [OpenState] INT NOT NULL,
    [Active] BIT NOT NULL,
    [EnableHttpTrigger] BIT NULL,
    [HttpTrigger] NVARCHAR(500) NULL,
    [EnableRtspTrigger] BIT NULL,
    [RtspTrigger] NVARCHAR(500) NULL,
    [SuppressTimezone] BIT NULL,
    [DoorMonitoring] BIT NULL
)
GO
IF OBJECT_ID(N'[dbo].[TimeZone]', N'U') IS NULL CREATE TABLE [dbo].[TimeZone] (
    [TimeZoneID] INT IDENTITY(1,1) PRIMARY KEY,
    [ControllerID] INT NOT NULL,
    [DoorID] INT NOT NULL,
    [TimeZoneIndex] INT NOT NULL,
    [Description] NVARCHAR(100) NULL,
    [Enabled] BIT NOT NULL,
    [AntiPassBack] BIT NOT NULL,
    [StartTime] TIME NOT NULL,
    [EndTime] TIME NOT NULL,
    [VerificationMode] INT NOT NULL,
    [SelectedDays] INT NOT NULL,
    [ValidDate] DATETIME NOT NULL
)
GO
IF OBJECT_ID(N'[dbo].[UserAccess]', N'U') IS NULL CREATE TABLE [dbo].[UserAccess] (
    [UserID] INT IDENTITY(1,1) PRIMARY KEY,
    [Firstname] NVARCHAR(100) NULL,
    [Surname] NVARCHAR(100) NULL,
    [Gender] NVARCHAR(20) NULL,
    [Birthday] DATETIME NULL,
    [Email] NVARCHAR(200) NULL,
    [PhoneNumber] NVARCHAR(50) NULL,
    [Picture] VARBINARY(MAX) NULL,
    [PIN] NVARCHAR(8) NULL,
    [ResidentID] NVARCHAR(50) NULL,
    [VehiclePlate] NVARCHAR(20) NULL,
    [Enabled] BIT NOT NULL,
    [UserCategoryID] INT NULL,
    [AccessGroupID] INT NULL,
    [LiftAccessGroupID] INT NULL,
    [CommunalAccessGroupID] INT NULL,
    [AddressLine1] NVARCHAR(200) NULL,
    [AddressLine2] NVARCHAR(200) NULL,
    [AddressLine3] NVARCHAR(200) NULL,
    [CityTown] NVARCHAR(100) NULL,
    [County] NVARCHAR(100) NULL,
    [PostCode] NVARCHAR(20) NULL,
    [DateCreated] DATETIME NOT NULL
)
GO
IF OBJECT_ID(N'[dbo].[UserCategory]', N'U') IS NULL CREATE TABLE [dbo].[UserCategory] (
    [UserCategoryID] INT IDENTITY(1,1) PRIMARY KEY,
    [Category] NVARCHAR(100) NULL
)
GO
IF OBJECT_ID(N'[dbo].[Card]', N'U') IS NULL CREATE TABLE [dbo].[Card] (
    [CardID] INT IDENTITY(1,1) PRIMARY KEY,
    [CardNumber] INT NOT NULL,
    [CardType] INT NOT NULL,
    [UserID] INT NOT NULL,
    [IssueDate] DATETIME NOT NULL,
    [ExpiryDate] DATETIME NOT NULL,
    [Enabled] BIT NOT NULL,
    [AccessGroupID] INT NULL
)
GO
IF OBJECT_ID(N'[dbo].[AccessGroup]', N'U') IS NULL CREATE TABLE [dbo].[AccessGroup] (
    [AccessGroupID] INT IDENTITY(1,1) PRIMARY KEY,
    [Group] NVARCHAR(100) NULL,
    [UserCategoryID] INT NOT NULL
)
GO
IF OBJECT_ID(N'[dbo].[DoorAccess]', N'U') IS NULL CREATE TABLE [dbo].[DoorAccess] (
    [DoorAccessID] INT IDENTITY(1,1) PRIMARY KEY,
    [AccessGroupID] INT NOT NULL,
    [ControllerID] INT NOT NULL,
    [AccessLevel] VARBINARY(MAX) NULL,
    [Description] NVARCHAR(100) NULL
)
GO
IF OBJECT_ID(N'[dbo].[CardSwipeEvent]', N'U') IS NULL CREATE TABLE [dbo].[CardSwipeEvent] (
    [CardSwipeEventID] INT IDENTITY(1,1) PRIMARY KEY,
    [ControllerID] INT NOT NULL,
    [DoorID] INT NULL,
    [CardNumber] INT NOT NULL,
    [EventID] INT NOT NULL,
    [Time] DATETIME NOT NULL
)
GO
IF OBJECT_ID(N'[dbo].[AlarmEvent]', N'U') IS NULL CREATE TABLE [dbo].[AlarmEvent] (
    [AlarmEventID] INT IDENTITY(1,1) PRIMARY KEY,
    [ControllerID] INT NOT NULL,
    [DoorID] INT NULL,
    [EventID] INT NOT NULL,
    [Time] DATETIME NOT NULL
)
GO
IF OBJECT_ID(N'[dbo].[EventType]', N'U') IS NULL CREATE TABLE [dbo].[EventType] (
    [EventID] INT NOT NULL PRIMARY KEY,
    [Description] NVARCHAR(100) NULL,
    [Colour] VARBINARY(MAX) NULL
)
GO
-- The event codes that the application itself names (ControllerUserControl's alarm handling);
-- Colour is alpha, red, green, blue.
INSERT INTO [dbo].[EventType] ([EventID], [Description], [Colour]) SELECT 56, N'Alert', 0xFFFFA500 WHERE NOT EXISTS (SELECT 1 FROM [dbo].[EventType] WHERE [EventID] = 56)
GO
INSERT INTO [dbo].[EventType] ([EventID], [Description], [Colour]) SELECT 57, N'Door Open Too Long', 0xFFFFD700 WHERE NOT EXISTS (SELECT 1 FROM [dbo].[EventType] WHERE [EventID] = 57)
GO
INSERT INTO [dbo].[EventType] ([EventID], [Description], [Colour]) SELECT 72, N'Fire Alarm', 0xFFFF0000 WHERE NOT EXISTS (SELECT 1 FROM [dbo].[EventType] WHERE [EventID] = 72)
GO
