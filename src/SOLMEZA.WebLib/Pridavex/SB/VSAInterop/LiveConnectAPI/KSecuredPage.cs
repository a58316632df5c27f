/*
 * Base class for ASP.NET pages that must pass a permission check before they render. Subclasses
 * supply the tab and function names and ids. Page_Init checks the current VSA session against
 * them; the access call ends the response when the user is refused. Admin history is recorded
 * afterwards. The logged-in admin and the JS manager are built on first use and cached for the
 * life of the page instance, and the version and culture properties query their sources on every
 * read.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Pridavex.SB.VSAInterop.Browser;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Security;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.KServer;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    public abstract class KSecuredPage : System.Web.UI.Page
    {
        protected abstract String TabName { get; }
        protected abstract String FunctionName { get; }
        protected abstract Security.FunctionAccess.TabId TabId { get; }
        protected abstract Security.FunctionAccess.FunctionId FunctionId { get; }

        /// <summary>
        /// Created on first read of JSManager, so pages that never use it never allocate one.
        /// </summary>
        private JSManager m_jsManager;
        // Useful to force IE to never cache the page
        public readonly int CacheBuster = new Random().Next();
        protected JSManager JSManager
        {
            get
            {
                if (m_jsManager == null)
                {
                    m_jsManager = new JSManager();
                }
                return m_jsManager;
            }
        }
        protected int VSAVersion
        {
            get { return KServer.VSAVersion.GetVSAVersionAsInt(); }
        }
        protected int VSAHelpVersion
        {
            get { return KServer.VSAVersion.GetVSAHelpVersionAsInt(); }
        }
        protected string LanguageName
        {
            get { return Utility.Globalization.Xlate.GetVSALanguageName(); }
        }
        protected string CultureInfoName
        {
            get { return Utility.Globalization.Xlate.GetSpecificCultureInfo().Name; }
        }
        protected int VSASessionId
        {
            get { return VSASession.GetSessionId(); }
        }
        protected void WriteEventLogEntry(string message)
        {
        }
        protected virtual bool LogAdminHistory
        {
            get { return true; }
        }
        /// <summary>
        /// Filled on first read of LoggedInAdmin. LoggedOnLocally and RemoteVSAUserLoggedIn both go
        /// through it, so after the first call they reuse the same lookup.
        /// </summary>
        protected AdminInfo m_loggedInAdmin;
        protected AdminInfo LoggedInAdmin
        {
            get
            {
                if (m_loggedInAdmin == null)
                {
                    m_loggedInAdmin = AdminInfo.GetLoggedInAdminInfo();
                }
                return m_loggedInAdmin;
            }
        }
        protected bool LoggedOnLocally
        {
            get { return (LoggedInAdmin.AdminType == AdminInfo.AccountType.LocalVSAUserLogin); }
        }
        protected bool RemoteVSAUserLoggedIn
        {
            get { return (LoggedInAdmin.AdminType == AdminInfo.AccountType.RemoteVSAUserLogin); }
        }

        protected virtual void Page_Init(object sender, EventArgs e)
        {
            // Odd case: some legacy pages in the KLC webapp exist outside functions.  Either treat them as if they're always available, or specifically
            // add them to ODBC.
            if (FunctionId < 0)
            {
                // A negative FunctionId marks a page with no function, so only tab access is
                // checked.
                FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASessionId, TabId);
            }
            else
            {
                // Zero and positive ids are checked against the tab and the function together.
                FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASessionId, TabId, FunctionId);
            }
            // Disable pages from showing up in admin history if their not setup correctly.  The above *should* also affect this.
            if (LogAdminHistory)
            {
                String func = FunctionName;
                // A FunctionId of 0 fails this test, so a page with id 0 passes the function check
                // above but never reaches admin history. A negative id or an empty FunctionName is
                // skipped as well.
                if (!String.IsNullOrEmpty(func) && FunctionId > 0)
                {
                    AdminHistory.AddEntry(TabName, FunctionName, (long)FunctionId);
                }
            }
        }

    };
}
