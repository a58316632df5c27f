/*
 * Contract for a recurring task plugin: poll interval, setup, cancellable run and teardown.
 */
using System.Diagnostics;
using System.Threading;

namespace OnlineBackupMonitorPluginInterfaces
{
  public interface IOnlineBackupRecurringTaskPlugin
  {
    int PollIntervalMsecs { get; }
    void Setup(EventLog log);
    void Run(ManualResetEvent cancelEvent);
    void TearDown();
  }
}
