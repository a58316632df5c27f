using System;

using Pridavex.SB.VSAInterop.MachineList;
using Pridavex.Utility.Globalization;
using Valtania.DB;
using Valtania.DB.SQL;
using Valtania.Diagnostics;
using Valtania;

namespace SOLMEZA.WebLib
{
	/// <summary>
	///		Holds information about progress for the currently active job on a particular agent.
	/// </summary>
	public class SolmezaProgress
	{
		/// <summary>
		///		Changing this value requires changing result handler on this information
		///	 </summary>
		public string AgentGuid { get; set; }

		/// <summary>
		///		Changing this value requires changing by result handler on this information
		///	 </summary>
		public JobType JobType { get; set; }

		/// <summary>
		///		Changing this value requires changing result handler for SOLMEZA activity on this information
		///	 </summary>
		public StartType StartType { get; set; }

		/// <summary>
		///		Profile that is applied for this job.  May sometimes be null, e.g. for exchange filesystem recovery
		///	 </summary>
		public Nullable<Guid> ProfileGuid { get; set; }

		/// <summary>
		///		Unique value that identifies this instance of the job
		///	 </summary>
		public Guid ProcessInstance 
		{
			// The value is assigned on the first read and then kept, so the two reads in Save
			// store and return the same identifier.
			get
			{
				// give this a value when somebody cares
				if (m_processInstance == Guid.Empty)
					m_processInstance = Guid.NewGuid();

				return m_processInstance;
			}
		}
		public Guid m_processInstance = Guid.Empty;

		/// <summary>
		///		Save to database and return the unique job ID
		///	 </summary>
		public Guid Save()
		{
			DateTime currentTime = DateTime.UtcNow;

			// Both statements run in one transaction, so the DELETE leaves at most one row per
			// agentGuid. Saving again for an agent replaces its row instead of adding a second
			// one.
			string query = @"
				DELETE FROM solmezaProgress WHERE agentGuid = @agentGuid

				INSERT INTO solmezaProgress (
					agentGuid, jobType, startTime,
					lastUpdated, startType, profileGuid, currentFilePath, processInstance
					) VALUES (
					@agentGuid, @jobType, @startTime, @lastUpdated, @typeOfBackup, @profileGuid, @currentFilePath, @processInstance
				)";

			// Enums are passed as ToString() names because AddParameters would send them as
			// numbers. The query binds typeOfBackup to the startType column. A null ProfileGuid
			// and Guid.Empty are both stored as NULL.
			SQLParams p = new SQLParams()
				{
					{ "agentGuid", AgentGuid },
					{ "typeOfBackup", StartType.ToString() },
					{ "jobType", JobType.ToString() },
					{ "startTime", currentTime },
					{ "lastUpdated", currentTime },
					{ "profileGuid", (ProfileGuid.HasValue && ProfileGuid != Guid.Empty) ? (object)ProfileGuid : DBNull.Value },
					{ "currentFilePath", DBNull.Value },
					{ "processInstance", ProcessInstance }
				};

			SQLClientExecute.NonQueryOperation( query, p );
			
			return ProcessInstance;
		}


		/// <summary>
		///		Queries the existence of an entry for an agent in solmezaProgress.  
		///		There is a minor race condition on calling this method, but the calling point
		///		is not critical for a lost race
		///	 </summary>
		public static bool IsRunning( string agentGuid )
		{
			int emptyRows = 0;
			// A running job is any count above zero. Duplicate rows for an agent still count as
			// one running job.
			var entryExists = (emptyRows < SQLClientExecute.ScalarOperation<int>(
				@"
				SELECT
					COUNT(*)
				FROM
					solmezaProgress
				WHERE
					agentGuid = @agentGuid
				", new SQLParams { { "agentGuid", agentGuid } }
				)
			);

			return entryExists;
		}

		/// <summary>
		///		Delete the entry for an agent in solmezaProgress.
		///	 </summary>
		public static void DeleteEntry( string agentGuid )
		{
			var p = new SQLParams();
			p.Add( "agentGuid", agentGuid );
			SQLClientExecute.NonQueryOperation(
				@"
					DELETE FROM 
						solmezaProgress 
					WHERE
						agentGuid = @agentGuid
				", p
			);
		}
	}
}
