using System;
using System.Linq;
using System.Data;
using Valtania.DB.SQL;
using Valtania.Diagnostics;
using Valtania;
using Valtania.DB;
using Pridavex.SB.VSAInterop.Admin;


namespace SOLMEZA.WebLib
{
	/// <summary>
	///		Holds settings associated with an installed agent
	/// </summary>
	public class SolmezaAgentSettings
	{
		/// <summary>
		///		Any exception during <see cref="LoadSettings"/>
		/// </summary>
		[CoverageExcludeAttribute]
		public class LoadError : Exception
		{
			public LoadError( string message, Exception innerException )
				: base( message, innerException )
			{
			}
		}

		/// <summary>
		///		Possible states of the SOLMEZA agent
		/// </summary>
		public enum InstallState
		{
			Installed,
			Installing,
			InstallFailed,
			Uninstalling,
			UninstallFailed,
			Uninstalled,
			PendingActivation,
			PendingDeactivation,
			DeactivationFailed
		}

		/// <summary>
		///		GuidId of the VSA agent
		///	 </summary>
		public string AgentGuid { get; set; }

		/// <summary>
		///		Query-through property for agent install status
		///	 </summary>
		public InstallState SolmezaInstalled { get; private set; }

		/// <summary>
		///	 Return true iff CDP on this agent is enabled 
		/// </summary>
		public bool CDPEnabled { get; private set; }

		/// <summary>
		///		Session key for use with AWS API
		///	 </summary>
		public string AWSSessionKey { get; private set; }

		/// <summary>
		/// The constructor loads from the database immediately, so constructing an instance can
		/// throw LoadError.
		/// </summary>
		public SolmezaAgentSettings( string agentGuid )
		{
			Contract.Assert( !string.IsNullOrEmpty( agentGuid ), "Invalid agentGuid" );
			AgentGuid = agentGuid;

			LoadSettings();
		}

		/// <summary>
		///		Load settings from database
		///	 </summary>
		protected internal void LoadSettings()
		{
			Contract.Assert( !string.IsNullOrEmpty( AgentGuid ), "Invalid agentGuid" );
			// The SELECT names cdpEnabled, so the column must be ensured first.
			CreateCDPEnabledColumnIfNecessary();

			try
			{
				string query = @"	SELECT 
										awsSessionKey,
										installState,
										cdpEnabled
									FROM
										solmezaAgentSettings
									WHERE
										agentGuid = @agentGuid";

				DataTable result = SQLClientExecute.FillOperation( query, new SQLParams() { { "agentGuid", AgentGuid } } );

				// No row means Uninstalled, which matches Update deleting the row for that state.
				// AWSSessionKey then stays null and CDPEnabled false.
				if (result.Rows.Count == 0)
				{
					SolmezaInstalled = InstallState.Uninstalled;
				}
				else
				{
					var row = result.Rows[0];
					AWSSessionKey = Transform.To<string>( row["awsSessionKey"] );
					// Any existing row must carry a non-empty session key.
					Contract.Assert( !string.IsNullOrEmpty(AWSSessionKey), "Session key not valid" );
					
					// installState is stored as the enum name, as written by Update with
					// ToString().
					SolmezaInstalled = Transform.To<InstallState>( row["installState"] );
					CDPEnabled = Transform.To<bool>( row["cdpEnabled"] );
				}
			}
			catch (Exception ex)
			{
				throw new LoadError( "LoadSettings Failed", ex );
			}
		}

		/// <summary>
		///		Update row in solmezaAgentSettings.  This should be the only external path for modifying this table's data
		///	 </summary>
		public static void Update( string agentGuid, InstallState installState )
		{
			// Uninstalled is represented by the absence of a row rather than by a stored state.
			if (installState == InstallState.Uninstalled)
			{
				// just remove stuff entirely
				var query = @"
					DELETE FROM
						solmezaAgentSettings
					WHERE
						agentGuid = @agentGuid";

				var deleteParams = new SQLParams();
				deleteParams.Add( "agentGuid", agentGuid );
				SQLClientExecute.NonQueryOperation( query, deleteParams );

				return;
			}

			// This changes only an existing row. With no row for the agent, nothing is affected.
			var nonZeroState = @"
					UPDATE
						solmezaAgentSettings
					SET
						installState = @installState
					WHERE
						agentGuid = @agentGuid";

			var p = new SQLParams();
			p.Add( "agentGuid", agentGuid );
			p.Add( "installState", installState.ToString() );
			SQLClientExecute.NonQueryOperation( nonZeroState, p );
		}

		/// <summary>
		///		Enable / disable all agents in MachChecks (the current machine list) for CDP backups
		/// </summary>
		public static void SetCDPEnabledForMachinesInMachChecks( bool enabled, AdminInfo adminInfo )
		{
			CreateCDPEnabledColumnIfNecessary();

			// Only agents in the session admin's machChecks rows that also have a settings row are
			// changed.
			string enableAll = @"
				UPDATE
					solmezaAgentSettings
				SET
					cdpEnabled = @cdpEnabled
				WHERE
					agentGuid IN (
						SELECT
							agentGuid
						FROM
							machChecks
						WHERE
							sessionAdminId = @adminId
					)
				";
			var p = new SQLParams();
			p.Add( "cdpEnabled", enabled );
			p.Add( "adminId", adminInfo.ID );

			SQLClientExecute.NonQueryOperation( enableAll, p );
		}

		/// <summary>
		/// The flag is process-wide and is set only after the ALTER succeeds, so a failed attempt
		/// is retried on the next call.
		/// </summary>
		protected static internal bool s_checkedCDPEnabled = false;
		private static readonly object s_checkCDPEnabledLock = new object();
		public static void CreateCDPEnabledColumnIfNecessary()
		{
			lock (s_checkCDPEnabledLock)
			{
				// The check happens under the lock, so concurrent first calls run the schema
				// change only once.
				if (s_checkedCDPEnabled)
					return;

				// The NOT IN test against syscolumns makes this a no-op when the column exists.
				// DEFAULT 0 fills existing rows, so NOT NULL can be added.
				SQLClientExecute.NonQueryOperation(
					@"
						IF N'cdpEnabled' NOT IN
							(SELECT name FROM syscolumns where id = object_id(N'solmezaAgentSettings'))
						BEGIN
							ALTER TABLE solmezaAgentSettings ADD cdpEnabled BIT NOT NULL DEFAULT 0
						END" );

				s_checkedCDPEnabled = true;
			}
		}
	}
}
