using System;
using Valtania;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Step3
{
    public class JobTypeTests
    {
        // 013/008 queue and store "Backup"; 010 branches on JobType.VaultBackup: one job, stored as "Backup"
        [Fact]
        public void QueuedBackupIsTheVaultBackupAndIsStoredAsBackup()
        {
            Assert.Equal(JobType.VaultBackup, (JobType)Enum.Parse(typeof(JobType), "Backup"));
            Assert.Equal(JobType.VaultBackup, "Backup".To<JobType>());
            Assert.Equal("Backup", JobType.VaultBackup.ToString());
            Assert.Equal("Restore", JobType.Restore.ToString());
        }
    }
}
