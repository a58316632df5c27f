/*
 * Wraps a session object and reads its PartitionId by reflection, caching the value and defaulting
 * to 1 when there is no session object. InitializeSessionFromId separately loads the model
 * assembly, once per process, and invokes a static method on the session type with the given admin
 * id, discarding any failure.
 */
using System;
using System.Reflection;
using System.IO;

using Pridavex.Utility;

internal class VSASessionWrapper
{
    private object m_concreteSession;
    private decimal? m_partitionId;
    /// <summary>
    /// This flag is separate from VSAContextWrapper's, so each class makes its own single load
    /// attempt.
    /// </summary>
    private static bool s_attemptedToLoadPridavexModel = false;
    private static readonly object s_loadLock = new object();
    private static Assembly s_pridavexModelSession;

    public VSASessionWrapper(object concreteSession)
    {
        m_concreteSession = concreteSession;
    }

    public decimal PartitionId
    {
        get
        {
            if (!m_partitionId.HasValue)
            {
                if (m_concreteSession != null)
                {
                    m_partitionId = (decimal?)m_concreteSession.GetType().InvokeMember("PartitionId",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, m_concreteSession, null);
                }
                else
                {
                    // Partition 1 is the value used when no session object was supplied.
                    m_partitionId = new decimal(1);
                }
            }

            return m_partitionId.Value;
        }
    }

    public static void InitializeSessionFromId(int adminId)
    {
        try
        {
            lock (s_loadLock)
            {
                if (!s_attemptedToLoadPridavexModel)
                {
                    s_attemptedToLoadPridavexModel = true;
                    string executingAssemblyLocation = Assembly.GetExecutingAssembly().Location;
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(executingAssemblyLocation), "Pridavex.Model.dll")))
                    {
                        s_pridavexModelSession = Assembly.Load("Pridavex.Model");
                    }
                }
            }
            if (s_pridavexModelSession != null)
            {
                Type t = s_pridavexModelSession.GetType("Pridavex.Model.Session.VSASession");
                if (t != null)
                {
                    // The admin id is passed as the only argument. A missing type skips the call,
                    // and any exception is swallowed below, so the caller gets no indication of
                    // failure.
                    t.InvokeMember("InitializeSessionFromId", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null, null, new object[] { adminId });
                }
            }
        }
        catch (Exception)
        { 
        }
    }
}
