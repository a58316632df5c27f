/*
 * Loads one recurrence row from orgCalendarSchedule for an agent, keyed either by script id or by
 * a trimmed row description, and renders it as a translated label. Both constructors set the key
 * fields first and then call LoadSchedulerRecurrenceData. That method appends the matching
 * predicate and fills the properties from the first row. The query's ISNULL defaults replace null
 * columns. GetSchedulerRecurrenceLabel branches on RecurrenceType and passes each fixed English
 * fragment through Xlate.Translate or Xlate.Format. Callers can change the public properties
 * before asking for a label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Pridavex.Utility.Globalization;

namespace Pridavex.Utility.Scheduler
{
	public class SchedulerRecurrence
	{
		private string m_agentGuid;
		/// <summary>
		/// A value of 0 tells LoadSchedulerRecurrenceData to filter by rowDesc instead of scriptId.
		/// </summary>
		private long m_scriptId;
		private string m_rowDescValue;
		/// <summary>
		/// Stays null when no row is found; no label branch then matches, so the label is an empty
		/// string.
		/// </summary>
		private string m_recurrenceType;
		private int m_recurringSecondsInterval;
		private int m_recurringMinutesInterval;
		private decimal m_recurringHoursInterval;
		private int m_recurringDaysInterval;
		private int m_recurringWeeksInterval;
		private bool m_sundayFlag;
		private bool m_mondayFlag;
		private bool m_tuesdayFlag;
		private bool m_wednesdayFlag;
		private bool m_thursdayFlag;
		private bool m_fridayFlag;
		private bool m_saturdayFlag;
		private int m_recurringMonthsInterval;
		/// <summary>
		/// The string fields start as "" so they are non-null even when no row loads; the label's
		/// comparisons then just fall through.
		/// </summary>
		private string m_monthlyIntervalType = "";
		private int m_monthDay;
		private string m_monthlySpecificOccurrence = "";
		private string m_monthlySpecificDay = "";
		private string m_yearlyIntervalType = "";
		private string m_yearlySpecificMonth = "";
		private int m_yearDay;
		private string m_yearlySpecificOccurrence = "";
		private string m_yearlySpecificDay = "";
		private string m_yearlySpecificMonth2 = "";

		/// <summary>
		/// The key fields must be set before LoadSchedulerRecurrenceData runs, because the query is
		/// built from them.
		/// </summary>
		public SchedulerRecurrence(string agentGuid, long scriptId )
		{
            m_agentGuid = agentGuid;
			m_scriptId = scriptId;
			m_rowDescValue = null;
			LoadSchedulerRecurrenceData();
		}

		/// <summary>
		/// Setting the script id to 0 forces the rowDesc lookup. A null rowDescValue throws on
		/// Trim; trimming makes " Backup " match a stored "Backup".
		/// </summary>
		public SchedulerRecurrence(string agentGuid, string rowDescValue)
		{
            m_agentGuid = agentGuid;
			m_scriptId = 0;
			m_rowDescValue = rowDescValue.Trim();
			LoadSchedulerRecurrenceData();
		}

		/// <summary>
		/// These properties are plain wrappers over the fields. After construction they hold the
		/// loaded row, or the defaults if no row matched.
		/// </summary>
		public string RecurrenceType
		{
			get { return m_recurrenceType; }
			set { m_recurrenceType = value; }
		}

		public int RecurringSecondsInterval
		{
			get { return m_recurringSecondsInterval; }
			set { m_recurringSecondsInterval = value; }
		}

		public int RecurringMinutesInterval
		{
			get { return m_recurringMinutesInterval; }
			set { m_recurringMinutesInterval = value; }
		}

		public decimal RecurringHoursInterval
		{
			get { return m_recurringHoursInterval; }
			set { m_recurringHoursInterval = value; }
		}

		public int RecurringDaysInterval
		{
			get { return m_recurringDaysInterval; }
			set { m_recurringDaysInterval = value; }
		}

		public int RecurringWeeksInterval
		{
			get { return m_recurringWeeksInterval; }
			set { m_recurringWeeksInterval = value; }
		}

		public bool SundayFlag
		{
			get { return m_sundayFlag; }
			set { m_sundayFlag = value; }
		}

		public bool MondayFlag
		{
			get { return m_mondayFlag; }
			set { m_mondayFlag = value; }
		}

		public bool TuesdayFlag
		{
			get { return m_tuesdayFlag; }
			set { m_tuesdayFlag = value; }
		}

		public bool WednesdayFlag
		{
			get { return m_wednesdayFlag; }
			set { m_wednesdayFlag = value; }
		}

		public bool ThursdayFlag
		{
			get { return m_thursdayFlag; }
			set { m_thursdayFlag = value; }
		}

		public bool FridayFlag
		{
			get { return m_fridayFlag; }
			set { m_fridayFlag = value; }
		}

		public bool SaturdayFlag
		{
			get { return m_saturdayFlag; }
			set { m_saturdayFlag = value; }
		}

		public int RecurringMonthsInterval
		{
			get { return m_recurringMonthsInterval; }
			set { m_recurringMonthsInterval = value; }
		}

		public string MonthlyIntervalType
		{
			get { return m_monthlyIntervalType; }
			set { m_monthlyIntervalType = value; }
		}

		public int MonthDay
		{
			get { return m_monthDay; }
			set { m_monthDay = value; }
		}

		public string MonthlySpecificOccurrence
		{
			get { return m_monthlySpecificOccurrence; }
			set { m_monthlySpecificOccurrence = value; }
		}

		public string MonthlySpecificDay
		{
			get { return m_monthlySpecificDay; }
			set { m_monthlySpecificDay = value; }
		}

		public string YearlyIntervalType
		{
			get { return m_yearlyIntervalType; }
			set { m_yearlyIntervalType = value; }
		}

		public string YearlySpecificMonth
		{
			get { return m_yearlySpecificMonth; }
			set { m_yearlySpecificMonth = value; }
		}

		public int YearDay
		{
			get { return m_yearDay; }
			set { m_yearDay = value; }
		}

		public string YearlySpecificOccurrence
		{
			get { return m_yearlySpecificOccurrence; }
			set { m_yearlySpecificOccurrence = value; }
		}

		public string YearlySpecificDay
		{
			get { return m_yearlySpecificDay; }
			set { m_yearlySpecificDay = value; }
		}

		public string YearlySpecificMonth2
		{
			get { return m_yearlySpecificMonth2; }
			set { m_yearlySpecificMonth2 = value; }
		}

		private void LoadSchedulerRecurrenceData()
		{
			// ISNULL supplies a default for every column, so the Convert calls below never see
			// DBNull. Missing values read as ONCE, intervals of 1, flags of 'N', interval types
			// '0' and '1', occurrence FIRST and day DAY.
			string recurrenceQuery =
				@"	SELECT
						ISNULL(recurrenceType,'ONCE') AS recurrenceType,
						ISNULL(recurringSecondsInterval,1) AS recurringSecondsInterval,
						ISNULL(recurringMinutesInterval,1) AS recurringMinutesInterval,
						ISNULL(recurringHoursInterval,1) AS recurringHoursInterval, 
						ISNULL(recurringDaysInterval,1) AS recurringDaysInterval,
						ISNULL(recurringWeeksInterval,1) AS recurringWeeksInterval, 
						ISNULL(sundayFlag,'N') AS sundayFlag,
						ISNULL(mondayFlag,'N') AS mondayFlag,
						ISNULL(tuesdayFlag,'N') AS tuesdayFlag, 
						ISNULL(wednesdayFlag,'N') AS wednesdayFlag,
						ISNULL(thursdayFlag,'N') AS thursdayFlag,
						ISNULL(fridayFlag,'N') AS fridayFlag, 
						ISNULL(saturdayFlag,'N') AS saturdayFlag,
						ISNULL(recurringMonthsInterval,1) AS recurringMonthsInterval, 
						ISNULL(monthlyIntervalType,'0') AS monthlyIntervalType,
						ISNULL(monthDay,'0') AS monthDay,
						ISNULL(monthlySpecificOccurrence,'FIRST') AS monthlySpecificOccurrence,
						ISNULL(monthlySpecificDay,'DAY') AS monthlySpecificDay, 
						ISNULL(yearlyIntervalType,'1') AS yearlyIntervalType,
						ISNULL(yearlySpecificMonth,'1') AS yearlySpecificMonth, 
						ISNULL(yearDay,1) AS yearDay,
						ISNULL(yearlySpecificOccurrence,'FIRST') AS yearlySpecificOccurrence, 
						ISNULL(yearlySpecificDay,'DAY') AS yearlySpecificDay,
						ISNULL(yearlySpecificMonth2,'1') AS yearlySpecificMonth2 
					FROM orgCalendarSchedule
					WHERE
						agentGuid = @agentGuid
							AND
					";

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["agentGuid"] = m_agentGuid;

			// The base query ends in "AND", so exactly one predicate must be appended. A script id
			// of 0 picks rowDesc, and anything else picks scriptId.
			if ( m_scriptId == 0 )
			{
				recurrenceQuery += " rowDesc = @rowDesc";
				dictionary["rowDesc"] = m_rowDescValue;
			}
			else
			{
				recurrenceQuery += " scriptId = @scriptId";
				dictionary["scriptId"] = m_scriptId;
			}

			using( DataTable recurrenceDataTable = DBGateway.ExecuteStatementForDataTable(recurrenceQuery, dictionary) )
			{
				// Only the first matching row is used. With no row, every property keeps its field
				// initializer.
				if( recurrenceDataTable.Rows.Count > 0 )
				{
					DataRow recurrenceRow = recurrenceDataTable.Rows[0];
					this.RecurrenceType = Convert.ToString(recurrenceRow["recurrenceType"]);
					this.RecurringSecondsInterval = Convert.ToInt32(recurrenceRow["recurringSecondsInterval"]);
					this.RecurringMinutesInterval = Convert.ToInt32(recurrenceRow["recurringMinutesInterval"]);
					this.RecurringHoursInterval = Convert.ToDecimal(recurrenceRow["recurringHoursInterval"]);
					this.RecurringDaysInterval = Convert.ToInt32(recurrenceRow["recurringDaysInterval"]);
					this.RecurringWeeksInterval = Convert.ToInt32(recurrenceRow["recurringWeeksInterval"]);
					// A flag is set only by an exact "Y"; any other value, including the 'N'
					// default, means false.
					this.SundayFlag = (Convert.ToString(recurrenceRow["sundayFlag"]) == "Y");
					this.MondayFlag = (Convert.ToString(recurrenceRow["mondayFlag"]) == "Y");
					this.TuesdayFlag = (Convert.ToString(recurrenceRow["tuesdayFlag"]) == "Y");
					this.WednesdayFlag = (Convert.ToString(recurrenceRow["wednesdayFlag"]) == "Y");
					this.ThursdayFlag = (Convert.ToString(recurrenceRow["thursdayFlag"]) == "Y");
					this.FridayFlag = (Convert.ToString(recurrenceRow["fridayFlag"]) == "Y");
					this.SaturdayFlag = (Convert.ToString(recurrenceRow["saturdayFlag"]) == "Y");
					this.RecurringMonthsInterval = Convert.ToInt32(recurrenceRow["recurringMonthsInterval"]);
					this.MonthlyIntervalType = Convert.ToString(recurrenceRow["monthlyIntervalType"]);
					this.MonthDay = Convert.ToInt32(recurrenceRow["monthDay"]);
					this.MonthlySpecificOccurrence = Convert.ToString(recurrenceRow["monthlySpecificOccurrence"]);
					this.MonthlySpecificDay = Convert.ToString(recurrenceRow["monthlySpecificDay"]);
					this.YearlyIntervalType = Convert.ToString(recurrenceRow["yearlyIntervalType"]);
					this.YearlySpecificMonth = Convert.ToString(recurrenceRow["yearlySpecificMonth"]);
					this.YearDay = Convert.ToInt32(recurrenceRow["yearDay"]);
					this.YearlySpecificOccurrence = Convert.ToString(recurrenceRow["yearlySpecificOccurrence"]);
					this.YearlySpecificDay = Convert.ToString(recurrenceRow["yearlySpecificDay"]);
					this.YearlySpecificMonth2 = Convert.ToString(recurrenceRow["yearlySpecificMonth2"]);
				}
			}			
		}

		/// <summary>
		/// Builds a label from RecurrenceType and the matching interval fields. A type that matches
		/// no branch, including null, yields "". Each English phrase is a translation key, so
		/// editing its wording changes which translation is looked up.
		/// </summary>
		public string GetSchedulerRecurrenceLabel()
		{
			string result = "";
			if (this.RecurrenceType == "ONCE")
			{
				// A one-time schedule gets the HTML non-breaking-space entity instead of an empty
				// string.
				result = "&nbsp;";

			}
			else if (this.RecurrenceType == "SECONDS")
			{
				// An interval of exactly 1 uses a fixed singular key; any other value goes through
				// the plural format key.
				if (this.RecurringSecondsInterval == 1)
				{
					result = Xlate.Translate("1 Second");
				}
				else
				{
					result = Xlate.Format("{0} Seconds", this.RecurringSecondsInterval);
				}
			}
			else if (this.RecurrenceType == "MINUTES")
			{
				if (this.RecurringMinutesInterval == 1)
				{
					result = Xlate.Translate("1 Minute");
				}
				else
				{
					result = Xlate.Format("{0} Minutes", this.RecurringMinutesInterval);
				}
			}
			else if (this.RecurrenceType == "HOURLY")
			{
				if (this.RecurringHoursInterval == 1)
				{
					result = Xlate.Translate("1 Hour");
				}
				else
				{
					// Whole-number decimals print without decimals. For example, 2.0 casts to 2
					// and compares equal, giving "2 Hours"; 1.5 casts to 1, so it takes the
					// "#.###" pattern and gives "1.5 Hours".
					if ((int)this.RecurringHoursInterval == this.RecurringHoursInterval)
					{
						result = Xlate.Format("{0} Hours", (int)this.RecurringHoursInterval);
					}
					else
					{
						result = Xlate.Format("{0:#.###} Hours", this.RecurringHoursInterval);
					}
				}
			}
			else if (this.RecurrenceType == "DAILY")
			{
				if (this.RecurringDaysInterval == 1)
				{
					result = Xlate.Translate("1 Day");
				}
				else
				{
					result = Xlate.Format("{0} Days", this.RecurringDaysInterval);
				}
			}
			else if (this.RecurrenceType == "WEEKLY")
			{
				if (this.RecurringWeeksInterval == 1)
				{
					result = Xlate.Translate("1 Week");
				}
				else
				{
					result = Xlate.Format("{0} Weeks", this.RecurringWeeksInterval);
				}

				// Days are collected in Sunday-to-Saturday order, whatever order the flags were
				// set in.
				List<string> daysOfWeek = new List<string>();

				if (SundayFlag)
				{
					daysOfWeek.Add(Xlate.Translate("Sunday"));
				}

				if (MondayFlag)
				{
					daysOfWeek.Add(Xlate.Translate("Monday"));
				}
				if (TuesdayFlag)
				{
					daysOfWeek.Add(Xlate.Translate("Tuesday"));
				}

				if (WednesdayFlag)
				{
					daysOfWeek.Add(Xlate.Translate("Wednesday"));
				}

				if (ThursdayFlag)
				{
					daysOfWeek.Add(Xlate.Translate("Thursday"));
				}

				if (FridayFlag)
				{
					daysOfWeek.Add(Xlate.Translate("Friday"));
				}

				if (SaturdayFlag)
				{
					daysOfWeek.Add(Xlate.Translate("Saturday"));
				}
				// Appends " on " and the comma-joined days. For example, a 2-week interval with
				// Monday and Friday gives "2 Weeks on Monday, Friday". With no flags set, the
				// label ends in "on" followed by a space.
				result += " " + Xlate.Format("on", new object[] { }) + " " + String.Join(", ", daysOfWeek.ToArray());
			}
			else if (this.RecurrenceType == "MONTHLY")
			{
				// A monthly label always starts with the month interval plus a space; the day part
				// depends on MonthlyIntervalType.
				StringBuilder sb = new StringBuilder();
				if (this.RecurringMonthsInterval == 1)
				{
					sb.Append(Xlate.Translate("1 Month"));

				}
				else
				{
					sb.Append(Xlate.Format("{0} Months", this.RecurringMonthsInterval));
				}
				sb.Append(" ");
				// Type "0" names a day number. Type "1" combines an occurrence with a day kind.
				// Any other value leaves only the interval and the trailing space.
				if (this.MonthlyIntervalType == "0")
				{
					sb.Append(Xlate.Format("on day {0} of the month" ,this.MonthDay ));
				}
				else if (this.MonthlyIntervalType == "1")
				{
					// An unrecognized occurrence appends nothing, but the separating space below
					// is still added.
					if (this.MonthlySpecificOccurrence == "FIRST")
					{
						sb.Append(Xlate.Translate("on the first"));
					}
					else if (this.MonthlySpecificOccurrence == "SECOND")
					{
						sb.Append(Xlate.Translate("on the second"));
					}
					else if (this.MonthlySpecificOccurrence == "THIRD")
					{
						sb.Append(Xlate.Translate("on the third"));
					}
					else if (this.MonthlySpecificOccurrence == "FOURTH")
					{
						sb.Append(Xlate.Translate("on the fourth"));
					}
					else if (this.MonthlySpecificOccurrence == "LAST")
					{
						sb.Append(Xlate.Translate("on the last"));
					}
					sb.Append(" ");
					// For example, occurrence LAST with day WEEKDAY gives "on the last weekday".
					// An unknown day value leaves the label ending in a space.
					if (this.MonthlySpecificDay == "DAY")
					{
						sb.Append(Xlate.Translate("day"));
					}
					else if (this.MonthlySpecificDay == "WEEKDAY")
					{
						sb.Append(Xlate.Translate("weekday"));
					}
					else if (this.MonthlySpecificDay == "WEEKEND_DAY")
					{
						sb.Append(Xlate.Translate("weekend day"));
					}
					else if (this.MonthlySpecificDay == "SUNDAY")
					{
						sb.Append(Xlate.Translate("Sunday"));
					}
					else if (this.MonthlySpecificDay == "MONDAY")
					{
						sb.Append(Xlate.Translate("Monday"));
					}
					else if (this.MonthlySpecificDay == "TUESDAY")
					{
						sb.Append(Xlate.Translate("Tuesday"));
					}
					else if (this.MonthlySpecificDay == "WEDNESDAY")
					{
						sb.Append(Xlate.Translate("Wednesday"));
					}
					else if (this.MonthlySpecificDay == "THURSDAY")
					{
						sb.Append(Xlate.Translate("Thursday"));
					}
					else if (this.MonthlySpecificDay == "FRIDAY")
					{
						sb.Append(Xlate.Translate("Friday"));
					}
					else if (this.MonthlySpecificDay == "SATURDAY")
					{
						sb.Append(Xlate.Translate("Saturday"));
					}
				}
				result = sb.ToString();
			}
			else if (this.RecurrenceType == "YEARLY")
			{
				// Yearly labels carry no interval count. Type "0" gives a fixed month and day,
				// type "1" gives an occurrence within a month, and any other type gives "".
				StringBuilder sb = new StringBuilder();
				if (this.YearlyIntervalType == "0")
				{
					// Months are stored as the strings "1" to "12". For example, month "3" with
					// YearDay 15 gives "Every March 15". A month outside that range appends
					// nothing.
					if (this.YearlySpecificMonth == "1")
					{
						sb.Append(Xlate.Format("Every January {0}", this.YearDay ));
					}
					else if (this.YearlySpecificMonth == "2")
					{
						sb.Append(Xlate.Format("Every February {0}", this.YearDay));
					}
							 
					else if (this.YearlySpecificMonth == "3")
					{
						sb.Append(Xlate.Format("Every March {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "4")
					{
						sb.Append(Xlate.Format("Every April {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "5")
					{
						sb.Append(Xlate.Format("Every May {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "6")
					{
						sb.Append(Xlate.Format("Every June {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "7")
					{
						sb.Append(Xlate.Format("Every July {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "8")
					{
						sb.Append(Xlate.Format("Every August {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "9")
					{
						sb.Append(Xlate.Format("Every September {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "10")
					{
						sb.Append(Xlate.Format("Every October {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "11")
					{
						sb.Append(Xlate.Format("Every November {0}", this.YearDay));
					}
					else if (this.YearlySpecificMonth == "12")
					{
						sb.Append(Xlate.Format("Every December {0}", this.YearDay));
					}
				}
				else if (this.YearlyIntervalType == "1")
				{
					// This branch reuses the monthly occurrence and day-kind keys, then appends a
					// month phrase from YearlySpecificMonth2.
					if (this.YearlySpecificOccurrence == "FIRST")
					{
						sb.Append(Xlate.Translate("on the first"));
					}
					else if (this.YearlySpecificOccurrence == "SECOND")
					{
						sb.Append(Xlate.Translate("on the second"));
					}
					else if (this.YearlySpecificOccurrence == "THIRD")
					{
						sb.Append(Xlate.Translate("on the third"));
					}
					else if (this.YearlySpecificOccurrence == "FOURTH")
					{
						sb.Append(Xlate.Translate("on the fourth"));
					}
					else if (this.YearlySpecificOccurrence == "LAST")
					{
						sb.Append(Xlate.Translate("on the last"));
					}
					sb.Append(" ");

					if (this.YearlySpecificDay == "DAY")
					{
						sb.Append(Xlate.Translate("day"));
					}
					else if (this.YearlySpecificDay == "WEEKDAY")
					{
						sb.Append(Xlate.Translate("weekday"));
					}
					else if (this.YearlySpecificDay == "WEEKEND_DAY")
					{
						sb.Append(Xlate.Translate("weekend day"));
					}
					else if (this.YearlySpecificDay == "SUNDAY")
					{
						sb.Append(Xlate.Translate("Sunday"));
					}
					else if (this.YearlySpecificDay == "MONDAY")
					{
						sb.Append(Xlate.Translate("Monday"));
					}
					else if (this.YearlySpecificDay == "TUESDAY")
					{
						sb.Append(Xlate.Translate("Tuesday"));
					}
					else if (this.YearlySpecificDay == "WEDNESDAY")
					{
						sb.Append(Xlate.Translate("Wednesday"));
					}
					else if (this.YearlySpecificDay == "THURSDAY")
					{
						sb.Append(Xlate.Translate("Thursday"));
					}
					else if (this.YearlySpecificDay == "FRIDAY")
					{
						sb.Append(Xlate.Translate("Friday"));
					}
					else if (this.YearlySpecificDay == "SATURDAY")
					{
						sb.Append(Xlate.Translate("Saturday"));
					}

					// The month keys begin with a space because nothing is appended after the day
					// kind. For example, SECOND, TUESDAY and "6" give "on the second Tuesday of
					// June".
					if (this.YearlySpecificMonth2 == "1")
					{
						sb.Append(Xlate.Translate(" of January"));
					}
					else if (this.YearlySpecificMonth2 == "2")
					{
						sb.Append(Xlate.Translate(" of February"));
					}
					else if (this.YearlySpecificMonth2 == "3")
					{
						sb.Append(Xlate.Translate(" of March"));
					}
					else if (this.YearlySpecificMonth2 == "4")
					{
						sb.Append(Xlate.Translate(" of April"));
					}
					else if (this.YearlySpecificMonth2 == "5")
					{
						sb.Append(Xlate.Translate(" of May"));
					}
					else if (this.YearlySpecificMonth2 == "6")
					{
						sb.Append(Xlate.Translate(" of June"));
					}
					else if (this.YearlySpecificMonth2 == "7")
					{
						sb.Append(Xlate.Translate(" of July"));
					}
					else if (this.YearlySpecificMonth2 == "8")
					{
						sb.Append(Xlate.Translate(" of August"));
					}
					else if (this.YearlySpecificMonth2 == "9")
					{
						sb.Append(Xlate.Translate(" of September"));
					}
					else if (this.YearlySpecificMonth2 == "10")
					{
						sb.Append(Xlate.Translate(" of October"));
					}
					else if (this.YearlySpecificMonth2 == "11")
					{
						sb.Append(Xlate.Translate(" of November"));
					}
					else if (this.YearlySpecificMonth2 == "12")
					{
						sb.Append(Xlate.Translate(" of December"));
					}
				}
				// Becomes "" when neither yearly interval type matched.
				result = sb.ToString();
			}
			return result;
		}
	}
}
