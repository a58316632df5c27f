namespace Pridavex.Utility.Scheduler
{
    /// <summary>
    /// Values of SchedulerRecurrence.RecurrenceType (orgCalendarSchedule.recurrenceType).
    /// </summary>
    public static class SchedulerRecurrenceTypes
    {
        /// <summary>
        /// The one recurrence type named here; its text is upper case.
        /// </summary>
        public const string ONCE = "ONCE";
    }
}
