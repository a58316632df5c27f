/*
 * Reads a request cookie's value through HttpContextProvider, returning the given default (null in
 * the one-argument overload) when there is no context, no request or no cookie with that name.
 */
using System.Web;

namespace Pridavex.SB.VSAInterop.Browser
{
    public class CookieManager
    {
        public static string GetCookieValue(string cookieName)
        {
            return GetCookieValue(cookieName, null);
        }

        public static string GetCookieValue(string cookieName, string defaultValue)
        {
            if (Web.HttpContextProvider.Context == null ||
                Web.HttpContextProvider.Context.Request == null)
            {
                return defaultValue;
            }

            HttpCookie cookie = Web.HttpContextProvider.Context.Request.Cookies[cookieName];
            if (cookie == null)
            {
                return defaultValue;
            }
            return cookie.Value;
        }
    }
}
