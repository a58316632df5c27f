/*
 * Returns a fresh instance from its factory; parsing and job queueing are inherited unchanged.
 */
using System.Data.Common;
using Hermes;

namespace Pridavex.Plugins.OnlineBackupPlugin {
    public class ManualOnlineBackupDeleteTask : ScheduleOnlineBackupTask
	{
		public override TransactionPluginBase CreateInstance()
        {
            return new ManualOnlineBackupDeleteTask();
        }
    }
}
