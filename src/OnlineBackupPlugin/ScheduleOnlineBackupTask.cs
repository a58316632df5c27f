/*
 * Turns a delimited key/value request into one row in the solmezaJobQueue table. Process reads
 * Request.Data, checks each parameter in turn and binds the values as parameters on
 * ADODataManager. It then runs a single INSERT. Any failure is caught, whether from validation,
 * number conversion or the database. The failure is reported through AddSystemError, written to
 * the Windows Application event log and returned as false. Subclasses only supply the
 * CreateInstance factory.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Data.Common;
using Hermes;

namespace Pridavex.Plugins.OnlineBackupPlugin 
{
	public abstract class ScheduleOnlineBackupTask : TransactionGenericBase
	{
		/// <summary>
		/// Each subclass returns a new object of its own type, and this is the only member they
		/// override.
		/// </summary>
		public abstract TransactionPluginBase CreateInstance();

		#region Transaction
		public override bool Process()
		{
			try 
			{
				// Deserialize message
				string requestData = hermes.MTTransaction.Request.Data;
				if(string.IsNullOrEmpty(requestData))
				{
					throw new Exception("Request.Data must be populated with a valid set of parameters.");
				}
				UtilHashtable info = Util.PopulateHTDataWithDelimitedPairs(requestData);

				// Parameter checking
				string agentGuid = info.GetDataValue("AgentGuid");
				if(string.IsNullOrEmpty(agentGuid))
				{
					throw new Exception("Request.Data must be populated with a parameter for AgentGuid.");
				}
				if(! Util.IsPridavexGuid(agentGuid))
				{
					throw new Exception("AgentGuid must be a Pridavex GUID.");
				}
				string startType = info.GetDataValue("StartType");
				// The comparison is ordinal and case-sensitive, so "manual" or "scheduled" is
				// rejected.
				if (startType!="Scheduled" && startType!="Manual" && startType!="Retry")
				{
					throw new Exception("Request.Data must be populated with a parameter for StartType.");
				}
				string action = info.GetDataValue("Action");
				if (action!="Backup" && action!="Restore" && action!="Delete")
				{
					throw new Exception(string.Format("Request.Data must be of type Backup, Restore or Delete. Not {0}.",action));
				}
				string adminIdStr = info.GetDataValue("AdminId");
				if(string.IsNullOrEmpty(adminIdStr))
				{
					throw new Exception("Request.Data must be populated with a parameter for AdminId.");
				}
				// Convert.ToInt64 throws on non-numeric or out-of-range text, which the catch
				// below turns into a false result.
				long adminId = Convert.ToInt64(adminIdStr);
				// This key is looked up as lowercase "sessionId", unlike the PascalCase keys
				// above.
				string sessionIdStr = info.GetDataValue("sessionId");
				if(string.IsNullOrEmpty(sessionIdStr))
				{
					throw new Exception("Request.Data must be populated with a parameter for SessionId.");
				}
				long sessionId = Convert.ToInt64(sessionIdStr);
				string scriptVariables = info.GetDataValue("ScriptVariables");
				// An empty value is folded into null so the parameter below stores SQL NULL rather
				// than an empty string.
				if(string.IsNullOrEmpty(scriptVariables))
				{
					scriptVariables=null;
				}

				//
				// Add a Job record
				//
                ADODataManager.AddParameter("agentGuid",SqlDbType.NVarChar,ParameterDirection.Input,26,agentGuid);
                ADODataManager.AddParameter("startType",SqlDbType.NVarChar,ParameterDirection.Input,10,startType);
                ADODataManager.AddParameter("action",SqlDbType.NVarChar,ParameterDirection.Input,10,action);
                ADODataManager.AddParameter("adminId",SqlDbType.BigInt,ParameterDirection.Input,100,adminId);
                ADODataManager.AddParameter("sessionId",SqlDbType.BigInt,ParameterDirection.Input,100,sessionId);
				// The object cast gives both ?? operands the same type, so a null string becomes
				// DBNull.Value.
				ADODataManager.AddParameter("scriptVariables", SqlDbType.NText,ParameterDirection.Input,600,(object)scriptVariables ?? System.DBNull.Value);
                var sqlInsertCommand = @"
						INSERT INTO
							solmezaJobQueue (
								agentGuid,
								action,
								startType,
								adminId,
								sessionId,
								scriptVariables
							) VALUES (
								@agentGuid,
								@action,
								@startType,
								@adminId,
								@sessionId,
								@scriptVariables
							)
					";

				// Now execute the query.
				ADODataManager.ExecuteNonQuery(sqlInsertCommand, CommandType.Text);

				// This is reached only when the insert completes without throwing; the affected
				// row count is not checked.
				return true;
			}
			catch(Exception ex)
			{				
				// Let everyone know about the error. Hermes will log the Exception.
				// Also log the exception to the Windows Event Log
				AddSystemError(ex.Message, ex.StackTrace);
				if(!EventLog.SourceExists("OnlineBackupPlugin"))
				{
					// WriteEntry needs a registered source, so it is created under the Application
					// log the first time an error occurs.
					EventLog.CreateEventSource("OnlineBackupPlugin","Application");
				}
				EventLog.WriteEntry("OnlineBackupPlugin", string.Format( "{0}\n{1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
				// The exception is not rethrown; callers see the failure only as false.
				return false;
			}
			
        }
        # endregion
	}
}
