using System.Web;
using System.Web.SessionState;

namespace Pridavex.SB.VSAInterop.LiveConnectAPI
{
    /// <summary>
    /// Base of the handlers that use the ASP.NET session (e.g. the agent scope cache of AgentGuidAccess).
    /// </summary>
    public abstract class SessionAwareHandlerBase : IHttpHandler, IRequiresSessionState
    {
        public abstract void ProcessRequest(HttpContext context);

        /// <summary>
        /// False means each request gets a new handler, so subclasses can keep per-request state in
        /// fields.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
