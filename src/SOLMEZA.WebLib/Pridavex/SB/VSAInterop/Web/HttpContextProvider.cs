using System.Web;

namespace Pridavex.SB.VSAInterop.Web
{
	public static class HttpContextProvider
	{
		/// <remarks>
		/// To be used when there is no HttpContext.  In this way, the code can call the still be called when 
		/// old non-testable code pulls things off the slightly old and busted HttpContext.Current directly
		/// and the new code uses HttpContextProvider.Context.  The new code will pass a mock HttpContextBase
		/// by doing so.
		/// </remarks>
		private static HttpContextBase m_httpContextBase = null;
		public static HttpContextBase Context
		{
			get
			{
				// A live request context always wins over the stored value, and each read builds a
				// new wrapper.
				if (HttpContext.Current != null)
				{
					return new HttpContextWrapper(HttpContext.Current);
				}
				return m_httpContextBase;
			}
			set
			{
				m_httpContextBase = value;
			}
		}
	}
}
