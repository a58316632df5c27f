/*
 * SQL fragment for the machine list that left-joins each agent to its scheduled script events. It
 * returns the next run time, shifted by the admin's timezone offset, and the minutes past due. The
 * constructor's flags pick which row descriptions may join. Events carrying the SOLMEZA backup
 * script id join whatever their description. A LimitRowsPerAgent of 1 with nextRunTime as
 * partition order asks the base fragment for one row per agent. AddRecurrenceMixin then turns each
 * row into a backupRecurrence label.
 */
using Valtania.DB.SQL;
using Newtonsoft.Json.Linq;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.MachineList;
using SOLMEZA.WebLib.Scripts;
using System;
using System.Collections.Generic;
using System.Data;
using Valtania;
using Pridavex.Utility.Globalization;
using Pridavex.Utility.Scheduler;

namespace SOLMEZA.WebLib.Schedule
{
    public class NextRunTimeFragment : SqlFragment
    {
        public NextRunTimeFragment(EventType includeTypes)
        {
            m_includeTypes = includeTypes;
        }

        //Note: this fragment enters information from ScriptEvent into the machList.  However
        //the rowDesc and scriptId fields only look at the event that will execute next.  If no
        //event will execute next, then no information for rowDesc or scriptId will appear.

        public override string SelectClause
        {
            get
            {
                // backupNextRunTime subtracts tzMinOffset minutes, so nextRunTime 12:00 with
                // offset 300 gives 07:00. backupPastDue counts minutes from nextRunTime to now and
                // is negative while the run is still ahead. It is -1 when no event joined.
                return @"
					vs.rowDesc,
					DATEADD(minute, -1 * @tzMinOffset, vs.nextRunTime) AS backupNextRunTime,
					ISNULL(DATEDIFF(MINUTE, vs.nextRunTime, CURRENT_TIMESTAMP), -1) AS backupPastDue
				";
            }
        }

        /// <summary>
        /// With Backup | Restore the IN list holds three quoted descriptions: 'Recurring Online
        /// Backup', 'Manual Online Backup', 'Restore from Online Backup'. With only Backup it holds
        /// the first two.
        /// </summary>
        public override string JoinClause(string baseTableAlias)
        {
            var eventTypes = new List<string>();

            //generate the event types from the flags
            if ((EventType.Backup & m_includeTypes) == EventType.Backup)
            {
                eventTypes.Add(string.Format("'{0}'", EndpointIds.RecurringBackupRowDesc));
                eventTypes.Add(string.Format("'{0}'", EndpointIds.ManualBackupRowDesc));
            }
            if ((EventType.Restore & m_includeTypes) == EventType.Restore)
            {
                eventTypes.Add(string.Format("'{0}'", EndpointIds.ManualRestoreRowDesc));
            }

            // The second OR branch matches any event whose scriptId is the SOLMEZA backup id,
            // whatever its rowDesc. Both branches skip events with no nextRunTime.
            return string.Format(@"
					LEFT OUTER JOIN
				Hermes.vScriptEventStatusRN vs
					ON (
						(
							{0}.agentGuid = vs.agentGuid
							AND	vs.rowDesc IN ({1})
							AND vs.nextRunTime IS NOT NULL
						)
						OR 
						( 
							{0}.agentGuid = vs.agentGuid
							AND	vs.scriptId = {2}
							AND vs.nextRunTime IS NOT NULL
						)
					)
			", baseTableAlias, string.Join(", ", eventTypes.ToArray()), Convert.ToInt32(StaticScriptIds.SOLMEZABackup));
        }

        public override int? LimitRowsPerAgent
        {
            get
            {
                return 1;
            }
        }

        public override string LimitRowsPerAgentPartitionOrder
        {
            get
            {
                return " vs.nextRunTime ";
            }
        }

        public override SQLParams Params
        {
            get
            {
                //additional params we would like to add
                SQLParams paramsNeeded = new SQLParams();

                //add timezone offset
                paramsNeeded.Add("tzMinOffset", AdminInfo.GetLoggedInAdminInfo().TimeZoneOffset);

                return paramsNeeded;
            }
        }

        /// <summary>
        /// Values combine with |, so Backup | Restore is 0x11 and both flag tests in JoinClause
        /// pass.
        /// </summary>
        [Flags]
        public enum EventType
        {
            Backup = 0x01,
            Restore = 0x10
        }

        private EventType m_includeTypes;

        #region Machines Page Logic

        /// <summary>
        /// Returns true or throws: any failure is rethrown as ModifyDataError wrapping the original
        /// exception.
        /// </summary>
        public bool AddRecurrenceMixin(JObject data, DataRow row, Dictionary<string, object> requestCache)
        {
            try
            {
                // For continuous backups, set from the database and finish
                if (row["cdpEnabled"].To<bool>() == true)
                {
                    // Continuous agents get this label without the schedule being consulted.
                    data["backupRecurrence"] = Xlate.Translate("Continuous");
                    return true;
                }

                // rowDesc comes from the joined event. When none joined it is DBNull, which
                // Convert.ToString turns into an empty string.
                string agentGuid = data.Value<string>("agentGuid");
                // Parse scheduledRecurrence
                var scheduler = new SchedulerRecurrence(agentGuid, Convert.ToString(row["rowDesc"]));

                // For non-recurring tasks
                if ( scheduler.RecurrenceType == SchedulerRecurrenceTypes.ONCE )
                {
                    data["backupRecurrence"] = Xlate.Translate("Non-Recurring");
                }
                else 
                {
                    string schedulerLabel = scheduler.GetSchedulerRecurrenceLabel();

                    // If no scheduler is found, assume the administrator removed the schedule
                    if ( string.IsNullOrEmpty(schedulerLabel) )
                    {
                        data["backupRecurrence"] = Xlate.Translate("Backup Not Scheduled");
                    }
                    else
                    {
                        data["backupRecurrence"] = schedulerLabel;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new ModifyDataError("AddRecurrence() Failed", ex);
            }
        }
        #endregion
    }
}
