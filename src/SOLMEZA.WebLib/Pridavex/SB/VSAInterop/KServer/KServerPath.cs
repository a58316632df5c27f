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
                // (MapPath gives null off a request: the event receiver runs its handlers on a pool thread)
                string root = HostingEnvironment.IsHosted ? HostingEnvironment.ApplicationPhysicalPath : AppDomain.CurrentDomain.BaseDirectory;
                // Only builds the path; the folder is neither checked for nor created.
                return Path.Combine(Path.Combine(root, "ManagedFiles"), "VSAHiddenFiles");
            }
        }
    }
}
