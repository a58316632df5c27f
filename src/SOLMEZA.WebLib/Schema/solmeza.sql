-- The Online Backup module's own tables in the VSA database (SQL Server, database ksubscribers).
-- Every solmeza* table that the code reads or writes, with the columns it uses. Agent GUIDs are the VSA's numeric(26,0).
-- Loaded at start by the SQL Server stand-in (stubs/SqlServer), which stands in for SQL Server here.

CREATE TABLE solmezaAgentSettings (
    agentGuid numeric(26,0) NOT NULL PRIMARY KEY,
    installState nvarchar(50) NULL,
    awsSessionKey nvarchar(100) NULL,
    cdpEnabled bit NOT NULL DEFAULT 0,
    usageWarningThreshholdInGB int NULL
)
GO
CREATE TABLE solmezaInstallQueue (
    agentGuid numeric(26,0) NOT NULL,
    action nvarchar(20) NOT NULL
)
GO
CREATE TABLE solmezaJobQueue (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    agentGuid numeric(26,0) NOT NULL,
    action nvarchar(20) NOT NULL,
    startType nvarchar(20) NULL,
    adminId bigint NULL,
    sessionId bigint NULL,
    scriptVariables ntext NULL,
    timeQueued datetime NULL DEFAULT (getutcdate())
)
GO
CREATE TABLE solmezaProgress (
    agentGuid numeric(26,0) NOT NULL,
    guestAgentGuid numeric(26,0) NULL,
    profileGuid uniqueidentifier NULL,
    jobType nvarchar(50) NULL,
    startType nvarchar(50) NULL,
    startTime datetime NULL,
    lastUpdated datetime NULL,
    currentDataTransferredBytes bigint NULL,
    percentComplete int NULL,
    numberOfFiles bigint NULL,
    numberOfFilesTransferred bigint NULL,
    currentFilePath nvarchar(max) NULL,
    secondsRemaining bigint NULL,
    bytesRemaining bigint NULL,
    filesRemaining bigint NULL,
    totalDataBytes bigint NULL,
    processInstance uniqueidentifier NULL
)
GO
CREATE TABLE solmezaHistory (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    agentGuid numeric(26,0) NOT NULL,
    guestAgentGuid numeric(26,0) NULL,
    profileGuid uniqueidentifier NULL,
    jobType nvarchar(50) NULL,
    startType nvarchar(50) NULL,
    startTime datetime NULL,
    endTime datetime NULL,
    timeoutTime datetime NULL,
    numberOfFiles bigint NULL,
    numberOfFilesTransferred bigint NULL,
    totalDataTransferredBytes bigint NULL,
    totalDataStorageUsedRawBytes bigint NULL,
    totalDataStorageUsedActualBytes bigint NULL,
    status nvarchar(50) NULL,
    exceptionCount bigint NULL,
    taskId bigint NULL,
    processInstance uniqueidentifier NULL,
    getRequests bigint NULL,
    putRequests bigint NULL
)
GO
CREATE TABLE solmezaError (
    solmezaHistoryId int NOT NULL,
    name nvarchar(256) NULL,
    details nvarchar(max) NULL
)
GO
CREATE TABLE solmezaProfile (
    guid uniqueidentifier NOT NULL PRIMARY KEY,
    name nvarchar(256) NOT NULL,
    shouldEnforceFileSizeMaximum bit NOT NULL DEFAULT 0,
    fileMaxSizeBytes bigint NULL,
    shouldBandwidthThrottle bit NOT NULL DEFAULT 0,
    bandwidthThrottlePercent int NULL,
    bandwidthThrottleStartHour int NULL,
    bandwidthThrottleEndHour int NULL,
    bandwidthThrottleStartMinute int NULL,
    bandwidthThrottleEndMinute int NULL,
    shouldCpuThrottle bit NOT NULL DEFAULT 0,
    cpuThrottlePercent int NULL,
    cpuThrottleStartHour int NULL,
    cpuThrottleEndHour int NULL,
    cpuThrottleStartMinute int NULL,
    cpuThrottleEndMinute int NULL,
    isDeleted bit NOT NULL DEFAULT 0,
    partitionId numeric(26,0) NULL
)
GO
CREATE TABLE solmezaRule (
    guid uniqueidentifier NOT NULL PRIMARY KEY,
    profileGuid uniqueidentifier NOT NULL,
    shouldInclude bit NOT NULL,
    ruleType nvarchar(50) NOT NULL,
    argument nvarchar(max) NULL
)
GO
CREATE TABLE solmezaProfileAssignment (
    agentGuid numeric(26,0) NOT NULL,
    profileGuid uniqueidentifier NOT NULL
)
GO
CREATE TABLE solmezaFileSelection (
    guid uniqueidentifier NOT NULL,
    agentGuid numeric(26,0) NOT NULL,
    isDeleted bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE solmezaFileSelectionRule (
    guid uniqueidentifier NOT NULL PRIMARY KEY,
    fileSelectionGuid uniqueidentifier NOT NULL,
    shouldInclude bit NOT NULL,
    ruleType nvarchar(50) NOT NULL,
    argument nvarchar(max) NULL
)
GO
CREATE TABLE solmezaAlert (
    alertRegistrationId int NOT NULL PRIMARY KEY,
    name nvarchar(100) NULL
)
GO
CREATE TABLE solmezaAlertResponse (
    agentGuid numeric(26,0) NOT NULL,
    alertRegistrationId int NOT NULL,
    createAlarm bit NOT NULL DEFAULT 0,
    createTicket bit NOT NULL DEFAULT 0,
    createEmail bit NOT NULL DEFAULT 0,
    emailToList nvarchar(1000) NULL,
    runScript bit NOT NULL DEFAULT 0,
    runScriptId int NULL,
    runScriptOnAgentGuid numeric(26,0) NULL
)
GO
CREATE TABLE solmezaAdminSettings (
    adminId int NOT NULL PRIMARY KEY,
    statusTimeValue int NULL,
    statusTimeScale nchar(1) NULL
)
GO
