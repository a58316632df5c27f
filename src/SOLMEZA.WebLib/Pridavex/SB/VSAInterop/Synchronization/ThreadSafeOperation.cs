namespace Pridavex.SB.VSAInterop.Synchronization
{
    /// <summary>
    /// Runs operations one at a time (e.g. the saves of profiles and file selections: their rows and JSON files).
    /// </summary>
    public static class ThreadSafeOperation
    {
        public delegate void Operation();

        private static readonly object s_lock = new object();

        public static void Run(Operation op)
        {
            // A single process-wide lock, so unrelated operations also wait on each other. The
            // lock is re-entrant, so op may call Run again on the same thread.
            lock (s_lock)
            {
                op();
            }
        }
    }
}
