namespace Pridavex.SB.VSAInterop.Scheduler
{
    /// <summary>
    /// A Hermes endpoint task to schedule: the endpoint it runs, the description (rowDesc) the schedule
    /// is known by, and its "name=value;..." data.
    /// </summary>
    public class EndpointSchedulerData
    {
        /// <summary>
        /// The three values are passed unchanged to the SchedulerHelpers scheduling calls.
        /// </summary>
        public string Endpoint { get; set; }

        public string Description { get; set; }

        public string Data { get; set; }
    }
}
