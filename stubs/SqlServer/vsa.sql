-- Stands in for the VSA host's own part of its SQL Server database (ksubscribers): only the tables, columns, view,
-- functions and procedure that the Online Backup code reads or writes, in plain form. Loaded by the SQL Server
-- stand-in after the module's schema (src/SOLMEZA.WebLib/Schema/solmeza.sql). Agent GUIDs are the VSA's numeric(26,0).

-- ---- administrators and sign-in ----
CREATE TABLE administrators (
    adminName nvarchar(100) NOT NULL PRIMARY KEY,
    firstName nvarchar(100) NULL,
    lastName nvarchar(100) NULL,
    adminType int NOT NULL DEFAULT 1,          -- AccountType: 2 master, 1 standard, 0 disabled
    lastAdminScopeStr nvarchar(100) NULL,
    partitionStr nvarchar(26) NULL,
    sessionId int NULL,                        -- the pre-5.9 session
    forceNewPassword int NULL
)
GO
CREATE TABLE adminIdTab (
    adminId int NOT NULL PRIMARY KEY,
    adminName nvarchar(100) NOT NULL,
    sessionId int NULL
)
GO
CREATE TABLE appSession (
    appSessionId int NOT NULL PRIMARY KEY,
    adminId int NULL,
    adminGroupId int NULL,
    partitionStr nvarchar(26) NULL,
    sessionexpiration datetime NULL,
    machineIdFil nvarchar(100) NULL,
    groupIdFil nvarchar(100) NULL,
    rowPerPage int NULL,
    startRow int NULL,
    activeViewId int NULL,
    adminScopeStr nvarchar(100) NULL
)
GO
CREATE TABLE adminDefaults (
    adminName nvarchar(100) NOT NULL PRIMARY KEY,
    langId int NULL,
    tzMinOffset int NULL,
    tzClientMinOffset int NULL,
    adminTimePref int NULL,
    agentHoverDelay int NULL,
    vncFlags int NULL,
    kVncFlags int NULL
)
GO
CREATE TABLE adminGroupAcl (
    adminId int NOT NULL,
    adminGroupId int NOT NULL
)
GO
CREATE TABLE funcAccess (                       -- functions denied to an admin group (role)
    id int NOT NULL,
    adminGroupId int NOT NULL
)
GO
CREATE TABLE adminPasswords (
    adminId numeric(26,0) NOT NULL,
    adminPassword nvarchar(256) NULL,
    eventTime datetime NOT NULL DEFAULT (getdate())
)
GO
CREATE TABLE adminMachFil (
    adminId int NOT NULL,
    groupIdFil nvarchar(100) NULL
)
GO
CREATE TABLE groupIdMap (                       -- machine groups an admin may see; '*' = all
    adminName nvarchar(100) NULL,
    groupId nvarchar(100) NOT NULL,
    adminScopeFK int NULL
)
GO
CREATE TABLE machGroup (
    groupName nvarchar(100) NOT NULL,
    displayName nvarchar(200) NULL,            -- machName.groupName when not set
    partitionId numeric(26,0) NULL
)
GO
CREATE TABLE partnerPartitions (
    partitionId numeric(26,0) NOT NULL PRIMARY KEY,
    sessionID nvarchar(100) NULL,
    serverKey nvarchar(256) NULL,
    orgFK numeric(26,0) NULL
)
GO
CREATE TABLE siteParams (
    serverName nvarchar(100) NULL,
    defaultLangId int NULL,
    sessionPeriod int NULL,
    vsaCountry nvarchar(100) NULL,
    blockNameChange int NULL,
    passReuseCnt int NULL,
    minPassLength int NULL,
    mixedCase int NULL,
    alphaNum int NULL,
    nonAlphaNum int NULL,
    osInfo nvarchar(100) NULL,
    osType nvarchar(100) NULL
)
GO
CREATE TABLE serverInfo (
    serverName nvarchar(100) NULL,
    userProfiles nvarchar(260) NULL,
    listenPort int NULL
)
GO
CREATE TABLE langPac (
    langId int NOT NULL,
    baseStr nvarchar(max) NOT NULL,
    str nvarchar(max) NULL
)
GO
CREATE TABLE langPacShort (
    langId int NOT NULL,
    baseStr nvarchar(128) NOT NULL,
    str nvarchar(max) NULL
)
GO

-- ---- agents (machines) ----
CREATE TABLE machNameTab (
    agentGuid numeric(26,0) NOT NULL PRIMARY KEY,
    machName nvarchar(100) NOT NULL,
    groupName nvarchar(100) NOT NULL,
    displayName nvarchar(200) NULL,            -- machName.groupName when not set
    partitionId numeric(26,0) NULL
)
GO
CREATE TABLE users (
    agentGuid numeric(26,0) NOT NULL PRIMARY KEY,
    agentLang int NULL,
    agentFlags int NULL,
    adminContact nvarchar(100) NULL,
    remoteControl int NULL,
    suspendAgent int NULL,
    tzOffsetMin int NULL,
    PrimaryKServer nvarchar(100) NULL,
    SecondaryKServer nvarchar(100) NULL,
    KserverPort int NULL,
    agentVersion int NULL,
    contactName nvarchar(100) NULL,
    contactEmail nvarchar(100) NULL,
    contactPhone nvarchar(100) NULL,
    showToolTip int NULL,
    toolTipNotes nvarchar(1000) NULL
)
GO
CREATE TABLE userLogon (
    agentGuid numeric(26,0) NOT NULL PRIMARY KEY,
    loginName nvarchar(100) NULL,
    sessionId int NULL,
    logonId int NULL,
    tzMinOffset int NULL,
    userPassword nvarchar(256) NULL,
    contactPassword nvarchar(256) NULL,
    lastPasswordChange datetime NULL,
    forceNewPassword int NULL
)
GO
CREATE TABLE agentState (
    agentGuid numeric(26,0) NOT NULL PRIMARY KEY,
    online int NULL,
    transitionTime datetime NULL
)
GO
CREATE TABLE userIpInfo (
    agentGuid numeric(26,0) NOT NULL PRIMARY KEY,
    macAddr nvarchar(50) NULL,
    ipAddress nvarchar(50) NULL,
    subnetMask nvarchar(50) NULL,
    defaultGateway nvarchar(50) NULL,
    connectionGatewayIp nvarchar(50) NULL,
    osType nvarchar(50) NULL,
    osInfo nvarchar(100) NULL,
    loginName nvarchar(100) NULL
)
GO
CREATE TABLE auditRsltCpu (
    agentGuid numeric(26,0) NOT NULL,
    cpuDesc nvarchar(100) NULL,
    cpuCount int NULL
)
GO
CREATE TABLE credential (
    agentGuid numeric(26,0) NOT NULL,
    userName nvarchar(100) NULL
)
GO
CREATE TABLE machChecks (                       -- the machines an admin has checked in the machine list
    sessionAdminId int NOT NULL,
    agentGuid numeric(26,0) NOT NULL
)
GO
CREATE VIEW vAgentLabel AS
    SELECT m.agentGuid,
           CONVERT(varchar(26), m.agentGuid) AS agentGuidStr,
           ISNULL(m.displayName, m.machName + '.' + m.groupName) AS displayName,
           u.tzOffsetMin AS timezoneOffset,
           u.showToolTip,
           u.toolTipNotes,
           s.online,
           s.transitionTime,
           ip.loginName AS currentLogin
    FROM machNameTab m
        LEFT OUTER JOIN users u ON u.agentGuid = m.agentGuid
        LEFT OUTER JOIN agentState s ON s.agentGuid = m.agentGuid
        LEFT OUTER JOIN userIpInfo ip ON ip.agentGuid = m.agentGuid
GO

-- ---- agent procedures and their schedules ----
CREATE TABLE scriptIdTab (
    scriptId int NOT NULL PRIMARY KEY,
    scriptName nvarchar(260) NULL
)
GO
CREATE TABLE scriptIf (
    scriptName nvarchar(260) NULL,
    scriptId int NOT NULL,
    ifFunction nvarchar(100) NULL,
    ifFuncParam1 nvarchar(max) NULL,
    ifFuncParam2 nvarchar(max) NULL,
    ifFuncParam3 nvarchar(max) NULL,
    ifTest nvarchar(100) NULL,
    testValue nvarchar(max) NULL,
    scriptType int NULL,
    scriptCategory nvarchar(100) NULL,
    scriptDescription nvarchar(max) NULL,
    ownerId nvarchar(100) NULL,
    readWrite int NULL,
    shareAll int NULL,
    contOnFail int NULL
)
GO
CREATE TABLE scriptThenElse (
    scriptName nvarchar(260) NULL,
    scriptId int NOT NULL,
    teType nvarchar(10) NULL,
    stepNumber int NULL,
    teFunc nvarchar(100) NULL,
    teFuncParam1 nvarchar(max) NULL,
    teFuncParam2 nvarchar(max) NULL,
    teFuncParam3 nvarchar(max) NULL,
    teOsType nvarchar(100) NULL,
    contOnFail int NULL
)
GO
CREATE TABLE scriptDoneAction (
    scriptId int NOT NULL,
    execCondition int NULL,
    localWebPage nvarchar(max) NULL
)
GO
CREATE TABLE scriptAssignment (
    id int IDENTITY(1,1) NOT NULL,
    scriptName nvarchar(260) NULL,
    scriptId int NULL,
    agentGuid numeric(26,0) NULL,
    execScriptTime datetime NULL,
    runCount int NULL,
    logLevel int NULL,
    execPeriod int NULL,
    actionAdmin nvarchar(100) NULL,
    scriptPriority int NULL
)
GO
CREATE TABLE scriptPromptVars (
    scriptAssignmentId int NOT NULL,
    varName nvarchar(100) NOT NULL,
    varValue nvarchar(max) NULL
)
GO
CREATE TABLE orgCalendarSchedule (
    id int IDENTITY(1,1) NOT NULL,
    agentGuid numeric(26,0) NULL,
    scriptId int NULL,
    rowDesc nvarchar(255) NULL,
    recurrenceType nvarchar(20) NULL,
    recurringSecondsInterval int NULL,
    recurringMinutesInterval int NULL,
    recurringHoursInterval int NULL,
    recurringDaysInterval int NULL,
    recurringWeeksInterval int NULL,
    sundayFlag nchar(1) NULL,
    mondayFlag nchar(1) NULL,
    tuesdayFlag nchar(1) NULL,
    wednesdayFlag nchar(1) NULL,
    thursdayFlag nchar(1) NULL,
    fridayFlag nchar(1) NULL,
    saturdayFlag nchar(1) NULL,
    recurringMonthsInterval int NULL,
    monthlyIntervalType nvarchar(10) NULL,
    monthDay int NULL,
    monthlySpecificOccurrence nvarchar(10) NULL,
    monthlySpecificDay nvarchar(10) NULL,
    yearlyIntervalType nvarchar(10) NULL,
    yearlySpecificMonth nvarchar(10) NULL,
    yearDay int NULL,
    yearlySpecificOccurrence nvarchar(10) NULL,
    yearlySpecificDay nvarchar(10) NULL,
    yearlySpecificMonth2 nvarchar(10) NULL
)
GO

-- ---- logs ----
CREATE TABLE configLog (
    agentGuid numeric(26,0) NULL,
    eventTime datetime NULL,
    description nvarchar(max) NULL
)
GO
CREATE TABLE adminLog (
    adminName nvarchar(100) NULL,
    eventTime datetime NULL,
    description nvarchar(max) NULL
)
GO
CREATE TABLE adminHistory (
    adminName nvarchar(100) NULL,
    eventTime datetime NULL,
    tabName nvarchar(100) NULL,
    functionName nvarchar(100) NULL,
    funcListId int NULL
)
GO
CREATE TABLE scriptlog (
    agentGuid numeric(26,0) NULL,
    eventTime datetime NULL,
    description nvarchar(max) NULL,
    scriptName nvarchar(260) NULL,
    actionAdmin nvarchar(100) NULL,
    scriptId int NULL
)
GO
CREATE TABLE rcLog (
    agentGuid numeric(26,0) NULL,
    eventTime datetime NULL,
    duration int NULL,
    type int NULL,
    description nvarchar(max) NULL,
    adminName nvarchar(100) NULL
)
GO
CREATE TABLE rcNotifyPolicy (
    agentGuid numeric(26,0) NULL,
    adminGroupId int NULL,
    remoteControlNotify int NULL,
    notifyText nvarchar(max) NULL,
    askText nvarchar(max) NULL,
    terminateNotify int NULL,
    terminateText nvarchar(max) NULL,
    requireRcNote int NULL
)
GO

-- ---- alerts, events, misc ----
CREATE TABLE applicationEventHandlers (
    eventType nvarchar(36) NOT NULL,
    handlerName nvarchar(100) NOT NULL,
    handlerClass nvarchar(260) NOT NULL,
    assemblyPathName nvarchar(260) NULL
)
GO
CREATE TABLE alertAction (
    id int IDENTITY(1,1) NOT NULL,
    alertType int NULL,
    alertTime datetime NULL
)
GO
CREATE TABLE alertTuple (
    id int NOT NULL,
    tupleName nvarchar(100) NULL,
    tupleValue nvarchar(max) NULL
)
GO
CREATE TABLE tempData (
    tempName nvarchar(256) NOT NULL,
    tempValue nvarchar(max) NULL,
    expireTemp datetime NULL,
    creationDate datetime NOT NULL DEFAULT (getdate())
)
GO
CREATE TABLE dlMaint (
    fullN nvarchar(100) NULL,
    lowIp bigint NULL,
    highIp bigint NULL
)
GO

-- ---- functions and procedure ----
-- 1 when the admin group (role) may use the function or tab: no group → no; a funcAccess row denies it.
CREATE FUNCTION dbo.fn_CheckAccess (@adminGroupId int, @funcListId int)
RETURNS int
AS
BEGIN
    RETURN (CASE WHEN @adminGroupId IS NULL THEN 0
                 WHEN EXISTS (SELECT 'X' FROM funcAccess WHERE adminGroupId = @adminGroupId AND id = @funcListId) THEN 0
                 ELSE 1 END)
END
GO
-- The machines (ID = agentGuid) in the scope of the session's admin: a master admin sees all, others the groups in groupIdMap.
CREATE FUNCTION dbo.fn_ScopedOrgMachines (@sessionId int)
RETURNS TABLE
AS
RETURN (
    SELECT m.agentGuid AS ID
    FROM machNameTab m
    WHERE EXISTS (SELECT 'X'
                  FROM appSession s
                      INNER JOIN adminIdTab ai ON ai.adminId = s.adminId
                      INNER JOIN administrators a ON a.adminName = ai.adminName
                  WHERE s.appSessionId = @sessionId
                      AND (a.adminType = 2
                           OR EXISTS (SELECT 'X' FROM groupIdMap g WHERE g.adminName = a.adminName AND (g.groupId = '*' OR g.groupId = m.groupName))))
)
GO
-- Creates @tableName (agentGuid) with the machines the admin may see that match the machine and group filters
-- ('' or '*' = all; '*' in a filter is a wildcard). Returns 1.
CREATE PROCEDURE sp_SetupFilteredMachineListNamed
    @adminId int,
    @machineFilter nvarchar(100),
    @groupFilter nvarchar(100),
    @viewId int,
    @tableName nvarchar(200),
    @sortOrder nvarchar(100),
    @adminScope nvarchar(100)
AS
BEGIN
    DECLARE @sql nvarchar(max)
    EXEC ('CREATE TABLE ' + @tableName + ' (agentGuid numeric(26,0) NOT NULL PRIMARY KEY)')
    SET @sql = N'INSERT INTO ' + @tableName + N' (agentGuid)
        SELECT m.agentGuid
        FROM machNameTab m
            INNER JOIN adminIdTab ai ON ai.adminId = @adminId
            INNER JOIN administrators a ON a.adminName = ai.adminName
        WHERE (a.adminType = 2
               OR EXISTS (SELECT ''X'' FROM groupIdMap g WHERE g.adminName = a.adminName AND (g.groupId = ''*'' OR g.groupId = m.groupName)))
            AND (ISNULL(@machineFilter, '''') IN ('''', ''*'') OR m.machName LIKE REPLACE(@machineFilter, ''*'', ''%''))
            AND (ISNULL(@groupFilter, '''') IN ('''', ''*'') OR m.groupName LIKE REPLACE(@groupFilter, ''*'', ''%''))'
    EXEC sp_executesql @sql, N'@adminId int, @machineFilter nvarchar(100), @groupFilter nvarchar(100)',
        @adminId = @adminId, @machineFilter = @machineFilter, @groupFilter = @groupFilter
    RETURN 1
END
GO

-- ---- agent log, recorded events ----
CREATE TABLE agentLog (                         -- the agent log (Pridavex.SB.VSAInterop.Log.AgentLog)
    agentGuid numeric(26,0) NULL,
    eventTime datetime NULL,
    description nvarchar(max) NULL
)
GO
CREATE TABLE applicationEvents (                -- events recorded by EventDatabaseRecorder
    eventType nvarchar(36) NULL,
    eventDate datetime NULL,
    eventSummary nvarchar(max) NULL,
    agentGuid numeric(26,0) NULL,
    sourceVersion nvarchar(50) NULL,
    eventProperties nvarchar(max) NULL
)
GO
