namespace Pridavex.Commons.Utility.ConnectionString
{
    /// <summary>
    /// The same connection string as Pridavex.Utility.ConnectionString.ConnectionFactory, under the name the VSA commons use.
    /// </summary>
    public static class ConnectionFactory
    {
        /// <summary>
        /// Both accessors forward to Pridavex.Utility's factory, so setting either name changes the
        /// value seen through both.
        /// </summary>
        public static string ConnectionString
        {
            get { return Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString; }
            set { Pridavex.Utility.ConnectionString.ConnectionFactory.ConnectionString = value; }
        }
    }
}
