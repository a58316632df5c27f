/*
 * Reads LangId, Name and Id from a user object through reflection, so no compile-time reference to
 * its type is needed. Each value is fetched once and then cached in a field for the wrapper's
 * lifetime. Without a user object, Name and Id fall back to database queries keyed by the numeric
 * sessionId cookie of the current HTTP request, and LangId falls back to 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

using Pridavex.Utility;

internal class UserWrapper
{
    /// <summary>
    /// This may be null; in that case every property takes its fallback path.
    /// </summary>
    private object m_concreteUser;
    private int? m_langId;
    private string m_name;
    private int? m_id;
    private string m_sessionId;

    public UserWrapper(object concreteUser)
    {
        m_concreteUser = concreteUser;
    }

    public int LangId
    {
        get
        {
            if (!m_langId.HasValue)
            {
                if (m_concreteUser != null)
                {
                    // Reads the public instance property by name. An exception raised here is not
                    // caught, unlike in the setter.
                    m_langId = (int?)m_concreteUser.GetType().InvokeMember("LangId",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, m_concreteUser, null);
                    // A null LangId is cached as 0, so later reads skip the reflection call.
                    if (!m_langId.HasValue)
                    {
                        m_langId = 0;
                    }
                }
                else
                {
                    m_langId = 0;
                }
            }
            return m_langId.Value;
        }
        set
        {
            // The cache is updated first, so the getter returns the new value even if setting it
            // on the user object fails.
            m_langId = value;
            if (m_concreteUser != null)
            {
                try
                {
                    m_concreteUser.GetType().InvokeMember("LangId",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty, null, m_concreteUser, new object[] { value });
                }
                catch (Exception)
                {
                    // Ignore exceptions setting property
                }
            }
        }
    }

    public string Name
    {
        get
        {
            if (m_name == null)
            {
                if (m_concreteUser != null)
                {
                    // If the property returns null, m_name stays null and the next read calls it
                    // again.
                    m_name = (string)m_concreteUser.GetType().InvokeMember("Name",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, m_concreteUser, null);
                }
                else
                {
                    if (SessionId != null)
                    {
                        Dictionary<string, object> parameters = new Dictionary<string, object>();
                        parameters["sessionId"] = SessionId;
                        string sqlQuery = "SELECT adminName FROM administrators WHERE sessionId = @sessionId";
                        // The session id is sent as a query parameter. A null result is handled
                        // just below.
                        m_name = DBGateway.ExecuteScalarString(sqlQuery, parameters);
                    }
                    if (m_name == null)
                    {
                        // Used when there is no valid session cookie or no matching row. The value
                        // is cached like a real name.
                        m_name = "*System*";
                    }
                }
            }
            return m_name;
        }
    }

    public int Id
    {
        get
        {
            if (!m_id.HasValue)
            {
                if (m_concreteUser != null)
                {
                    // The cast to int fails if the property returns null.
                    m_id = (int)m_concreteUser.GetType().InvokeMember("Id",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, m_concreteUser, null);
                }
                else if (SessionId != null)
                {
                    // This replicates the code in the HermesWebService that looks up the admin ID when the cookie is validated,
                    // so the same data is returned.
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters["sessionId"] = SessionId;
                    string sqlQuery = " SELECT TOP 1 adminIdTab.adminId \tFROM adminIdTab INNER JOIN administrators ON \tadminIdTab.adminName = administrators.adminName \tWHERE (administrators.sessionId = @sessionId)";
                    // The result is cached, so this query runs at most once per wrapper.
                    m_id = DBGateway.ExecuteScalarInt32(sqlQuery, parameters);
                }
                else
                {
                    // Used when there is neither a user object nor a valid session cookie.
                    m_id = 0;
                }
            }
            return m_id.Value;
        }
    }

    public string SessionId
    {
        get
        {
            // A missing cookie is not cached, so every call checks the request again until a valid
            // value is found.
            if (String.IsNullOrEmpty(m_sessionId))
            {
                if ((HttpContext.Current != null) && (HttpContext.Current.Request != null))
                {
                    HttpCookie cookie = HttpContext.Current.Request.Cookies["sessionId"];
                    int id;
                    // Only values that parse as an int are accepted. A cookie of "abc" leaves
                    // SessionId null, which makes Name "*System*" and Id 0.
                    if ((cookie != null) && (cookie.Value != null) && int.TryParse(cookie.Value, out id))
                    {
                        m_sessionId = cookie.Value;
                    }
                }
            }
            return m_sessionId;
        }
    }
}
