using System.Web;
using Newtonsoft.Json;
using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Security;

namespace Pridavex.SB.VSAInterop.MachineList
{
	/// <summary>
	/// Handles a request to operate on the selected machines of the machine list
	/// (selAllFlag / exceptList): runs each operator the derived class makes, and answers true iff all succeeded.
	/// </summary>
	public abstract class MachineListOperatorHandler : IHttpHandler
	{
		protected abstract MachineListOperator[] MakeOperators( bool selectAll, string exceptList, HttpContextBase context );

		protected abstract FunctionAccess.TabId TabId { get; }

		protected abstract FunctionAccess.FunctionId FunctionId { get; }

		public void ProcessRequest( HttpContext context )
		{
			// The access check runs before any operator is built or run.
			FunctionAccess.EndCurrentResponseIfUserCannotAccess( VSASession.GetSessionId(), TabId, FunctionId );

			HttpContextBase contextBase = new HttpContextWrapper( context );
			bool result = true;
			foreach (MachineListOperator op in MakeOperators( MachineListOperator.GetSelectAllFromContext( contextBase ), MachineListOperator.GetExceptionListFromContext( contextBase ), contextBase ))
			{
				// Every operator runs even after one fails. Any false makes the whole answer
				// false.
				result = op.Operate() ? result : false;
			}

			// The body is the bare JSON literal true or false.
			context.Response.ContentType = "application/json";
			context.Response.Write( JsonConvert.SerializeObject( result ) );
		}

		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
