/*
 * Factory-only subclass: CreateInstance yields a new instance; the inherited Process does all
 * request handling.
 */
using System.Data.Common;
using Hermes;

namespace Pridavex.Plugins.OnlineBackupPlugin {
    public class ManualOnlineBackupRestoreTask : ScheduleOnlineBackupTask
	{
		public override TransactionPluginBase CreateInstance()
        {
            return new ManualOnlineBackupRestoreTask();
        }
    }
}
