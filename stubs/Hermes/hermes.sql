-- Stands in for the Hermes schema of the VSA database: the scheduled events (one row per agent), the view the
-- module reads next runs from, and the log of the runs made by the Hermes runner.
CREATE SCHEMA Hermes
GO
CREATE TABLE Hermes.Event (
    id INT IDENTITY(1,1) PRIMARY KEY,
    orgCalendarScheduleId INT NULL,
    agentGuid NUMERIC(26,0) NOT NULL,
    rowDesc NVARCHAR(255) NULL,
    scriptId INT NULL,
    endpoint NVARCHAR(255) NULL,
    data NVARCHAR(MAX) NULL,
    nextRunTime DATETIME NULL,
    intervalSeconds INT NULL
)
GO
CREATE TABLE Hermes.EventLog (
    id INT IDENTITY(1,1) PRIMARY KEY,
    eventId INT NOT NULL,
    agentGuid NUMERIC(26,0) NOT NULL,
    runTime DATETIME NOT NULL,
    success BIT NOT NULL,
    errors NVARCHAR(MAX) NULL
)
GO
CREATE VIEW Hermes.vScriptEventStatusRN AS
    SELECT id AS eventId, agentGuid, rowDesc, scriptId, endpoint, nextRunTime FROM Hermes.Event
GO
