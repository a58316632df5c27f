/*
 * Reports whether /install/kaddon_kes.xml exists under the site root and keeps the answer in a
 * static field.
 */
using System.Web;
using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Admin;
using System.IO;

namespace Pridavex.SB.VSAInterop.Modules
{
	public class KESHelper
	{
	   private static bool? s_isInstalled = null;

		public static bool IsInstalled
		{
			get
			{
				if (! s_isInstalled.HasValue)
				{
					// Without an HTTP context it returns false without caching, so a later call
					// that has a context still checks the file.
					if(HttpContext.Current == null)
					{
						return false;
					}
					string moduleConfigFile = HttpContext.Current.Server.MapPath("/install/kaddon_kes.xml");
					s_isInstalled = File.Exists(moduleConfigFile);
				}

				return s_isInstalled.Value;
			}
		}
	}
}
