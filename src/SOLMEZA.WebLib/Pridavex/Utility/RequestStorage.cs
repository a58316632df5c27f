using System;
using System.Collections;
using System.Web;

namespace Pridavex.Utility
{
    /// <summary>
    /// Items kept for the current request: HttpContext.Items under ASP.NET; with no HttpContext
    /// (e.g. in the monitor service) the items of the current thread.
    /// </summary>
    public static class RequestStorage
    {
        [ThreadStatic]
        private static Hashtable s_threadItems;

        private static IDictionary Items
        {
            get
            {
                HttpContext context = HttpContext.Current;
                if (context != null)
                {
                    return context.Items;
                }
                // ThreadStatic fields start out null on each thread, so every thread builds its
                // own table on first use.
                if (s_threadItems == null)
                {
                    s_threadItems = new Hashtable();
                }
                return s_threadItems;
            }
        }

        public static object GetItem(string key)
        {
            // A key that was never set reads as null.
            return Items[key];
        }

        public static void SetItem(string key, object value)
        {
            Items[key] = value;
        }
    }
}
