using System.Web;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Security;

namespace Pridavex.SB.VSAInterop.MachineList
{
    /// <summary>
    /// Handles requests for the machine list.
    /// </summary>
    public abstract class MachineListHandler : IHttpHandler
    {
        /// <summary>
        /// Derived class should override to specify the function this handler corresponds to.
        /// Used for authorization of the request.
        /// </summary>
        protected abstract FunctionAccess.TabId TabId { get; }

        /// <summary>
        /// Derived class should override to specify the function this handler corresponds to.
        /// Used for authorization of the request.
        /// </summary>
        protected abstract FunctionAccess.FunctionId FunctionId { get; }

        /// <summary>
        /// Derived class should override to supply the listing data. It should be configured
        /// to point to the request's filter table.
        /// </summary>
        protected abstract MachineListing Listing { get; }

        public void ProcessRequest(HttpContext context)
        {
            // Authorization runs before LoadParameters, so no derived setup happens for a user
            // without access to this tab and function.
            FunctionAccess.EndCurrentResponseIfUserCannotAccess(VSASession.GetSessionId(), TabId, FunctionId);

            LoadParameters(context);

            context.Response.ContentType = @"text/plain";
            // The comparison ignores case. A missing parameter gives null, which never equals
            // "true", so the full machine list is the default output.
            if (string.Compare(context.Request["outputHeadersOnly"], @"true", true) == 0)
            {
                context.Response.Write(Listing.GetPagerJson());
            }
            else
            {
                context.Response.Write(Listing.GetMachineListJson());
            }

            // The response is flushed before SaveSettings, so the client gets its data even if
            // saving settings takes time.
            context.Response.Flush();

            SaveSettings(context);
        }

        /// <summary>
        /// Loads options from the request.
        /// By default, does nothing. Derived classes can override to perform custom setup.
        /// </summary>
        protected virtual void LoadParameters(HttpContext context)
        {
        }

        /// <summary>
        /// Saves settings, if necessary. It is called at the end of processing a request.
        /// By default, does nothing. Derived classes can override to perform custom cleanup.
        /// </summary>
        protected virtual void SaveSettings(HttpContext context)
        {
        }

        /// <summary>
        /// Returns false, so ASP.NET never shares one handler instance across requests.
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
