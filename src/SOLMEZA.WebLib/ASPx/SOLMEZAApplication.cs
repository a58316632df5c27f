namespace SOLMEZA.WebLib.ASPx
{
	using System;
    using System.Web;

    using SOLMEZA.WebLib;
    using SOLMEZA.WebLib.Object;

    using Valtania.Diagnostics;
    using Valtania.MessageExchange;

    using Pridavex.SB.VSAInterop.Security;
    using Pridavex.SB.VSAInterop.Admin;
    using Pridavex.SB.VSAInterop.LiveConnectAPI;
    using Pridavex.SB.VSAInterop.Log;
    using Pridavex.SB.VSAInterop.Utilities;
    using Pridavex.SB.VSAInterop.Web;

    using Pridavex.PLS.Authority;

    using Pridavex.Utility.Globalization;

    /// <summary>
    /// Validates the session before .aspx pages run and extends its expiry after they run.
    /// </summary>
    public class SOLMEZAApplication : HttpApplication
    {
        public SOLMEZAApplication()
        {
            PreRequestHandlerExecute += new EventHandler(SOLMEZAApplication_PreRequestHandlerExecute);
            PostRequestHandlerExecute += new EventHandler(SOLMEZAApplication_PostRequestHandlerExecute);
        }

        // determine whether a particular page requires a session
        internal bool PageRequiresSession(string filePath)
        {
            // disable session for the js-test pages and sb.js.aspx
            if (filePath.Contains("js-test") || filePath.EndsWith("sb.js.aspx"))
            {
                return false;
            }

            return true;
        }

        // this occurs before the pages executes
        internal void SOLMEZAApplication_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            // don't validate if the current context is null
            if (HttpContextProvider.Context == null)
            {
                return;
            }

            // get the http request from the context
            System.Web.HttpRequestBase currentRequest = HttpContextProvider.Context.Request;

            // don't validate if the request or filepath is null
            if (currentRequest == null || currentRequest.FilePath == null)
            {
                return;
            }

            // only validate pages
            if (currentRequest.FilePath.EndsWith(".aspx") && this.PageRequiresSession(currentRequest.FilePath))
            {
                // Only .aspx pages that need a session are validated; other requests pass through
                // untouched.
                Pridavex.Utility.Session.SessionValidator.ValidateHttpRequest(null);
            }
        }

        // this occurs after the pages executes
        internal void SOLMEZAApplication_PostRequestHandlerExecute(object sender, EventArgs e)
        {
            // don't validate if the current context is null
            if (HttpContextProvider.Context == null)
            {
                return;
            }

            // get the http request from the context
            System.Web.HttpRequestBase currentRequest = HttpContextProvider.Context.Request;

            // don't validate if the request or filepath is null
            if (currentRequest == null || currentRequest.FilePath == null)
            {
                return;
            }

            // Expiry is extended for every .aspx page, even those exempt from validation above.
            if (currentRequest.FilePath.EndsWith(".aspx"))
            {
                Pridavex.Utility.Session.SessionValidator.UpdateSessionExpiration();
            }
        }
    }

    /// <summary>
    /// Base for the online backup pages: puts them under the online backup tab and leaves them out
    /// of admin history logging.
    /// </summary>
    public abstract class SOLMEZAPage : KSecuredPage
    {
        public SOLMEZAPage()
        {
        }

        protected override bool LogAdminHistory
        {
            get
            {
                return false;
            }
        }

        protected override FunctionAccess.TabId TabId
        {
            get
            {
                return FunctionAccess.TabId.v_pridavex_online_backup;
            }
        }

        protected override string TabName
        {
            get
            {
                // The tab name is translated on each access.
                return Xlate.Translate("Online Backup");
            }
        }
    }
}
