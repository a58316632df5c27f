using System;
using System.IO;
using System.Web.Hosting;

namespace Pridavex.SB.VSAInterop.KServer
{
    /// <summary>
    /// Physical folders of the KServer's web site; found with or without a request.
    /// </summary>
    public static class KServerPath
    {
        /// <summary>
        /// The site's ManagedFiles\VSAHiddenFiles folder (outside a hosted site: under the application's base folder)
        /// </summary>
        public static string VSAHiddenFilesPath
        {
            get
            {
                return HostingEnvironment.IsHosted
                    ? HostingEnvironment.MapPath("/ManagedFiles/VSAHiddenFiles")
                    : Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagedFiles"), "VSAHiddenFiles");
            }
        }
    }
}
