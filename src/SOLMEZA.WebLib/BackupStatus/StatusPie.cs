/*
 * Builds the data for the backup status pie chart. It covers the agents that pass the default
 * pager filter and uses the time window from the request or the admin settings. LoadPieData first
 * creates a uniquely named temporary table of filtered agent GUIDs. It then runs three queries
 * against that table: history counts by status, in-progress jobs, and installed agents with no
 * scheduled backup. The results fill three parallel lists, one slice per index. The table is
 * dropped afterwards even if a query fails. The overridden getters hand these lists to the chart
 * base class together with fixed layout values.
 */
namespace SOLMEZA.WebLib.BackupStatus
{
	using Pridavex.SB.VSAInterop.ChartDirector;
	using Pridavex.SB.VSAInterop.Utilities;
	using Valtania.DB.SQL;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using Pridavex.Utility.Globalization;

	/// <summary>
	/// Shows the breakdown of the latest backup status of all agents
	/// </summary>
	public class StatusPie : PieChartRequest
	{
		#region Properties

		/// <summary>
		/// Kept parallel: index i of colors, labels and counts describes the same slice, in the
		/// order Complete, Completed with Exceptions, Skipped, In Progress, Unscheduled.
		/// </summary>
		private List<String> m_dataColors;
		private List<String> m_dataLabels;
		private List<String> m_dataCounts;

		/// <summary>
		/// Translated once, when the object is constructed.
		/// </summary>
		private String m_unscheduledLabel = Xlate.Translate("Unscheduled");
		private String m_inProgressLabel = Xlate.Translate("In Progress");

		#endregion

		#region Constructors

		public StatusPie()
			: base()
		{ }

		#endregion

		#region Methods

		#region LoadPieDataWrapper

		/// <summary>
		/// A wrapper method to allow for easier code coverage
		/// </summary>
		internal void LoadPieDataWrapper()
		{
			// Gives code inside the assembly a way to call the protected LoadPieData.
			try
			{
				LoadPieData();
			}
			catch (LoadPieDataError e)
			{
				throw e;
			}
		}
		#endregion LoadPieDataWrapper

		#region LoadPieData
		protected override void LoadPieData()
		{
			m_dataLabels = new List<String>();
			m_dataColors = new List<String>();
			m_dataCounts = new List<String>();
			// Format "N" gives 32 hex digits with no hyphens, so each call gets its own table name
			// and concurrent requests don't collide.
			String filteredTable = String.Format("tempdb.dbo.solmeza_status_pie_{0}", Guid.NewGuid().ToString("N"));

			try
			{
				// The filtered table holds the agentGuid column that the queries below select
				// from.
				VSAInteropWrapper.VSAInteropFactory.FilteredTableGeneratorInstance.GenerateFilteredTable(
					VSAInteropWrapper.VSAInteropFactory.PagerOptionsInstance.GetDefaultPagerOptions(), 
					filteredTable);

				//Get a break down of backup statuses.
				#region breakdown of statuses

				String SQL =
					@"	SELECT
										status,
										COUNT(*) AS count,
										exceptionCount
									FROM
										solmezaHistory kh
											INNER JOIN
										solmezaAgentSettings kas
											ON kh.agentGuid = kas.agentGuid
											AND kas.installState = 'Installed'
									WHERE
										kh.agentGuid IN (SELECT agentGuid FROM " + filteredTable + @")
											AND
										( endTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE())
											OR
										  timeoutTime >= DATEADD(MINUTE, -1 * @timeFilter, GETUTCDATE()) )
									GROUP BY status, exceptionCount
								";

				// Time filter in minutes, taken from the timeValue/timeScale request values or
				// from the logged-in admin's stored settings.
				DataTable dt = SQLClientExecute.FillOperation(SQL, new SQLParams { { "timeFilter", SolmezaAdminSettings.GetTimeFilterFromRequest() } });

				Hashtable results = new Hashtable();

				int completedWithExceptionsCount = 0;

				foreach (DataRow row in dt.Rows)
				{
					String thisStatus = Convert.ToString(row["status"]);

					// Status values not listed in StatusTypes match no entry and are left out of
					// the chart.
					foreach (Status.StatusType statusType in Status.StatusTypes)
					{
						if (thisStatus == statusType.DBEntry)
						{
							if (Convert.ToInt32(row["exceptionCount"]) > 0 &&
								thisStatus == Status.Success.DBEntry)
							{
								completedWithExceptionsCount += Convert.ToInt32(row["count"]);
							}
							else
							{
								// Keys are translated display names. A missing Hashtable key
								// returns null, and Convert.ToInt32 turns null into 0, so the
								// first row starts from zero.
								results[statusType.DisplayName()] = Convert.ToInt32(results[statusType.DisplayName()]) + Convert.ToInt32(row["count"]);
							}
						}
					}

				}

				results["CompletedWithExceptions"] = completedWithExceptionsCount;


				m_dataLabels.Add(Status.Success.DisplayName());
				m_dataColors.Add(Status.Success.PieColor);

				if (results.ContainsKey(Status.Success.DisplayName()))
				{
					m_dataCounts.Add(Convert.ToString(results[Status.Success.DisplayName()]));
				}
				else
				{
					m_dataCounts.Add("0");
				}

				m_dataLabels.Add(Xlate.Translate("Completed with Exceptions"));
				m_dataColors.Add(PridavexColors.K_YELLOW);

				if (results.ContainsKey("CompletedWithExceptions"))
				{
					m_dataCounts.Add(Convert.ToString(results["CompletedWithExceptions"]));
				}
				else
				{
					m_dataCounts.Add("0");
				}

				m_dataLabels.Add(Status.Skipped.DisplayName());
				m_dataColors.Add(Status.Skipped.PieColor);

				// The Skipped slice shows Skipped and Failed added together. For example, Skipped
				// 2 and Failed 3 gives "5"; with only one present its value is used; with neither
				// the count is "0".
				if (results.ContainsKey(Status.Skipped.DisplayName()) &&
					results.ContainsKey(Status.Failed.DisplayName()))
				{
					int sum = Convert.ToInt32(results[Status.Skipped.DisplayName()]) + Convert.ToInt32(results[Status.Failed.DisplayName()]);
					m_dataCounts.Add(Convert.ToString(sum));
				}
				else if (results.ContainsKey(Status.Skipped.DisplayName()) &&
					!results.ContainsKey(Status.Failed.DisplayName()))
				{
					m_dataCounts.Add(Convert.ToString(results[Status.Skipped.DisplayName()]));
				}
				else if (!results.ContainsKey(Status.Skipped.DisplayName()) &&
					results.ContainsKey(Status.Failed.DisplayName()))
				{
					m_dataCounts.Add(Convert.ToString(results[Status.Failed.DisplayName()]));
				}
				else
				{
					m_dataCounts.Add("0");
				}
				#endregion


				//Get number of in progress jobs
				SQL =
					@"	SELECT
								COUNT(*) AS count
							FROM
								solmezaProgress
							WHERE
								startTime != lastUpdated
									AND
								agentGuid IN (SELECT agentGuid FROM " + filteredTable + @")
						";

				// Counts progress rows whose lastUpdated differs from startTime for the filtered
				// agents; this count is not limited by the time filter.
				int numJobsInProgress = SQLClientExecute.ScalarOperation<int>(SQL);

				m_dataLabels.Add(m_inProgressLabel);
				m_dataColors.Add(PridavexColors.K_ORANGE);
				m_dataCounts.Add(Convert.ToString(numJobsInProgress));


				// Get number of agents without a scheduled backup
				String specialTypes = String.Join(",", new String[] { String.Format("'{0}'", "Manual Online Backup"), String.Format("'{0}'", "Recurring Online Backup") });
				// specialTypes expands to 'Manual Online Backup','Recurring Online Backup'. An
				// installed agent counts as unscheduled when it has no event row with either
				// description and a non-null nextRunTime.
				SQL =
					@"	SELECT
								COUNT(kas.agentGuid) AS count
							FROM
								" + filteredTable + @" ft
								INNER JOIN solmezaAgentSettings kas
									ON kas.agentGuid = ft.agentGuid
									AND kas.installState = 'Installed'
								WHERE
									kas.agentGuid NOT IN
										(SELECT agentGuid from Hermes.vScriptEventStatusRN vs
											WHERE vs.rowDesc IN (" + specialTypes + @")
											AND vs.nextRunTime IS NOT NULL)
						";

				int numUnscheduledAgents = SQLClientExecute.ScalarOperation<int>(SQL);
				m_dataLabels.Add(m_unscheduledLabel);
				m_dataColors.Add(PridavexColors.K_BLUE);
				m_dataCounts.Add(Convert.ToString(numUnscheduledAgents));
			}

			catch (SQLClientExecuteException e)
			{
				// Both catch blocks wrap the error in LoadPieDataError with the same message.
				throw new LoadPieDataError("LoadPieData() Failed", e);
			}

			catch (Exception e)
			{
				throw new LoadPieDataError("LoadPieData() Failed", e);
			}
			finally
			{
				// filteredTable is assigned before the try, so the drop always has a name, whether
				// the queries succeeded or threw.
				VSAInteropWrapper.VSAInteropFactory.FilteredTableGeneratorInstance.DropTable(filteredTable);
			}
		}
		#endregion LoadPieData

		#endregion

		#region Getters / Setters
		protected override String ImagePrefix
		{
			get { return "solmeza-status"; }
		}

		public override String[] DataColors
		{
			// This getter and the two below read lists that LoadPieData creates, so LoadPieData
			// must run before they are called.
			get { return m_dataColors.ToArray(); }
		}

		public override String[] DataLabels
		{
			get { return m_dataLabels.ToArray(); }
		}

		public override String[] DataCounts
		{
			get { return m_dataCounts.ToArray(); }
		}

		public override String ChartLabel
		{
			get { return Xlate.Translate("Backup Status"); }
		}

		public override Boolean ExplodeAll
		{
			get { return true; }
		}

		public override Int32 ExplodeBy
		{
			get { return 15; }
		}

		public override Int32 PieRadius
		{
			get { return 70; }
		}

		public override Int32 ImageWidth
		{
			get { return 550; }
		}

		public override Int32 LegendWidth
		{
			get { return 240; }
		}

		public override String LegendLabelFormat
		{
			// {label} and {value} are filled in per slice, and the value is shown in a smaller
			// Arial font after the label.
			get { return "{label}  <*font=arial.ttf*><*size=8*>({value})"; }
		}

		public override Int32 LabelFontColor
		{
			get { return 0; }
		}

		public override String LabelLayout
		{
			get { return "side"; }
		}

		public override Int32 LabelFontSize
		{
			get { return 8; }
		}

		public override Int32 LabelPosition
		{
			get { return 15; }
		}

		public override String LabelFont
		{
			get { return DefaultNormalFont; }
		}

		#endregion
	}
}
