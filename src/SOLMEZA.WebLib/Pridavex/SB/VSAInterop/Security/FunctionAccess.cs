/*
 * Answers whether a session's administrator may open a tab or use a function, reading permissions
 * from the database function fn_CheckAccess with the admin group found in appSession. A tab check
 * passes when that function returns more than zero. A function check depends on the server
 * version: before 5.9 it compares denying funcAccess rows with the admin's group memberships, and
 * from 5.9 it first requires tab access and then needs fn_CheckAccess to return exactly Enabled
 * (1). The enums supply the numeric ids, the EndCurrentResponse methods turn a denial into a JSON
 * failure reply, and GetPartialWhereClauseForUserCanAccessFunction gives callers the same test as
 * an SQL fragment.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.DB;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Security
{
    public class FunctionAccess
    {
        #region Classes
        /// <summary>
        /// These are the numeric function ids passed to fn_CheckAccess or matched against
        /// funcAccess.id. Several members share a value: three are -1, and the aliases near the end
        /// reuse SOLMEZA ids. After a cast those names cannot be told apart, and converting the
        /// value back to a name may give any of the equal members.
        /// </summary>
        public enum FunctionId
        {
            LiveConnectMainPage                 = -1,         //  reserved for Punch Through VB UI
            LiveConnectInstallPluginsPage       = -1,         //  reserved for Punch Through VB UI
            LiveConnectMacSupport               = 170001,     //  reserved for LiveConnect Plugin UI *and* kInstaller

            DesktopThumbnail                    = 171100,     //  reserved for Punch Through VB UI
            DesktopAccess                       = 170100,     //  reserved for Punch Through VB UI
            DesktopAccessRDPIsEnabled           = 170101,     //  reserved for LiveConnect Plugin UI
            FileManager                         = 170200,     //  reserved for LiveConnect Plugin UI
            RegistryEditor                      = 170300,     //  reserved for LiveConnect Plugin UI
            Chat                                = 170400,     //  reserved for LiveConnect Plugin UI
            AuditInformation                    = 170500,     //  reserved for Punch Through VB UI
            AuditInformationMachineInfo         = 170501,     //  reserved for LiveConnect Plugin UI
            AuditInformationInstalledApps       = 170502,     //  reserved for LiveConnect Plugin UI
            AuditInformationSystemInfo          = 170503,     //  reserved for LiveConnect Plugin UI
            AuditInformationSystemInfoEditManualItems = 170504,     //  reserved for LiveConnect Plugin UI
            AuditInformationDiskVolumes         = 170505,     //  reserved for LiveConnect Plugin UI
            AuditInformationPCIAndDiskHardware  = 170506,     //  reserved for LiveConnect Plugin UI
            AuditInformationPCIAndDiskHardwareEditManualItems = 170507,     //  reserved for LiveConnect Plugin UI
            AuditInformationPrinters            = 170508,     //  reserved for LiveConnect Plugin UI
            CommandShell                        = 170600,     //  reserved for LiveConnect Plugin UI
            TaskManager                         = 170700,     //  reserved for Punch Through VB UI
            TaskManagerProcesses                = 170701,     //  reserved for LiveConnect Plugin UI
            TaskManagerProcessesStopProcesses   = 170702,     //  reserved for LiveConnect Plugin UI
            TaskManagerProcessesSetProcessPriority = 170703,     //  reserved for LiveConnect Plugin UI
            TaskManagerServices                 = 170704,     //  reserved for LiveConnect Plugin UI
            TaskManagerServicesStartStopServices  = 170705,     //  reserved for LiveConnect Plugin UI
            TaskManagerPerformance              = 170706,     //  reserved for LiveConnect Plugin UI
            TaskManagerUsers                    = 170707,     //  reserved for LiveConnect Plugin UI
            TaskManagerReboot                   = 170708,     //  reserved for LiveConnect Plugin UI
            TaskManagerUsersAndGroups           = 170709,     //  reserved for LiveConnect Plugin UI
            AgentData                           = 170800,     //  reserved for Punch Through VB UI
            AgentDataPendingProcedures          = 170801,     //  reserved for LiveConnect Plugin UI
            AgentDataPendingProceduresScheduleProcedures = 170802,     //  reserved for LiveConnect Plugin UI
            AgentDataPendingProceduresCancelProcedures = 170803,     //  reserved for LiveConnect Plugin UI
            AgentDataPendingProceduresRunProceduresNow = 170804,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogs                  = 170805,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsAlarmLog          = 170806,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsMonitorActionLog  = 170807,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsAgentLog          = 170808,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsConfigChanges     = 170809,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsNetworkStatistics = 170810,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsScriptLog         = 170811,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsRemoteControlLog  = 170812,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentLogsLogMonitoring     = 170813,     //  reserved for LiveConnect Plugin UI
            AgentDataPatchStatus                = 170814,     //  reserved for LiveConnect Plugin UI
            AgentDataAgentSettings              = 170815,     //  reserved for LiveConnect Plugin UI
            AgentDataJournal                    = 170816,     //  reserved for LiveConnect Plugin UI
            AgentDataDocuments                  = 170817,     //  reserved for LiveConnect Plugin UI
            AgentDataGetFile                    = 170818,     //  reserved for LiveConnect Plugin UI
            EventViewer                         = 170900,     //  reserved for Punch Through VB UI
            LiveConnectHomePage                 = 171000,     //  reserved for LiveConnect Plugin UI
            UserPortalChangeProfile             = 171001,     //  reserved for LiveConnect UserPortal UI
            UserPortalChangeLogon               = 171002,     //  reserved for LiveConnect UserPortal UI
            VideoPhone                          = 171300,     //  reserved for LiveConnect Plugin UI

            LiveConnectTicketing                = 171200,
            /// <summary>
            /// These two LiveConnect ids (1031 and 28012) lie far outside the 170000 to 171300
            /// block used above, so nothing can be inferred from a LiveConnect id's range.
            /// </summary>
            LiveConnectHomePageConfiguration    = 1031,
            LiveConnectHomePageMultiTenantAvailibilty  = 28012,

            // ServiceDesk
            ServiceDesk_Tickets                 = 18010,
            ServiceDesk_KnowledgeBase           = 18012,

            // AntiMalware
            KUSM_Dashboard                      = 2000018,
            KUSM_Status                         = 2000019,
            KUSM_CurrentState                   = 2000039,
            KUSM_Policy                         = 2000020,
            KUSM_Power                          = 2000021,
            KUSM_DefinePower                    = 2000022,
            KUSM_MappedDrives                   = 2000023,
            KUSM_DefineMappedDrives             = 2000024,
            KUSM_Printers                       = 2000025,
            KUSM_DefinePrinters                 = 2000026,
            KUSM_DesktopStandard                = 2000027,
            KUSM_DefinePackage                  = 2000028,
            KUSM_DeployPackage                  = 2000029,
            KUSM_UserSettings                   = 2000030,
            KUSM_Backup                         = 2000031,
            KUSM_DefineFilters                  = 2000032,
            KUSM_Restore                        = 2000033,
            KUSM_Migrate                        = 2000034,
            KUSM_Manage                         = 2000038,
            WakeOnLan                           = 2000040,
            WakeOnLanSchedule                   = 2000041,
            KUSM_Configure                      = 2000035,
            /// <summary>
            /// KUSM_InstallRemove and KUSM_DataSettings take the lowest ids of the block, 2000016
            /// and 2000017, even though they are listed last. Numeric order differs from member
            /// order throughout this group, so check the whole block before picking a new number.
            /// </summary>
            KUSM_InstallRemove                  = 2000016,
            KUSM_DataSettings                   = 2000017,
            KUSM_MaxLogAge                      = 2000036,
            KUSM_Logs                           = 2000037,

            KUSM_PolicyAlerts					= 2000042,
            KUSM_MigrationAlerts				= 2000043,
            KUSM_WakeOnLanAlerts				= 2000044,

            // OnlineBackup
            SOLMEZA_Status                      	= 3400101,
            SOLMEZA_Schedule                    	= 3400102,
            SOLMEZA_Logs                        	= 3400103,
            /// <summary>
            /// This shares -1 with LiveConnectMainPage and LiveConnectInstallPluginsPage, so a
            /// check for it asks about the same id as those.
            /// </summary>
            SOLMEZA_BrowseFileSystem                = -1,
            SOLMEZA_Restore                         = 3400202,
            SOLMEZA_UserPortalRestore               = 3400203,
            SOLMEZA_Manage                          = 3400204,
            SOLMEZA_AccountDetail               	= 3400401,
            SOLMEZA_Billing                     	= 3400402,
            SOLMEZA_Summary                         = 3400507,
            SOLMEZA_Install                     	= 3400305,
            SOLMEZA_BackupProfiles              	= 3400306,
            SOLMEZA_Alerts                          = 3400308,
            SOLMEZA_RestoreHorizon                  = 3400309,
			SOLMEZA_MaxLogAge						= 3400310,
            SOLMEZA_BackupPlans                     = 3400302,
            SOLMEZA_BackupSets                      = 3400303,
            SOLMEZA_BackupPolicies                  = 3400304,
            /// <summary>
            /// Each alias takes the value of the SOLMEZA member it names, so a check through
            /// KoApiSchedule is the same query as one through SOLMEZA_Schedule.
            /// SOLMEZA_BackupProfiles has two aliases, KoApiMyProfiles and
            /// SettingsManageSOLMEZA_Configure.
            /// </summary>
            KoApiSchedule                           = SOLMEZA_Schedule,
            KoApiMyProfiles                         = SOLMEZA_BackupProfiles,
            Backup_Install_Remove                   = SOLMEZA_Install,
            Backup_Active_Management                = SOLMEZA_Manage,
            Monitor_Dashboard                       = SOLMEZA_Status,
            SettingsManageSOLMEZA_Configure         = SOLMEZA_BackupProfiles,
            SettingsManageSOLMEZA_VIEW_STORAGE      = SOLMEZA_AccountDetail,

        }

        /// <summary>
        /// These are the tab ids passed to fn_CheckAccess. OnlineBackup has three aliases, so
        /// Backup, Monitor and v_pridavex_online_backup all check tab 34, and SystemTools checks
        /// tab 10.
        /// </summary>
        public enum TabId
        {
            SystemTab           = 10,
            UserState           = 13,
            LiveConnect         = 17,
            ServiceDesk         = 18,
            OnlineBackup        = 34,
            MultiTenant         = 28,
            v_pridavex_online_backup = OnlineBackup,
            Backup              = OnlineBackup,
            Monitor             = OnlineBackup,
            SystemTools         = SystemTab,
        }

        /// <summary>
        /// Names the raw fn_CheckAccess result, and only Enabled (1) grants access in
        /// UserCanAccessPost60. A returned number other than -1, 0 or 1 still casts to this enum
        /// but matches no member.
        /// </summary>
        public enum FuncListAccess
        {
            FuncListNotDefined  = -1,
            Disabled            = 0,
            Enabled             = 1,
        }

        protected class FunctionAccessFailedException : Exception
        {
            public FunctionAccessFailedException(string message) : base(message)
            {
            }
        }
        #endregion
        
        /// <summary>
        /// Looks up the session's admin group in appSession, then asks fn_CheckAccess about the tab
        /// id, and any result above zero grants the tab. The variable assignment returns no rows,
        /// so the scalar read is the fn_CheckAccess value from a single round trip.
        /// </summary>
        public static bool UserCanAccess(int sessionId, TabId tab)
        {
            const string query = @"DECLARE @adminGroupId INT;
							 SELECT @adminGroupId = adminGroupId FROM appSession WHERE appSessionId = @sessionId;
							 SELECT dbo.fn_CheckAccess(@adminGroupId, @tabId)";
            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.AddWithValue("sessionId", sessionId);
            cmd.Parameters.AddWithValue("tabId", (int) tab);

            return Convert.ToInt32(GenericClient.ExecuteScalar(cmd)) > 0;
        }

        public static bool UserCanAccess(int sessionId, TabId tab, FunctionId function)
        {
            return UserCanAccess(sessionId, tab, (int) function);
        }
        
        /// <summary>
        /// Picks the rule by server version: below 5.9 the deny-count rule is used, otherwise the
        /// fn_CheckAccess rule with a tab check first.
        /// </summary>
        public static bool UserCanAccess(int sessionId, TabId tab, int function)
        {
            if (VSAVersion.GetVSAVersion() < new Version(5, 9))
            {
                return UserCanAccessPre60(sessionId, tab, function);
            }
            return UserCanAccessPost60(sessionId, tab, function);
        }
        
        /// <summary>
        /// Counts the admin's groups that have a funcAccess row for this function, and also counts
        /// all groups the admin belongs to; access holds while at least one group has no such row.
        /// For example, 3 groups with 2 rows gives 2 &lt; 3, allowed; 3 rows gives 3 &lt; 3,
        /// denied; an admin in no group gets 0 &lt; 0, denied.
        /// </summary>
        private static bool UserCanAccessPre60(int sessionId, TabId tab, int function)
        {
            var adminInfo = AdminInfo.GetLoggedInAdminInfo(sessionId);
            var numberOfGroupsDenied = 0;
            var numberOfGroupsAdminBelongsTo = 0;
            const string query =
                @"SELECT COUNT(id) AS numberOfGroupsDenied, 
		(SELECT COUNT(*) FROM adminGroupAcl WHERE adminId = @adminId) AS numberOfGroupsAdminBelongsTo 
 FROM funcAccess WHERE id = @functionId 
				   AND adminGroupId IN (SELECT adminGroupId FROM adminGroupAcl WHERE adminId = @adminId);";
            var cmd = new SqlCommand(query);
            cmd.Parameters.Add(new SqlParameter("adminId", adminInfo.ID));
            cmd.Parameters.Add(new SqlParameter("functionId", function));

            GenericClient.ExecuteSql(connection =>
                                         {
                                             cmd.Connection = connection;
                                             return cmd;
                                         }, reader =>
                                                {
                                                    // The aggregate without GROUP BY returns exactly one
                                                    // row, so the loop body runs once.
                                                    while (reader.Read())
                                                    {
                                                        numberOfGroupsDenied = Convert.ToInt32(reader["numberOfGroupsDenied"]);
                                                        numberOfGroupsAdminBelongsTo = Convert.ToInt32(reader["numberOfGroupsAdminBelongsTo"]);
                                                    }
                                                });

            return numberOfGroupsDenied < numberOfGroupsAdminBelongsTo;
        }

        /// <summary>
        /// Only Enabled grants access; Disabled and FuncListNotDefined both deny.
        /// </summary>
        private static bool UserCanAccessPost60(int sessionId, TabId tab, int function)
        {
            return CheckFuncListAccess(sessionId, tab, function) == FuncListAccess.Enabled;
        }
        
        public static FuncListAccess CheckFuncListAccess(int sessionId, TabId tab, FunctionId function)
        {
            return CheckFuncListAccess(sessionId, tab, (int)function);    
        }

        /// <summary>
        /// Returns Disabled without querying the function when the tab itself is refused, so a
        /// function is never reported Enabled under a blocked tab. Otherwise it returns the
        /// fn_CheckAccess result for the function id, cast to FuncListAccess.
        /// </summary>
        public static FuncListAccess CheckFuncListAccess(int sessionId, TabId tab, int function)
        {
            if (!UserCanAccess(sessionId, tab))
                return FuncListAccess.Disabled;

            const string query =
                @"DECLARE @adminGroupId INT;
							 SELECT @adminGroupId = adminGroupId FROM appSession WHERE appSessionId = @sessionId;
							 SELECT dbo.fn_CheckAccess(@adminGroupId, @functionId)";
            SqlCommand cmd = new SqlCommand(query);
            cmd.Parameters.AddWithValue("sessionId", sessionId);
            cmd.Parameters.AddWithValue("functionId", function);

            return (FuncListAccess)Convert.ToInt32(GenericClient.ExecuteScalar(cmd));
        }

        /// <summary>
        /// Writes a JSON failure with a translated message and ends the response when the function
        /// check fails; it does nothing outside an HTTP request.
        /// </summary>
        public static void EndCurrentResponseIfUserCannotAccess(int sessionId, TabId tab, FunctionId function)
        {
            if (HttpContext.Current == null)
                return;

            if (!UserCanAccess(sessionId, tab, function))
            {
                HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"" + Xlate.Translate("You do not have rights to this page") + "\" }");
                // Response.End stops the request by throwing ThreadAbortException, so the caller's
                // code after this method does not run on denial.
                HttpContext.Current.Response.End();
            }
        }

        /// <summary>
        /// Works the same way but checks only tab access, through the greater-than-zero rule.
        /// </summary>
        public static void EndCurrentResponseIfUserCannotAccess(int sessionId, TabId tab)
        {
            if (HttpContext.Current == null)
                return;

            if (!UserCanAccess(sessionId, tab))
            {
                HttpContext.Current.Response.Write("{ \"success\": false, \"msg\": \"" + Xlate.Translate("You do not have rights to this page") + "\" }");
                HttpContext.Current.Response.End();
            }
        }

        public static void GetPartialWhereClauseForUserCanAccessFunction(int sessionId, string funcListIdColumnName, out string sqlSubSelect, out SqlParameter[] sqlParameters)
        {
            sqlSubSelect = " dbo.fn_CheckAccess((SELECT adminGroupId FROM appSession WHERE appSessionId = @sessionId), "
					       + funcListIdColumnName + ") > 0 ";
		    sqlParameters = new[] { new SqlParameter("sessionId", sessionId) };
        }
    }
}
