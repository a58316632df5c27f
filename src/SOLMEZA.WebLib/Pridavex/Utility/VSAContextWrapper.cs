/*
 * Exposes the current session and user without a compile-time reference to the model assembly. One
 * instance is kept per request in RequestStorage. Building it tries, once per process, to load
 * Pridavex.Model from beside this assembly and find its VSAContext type. Session and User read
 * that type's static properties by reflection on first use and wrap the results; a null result
 * still gets a wrapper, which then uses its fallbacks.
 */
using System;
using System.Reflection;
using System.Web;
using System.IO;

using Pridavex.Utility;

/// <summary>
/// Provides access to the VSA session without introducing a direct dependency
/// on the VSA assembly. This class can be compiled into other assemblies/projects
/// that are referenced by Pridavex.Model and related assemblies and can thereby avoid
/// circular references.
/// </summary>
internal class VSAContextWrapper
{
    /// <summary>
    /// This stays null when the assembly or type is unavailable, when loading throws, or when the
    /// request has no session state.
    /// </summary>
    private Type m_vsaContextType;
    private static Assembly s_pridavexModelSession;
    /// <summary>
    /// Set before the load attempt, so a missing or failing assembly is not retried for the rest of
    /// the process.
    /// </summary>
    private static bool s_attemptedToLoadPridavexModel = false;
    private static readonly object s_loadLock = new object();

    private VSASessionWrapper m_session;
    private UserWrapper m_user;

    public static VSASessionWrapper Session
    {
        get
        {
            return Instance.SessionImpl;
        }
    }

    public static UserWrapper User
    {
        get
        {
            return Instance.UserImpl;
        }
    }

    private static VSAContextWrapper Instance
    {
        get
        {
            // Storing the instance under this key means repeated calls in one request share the
            // same wrappers and their cached values.
            VSAContextWrapper instance = (VSAContextWrapper)RequestStorage.GetItem("VSAContextWrapper.s_instance");
            if (instance == null)
            {
                instance = new VSAContextWrapper();
                RequestStorage.SetItem("VSAContextWrapper.s_instance", instance);
            }
            return instance;
        }
    }

    private VSAContextWrapper()
    {
        InitializeViaReflection();
    }

    private void InitializeViaReflection()
    {
        // Inside an HTTP request without session state, the type stays null, so PartitionId
        // becomes 1 and Name and Id come from the cookie. Outside any HTTP request, loading still
        // goes ahead.
        if ((HttpContext.Current != null) && (HttpContext.Current.Session == null))
        {
            return;
        }

        try
        {
            lock (s_loadLock)
            {
                if (!s_attemptedToLoadPridavexModel)
                {
                    s_attemptedToLoadPridavexModel = true;
                    string executingAssemblyLocation = Assembly.GetExecutingAssembly().Location;
                    // Assembly.Load is only attempted when the DLL file sits in the same directory
                    // as the executing assembly.
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(executingAssemblyLocation), "Pridavex.Model.dll")))
                    {
                        s_pridavexModelSession = Assembly.Load("Pridavex.Model");
                    }
                }
            }
            // This is read outside the lock; within this class it is assigned only inside the
            // guarded block above.
            if (s_pridavexModelSession != null)
            {
                m_vsaContextType = s_pridavexModelSession.GetType("Pridavex.Model.Session.VSAContext");
            }
        }
        catch (Exception)
        {
        }
    }

    private VSASessionWrapper SessionImpl
    {
        get
        {
            if (m_session == null)
            {
                object concreteSessionObject = null;
                if (m_vsaContextType != null)
                {
                    // This is a static property, so the target object is null.
                    concreteSessionObject = m_vsaContextType.InvokeMember("Session",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty, null, null, null);
                }
                m_session = new VSASessionWrapper(concreteSessionObject);
            }
            return m_session;
        }
    }

    private UserWrapper UserImpl
    {
        get
        {
            if (m_user == null)
            {
                object concreteUserObject = null;
                if (m_vsaContextType != null)
                {
                    concreteUserObject = m_vsaContextType.InvokeMember("User",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty, null, null, null);
                }
                m_user = new UserWrapper(concreteUserObject);
            }
            return m_user;
        }
    }
}
