/*
 * Factory returns a new instance; action and start type still come from Request.Data.
 */
using System.Data.Common;
using Hermes;

namespace Pridavex.Plugins.OnlineBackupPlugin {
    public class RecurringOnlineBackupTask : ScheduleOnlineBackupTask{
        public override TransactionPluginBase CreateInstance()
        {
            return new RecurringOnlineBackupTask();
        }
    }
}
