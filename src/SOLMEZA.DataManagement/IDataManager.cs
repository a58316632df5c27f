/*
 * Declares the deletion of stored backups at three widths of scope: a single file, a single
 * machine, or a whole organization.
 */
namespace SOLMEZA.DataManagement {
    using System;

    public interface IDataManager {
        void DeleteFileBackups(string bucketName, string orgId, string agentGuid, Guid fileGuid);
        void DeleteMachineBackups(string bucketName, string orgId, string agentGuid);
        void DeleteOrgBackups(string bucketName, string orgId);
    }
}
