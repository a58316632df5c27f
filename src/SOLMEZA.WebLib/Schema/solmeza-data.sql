-- The Online Backup module's rows in VSA tables (SQL Server, database ksubscribers), run after the VSA's own tables exist.
-- applicationEventHandlers: the agent events that the VSA's EventReceiver hands to the module's handlers
-- (EventHandlerTable loads assemblyPathName and creates handlerClass from it).

IF NOT EXISTS (SELECT 'X' FROM applicationEventHandlers WHERE eventType = '18962D9C-A3C3-49c8-A473-C668FC70A93B' AND handlerName = 'BackupInProgress')
    INSERT INTO applicationEventHandlers (eventType, handlerName, handlerClass, assemblyPathName)
        VALUES ('18962D9C-A3C3-49c8-A473-C668FC70A93B', 'BackupInProgress', 'SOLMEZA.WebLib.EventHandlers.BackupInProgress', 'SOLMEZA.WebLib')
GO
IF NOT EXISTS (SELECT 'X' FROM applicationEventHandlers WHERE eventType = 'A752C27F-CC73-4887-94E1-7E9294626523' AND handlerName = 'BackupFinished')
    INSERT INTO applicationEventHandlers (eventType, handlerName, handlerClass, assemblyPathName)
        VALUES ('A752C27F-CC73-4887-94E1-7E9294626523', 'BackupFinished', 'SOLMEZA.WebLib.EventHandlers.BackupFinished', 'SOLMEZA.WebLib')
GO
IF NOT EXISTS (SELECT 'X' FROM applicationEventHandlers WHERE eventType = '5E78A618-DF5B-4f56-941F-72068D946ADE' AND handlerName = 'ContinuousDataProtectionUpdate')
    INSERT INTO applicationEventHandlers (eventType, handlerName, handlerClass, assemblyPathName)
        VALUES ('5E78A618-DF5B-4f56-941F-72068D946ADE', 'ContinuousDataProtectionUpdate', 'SOLMEZA.WebLib.EventHandlers.ContinuousDataProtectionUpdate', 'SOLMEZA.WebLib')
GO
