/*
 * Overrides only CreateInstance to return a new object; inherited Process queues the job.
 */
using System.Data.Common;
using Hermes;

namespace Pridavex.Plugins.OnlineBackupPlugin {
    public class ManualOnlineBackupTask : ScheduleOnlineBackupTask{
        public override TransactionPluginBase CreateInstance()
        {
            return new ManualOnlineBackupTask();
        }
    }
}
