/*
 * Base HTTP handler whose subclasses put their work in DoProcessRequest. Any exception it throws
 * becomes a JSON error response: the handler's own ErrorReporters are tried first, and
 * JsonErrorReport.DefaultTranslators supply a report when none of them match.
 */
using System;
using System.Web;
using Newtonsoft.Json;

namespace Valtania.Net
{
    public abstract class JsonErrorReportingHandler : IHttpHandler
    {
        protected abstract void DoProcessRequest(HttpContextBase context);
        public          abstract bool IsReusable { get; }

        public JsonErrorReport.Reporters ErrorReporters { get; private set; }

        public JsonErrorReportingHandler()
        {
            // Starts empty, so until entries are added every exception goes to the default chain.
            ErrorReporters = new JsonErrorReport.Reporters();
        }

        public void ProcessRequest(HttpContext context)
        {
            ProcessRequest(new HttpContextWrapper(context));
        }

        public void ProcessRequest(HttpContextBase context)
        {
            try
            {
                DoProcessRequest(context);
            }
            catch (Exception e)
            {
                JsonErrorReport er =
                      ErrorReporters.ReportForException(e)
                   ?? JsonErrorReport.DefaultTranslators.ReportForException(e);

                context.Response.StatusCode = er.StatusCode;
                // With no description, the HTTP status line carries the message instead.
                context.Response.StatusDescription = er.StatusDescription ?? er.Message;
                context.Response.Write(JsonConvert.SerializeObject(er));
            }
        }
    }
}
