/*
 * Adds rows to scriptlog for a script run on an agent. Shorter overloads fill in the logged-in
 * admin's id and DateTime.Now; the id-based overload then looks up the script name and admin name,
 * so each row stores both names alongside the script id.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using Pridavex.SB.VSAInterop.AgentProcedure;
using Pridavex.SB.VSAInterop.DB;

namespace Pridavex.SB.VSAInterop.Log
{
	public class ScriptLog
	{
		public ScriptLog()
		{
		}

		public void AddEntry( string agentGuid, long scriptId, string entry )
		{
			AddEntry( agentGuid, scriptId, Admin.AdminInfo.GetLoggedInAdminInfo().ID, entry, DateTime.Now );
		}

		public void AddEntry( string agentGuid, long scriptId, int adminId, string entry )
		{
			AddEntry( agentGuid, scriptId, adminId, entry, DateTime.Now );
		}

		/// <summary>
		/// Makes two lookups per entry; callers that already have both names can use the
		/// six-argument overload and skip them.
		/// </summary>
		public void AddEntry( string agentGuid, long scriptId, int adminId, string entry, DateTime eventTime )
		{
			string scriptName = Script.GetScriptNameFromId( scriptId );
			Admin.AdminInfo adminInfo = Admin.AdminInfo.GetAdminInfoById( adminId );
			AddEntry( agentGuid, scriptId, scriptName, adminInfo.Name, entry, eventTime );
		}

		public void AddEntry( string agentGuid, long scriptId, string scriptName, string adminName, string entry, DateTime eventTime )
		{
			string sql = @"INSERT INTO scriptlog 
							 (agentGuid, eventTime, description, scriptName, actionAdmin, scriptId)
							 VALUES
							 (@agentGuid, @eventTime, @entry, @scriptName, @adminName, @scriptId)";

			SqlCommand command = new SqlCommand( sql );
			command.Parameters.AddWithValue( "agentGuid", agentGuid );
			command.Parameters.AddWithValue( "adminName", adminName );
			command.Parameters.AddWithValue( "entry", entry );
			command.Parameters.AddWithValue( "eventTime", eventTime );
			command.Parameters.AddWithValue( "scriptId", scriptId );
			command.Parameters.AddWithValue( "scriptName", scriptName );

			GenericClient.ExecuteNonQuery( command );
		}
	}
}
