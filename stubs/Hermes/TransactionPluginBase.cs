// Stands in for the Hermes transaction host's plugin base classes: the transaction (hermes.MTTransaction.Request.Data),
// Process() and AddSystemError that the endpoint tasks (src/OnlineBackupPlugin) use. Tasks are created by the runner by reflection.
using System.Collections.Generic;
using System.Diagnostics;

namespace Hermes
{
    public class HermesContext { public MTTransaction MTTransaction = new MTTransaction(); }
    public class MTTransaction { public TransactionMessage Request = new TransactionMessage(); }
    public class TransactionMessage { public string Data; }

    public abstract class TransactionPluginBase
    {
        public HermesContext hermes = new HermesContext();
        public readonly List<string> SystemErrors = new List<string>();

        public abstract bool Process();

        public void AddSystemError(string message, string stackTrace)
        {
            SystemErrors.Add(message);
            Trace.TraceError("{0}\n{1}", message, stackTrace);
        }
    }

    public abstract class TransactionGenericBase : TransactionPluginBase
    {
        public ADODataManager ADODataManager = new ADODataManager();
    }
}
