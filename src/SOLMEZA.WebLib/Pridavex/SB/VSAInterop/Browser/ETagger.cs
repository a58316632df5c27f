using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Web.UI;
using Pridavex.SB.VSAInterop.Web;
using Pridavex.Utility;
using Pridavex.Utility.Globalization;

namespace Pridavex.SB.VSAInterop.Browser
{
    /// <summary>
    /// Responsible for emitting the HTTP headers that are used for caching control
    /// and installing the Init event handler for handling 304 content not modified
    /// responses
    /// </summary>
    public class ETagger
    {
        /// <summary>
        /// Delegate type that is used to provide the date associated
        /// with the content whose caching is controlled by an ETagger
        /// instance.
        /// </summary>
        /// <returns>
        /// The date that the content for which the DateProvider provides
        /// a value was last changed.
        /// </returns>
        public delegate DateTime DateProvider();

        /// <summary>
        /// Maintains a collection of DateProviders.   The DateProviderAggregator determines the aggregate
        /// date based off what the collected DateProviders provide.  The DateProviderAggregator's
        /// date is the latest modification date from all of the DateProviders.
        /// </summary>
        public class DateProviderAggregator
        {
            /// <summary>
            /// A collection of DateProviders that the DateProviderAggregator will compile together
            /// </summary>
            public List<DateProvider> All { get { return m_providers; } }

            private List<DateProvider> m_providers = new List<DateProvider>();

            static Converter<DateProvider, DateTime> ExecuteDateProvider =
                delegate(DateProvider p)
                {
                    return p.Invoke();
                };

            /// <summary>
            /// Instantiate a DateProviderAggregator using multiple DateProviders provided in an array
            /// </summary>
            /// <param name="providers">An array of DateProviders.</param>
            public DateProviderAggregator(params DateProvider[] providers)
            {
                m_providers.AddRange(providers);
            }

            /// <summary>
            /// Returns the date provided by the aggregation of DateProviders associated with the DateProviderAggregator instance
            /// </summary>
            /// <returns>
            /// A date value.  Out of all of the dates associated with its collected DateProviders, the highest or latest
            /// date will be used
            /// </returns>
            public DateTime GetDate()
            {
                // Every provider is invoked on each call, so dates are never cached. At least one
                // provider is needed; with none, dates[Count - 1] throws
                // ArgumentOutOfRangeException.
                List<DateTime> dates = m_providers.ConvertAll<DateTime>(ExecuteDateProvider);
                dates.Sort();
                // After the ascending sort the last entry is the latest date.
                return dates[dates.Count - 1];
            }
        }

        private DateProviderAggregator m_dateProviders;

        /// <summary>
        /// Accesses the collection of DateProviders associated with this ETagger instance
        /// </summary>
        public DateProviderAggregator DateProviders { get { return m_dateProviders;  } }

        /// <summary>
        /// Converts the path referencing a specific file or directory into an absolute path
        /// </summary>
        /// <param name="path">
        /// A path that references a file or directory.
        /// </param>
        /// <returns>
        /// If the path begins with ~/ or /, the absolute path of the appended file is returned.
        /// If the path begins with an absolute path the path is returned, otherwise the path is assumed to be relative
        /// to the executing ASPX or ASCX file (the control that is calling the ETagger instance)
        /// </returns>
        public static string CanonicalizePath(string path)
        {
            string retVal = path;
            // Paths starting with "~/" or "/" map through the server. A ':' as second character
            // marks a drive path, which is returned unchanged. Anything else, including any path
            // of two characters or fewer, resolves against the folder of the executing page.
            // Example: "Scripts/a.js" requested from ~/Dash/Page.aspx becomes the physical Dash
            // folder plus Scripts\a.js.
            if (path.StartsWith("~/") || path.StartsWith("/"))
            {
                retVal = HttpContextProvider.Context.Server.MapPath(path);
            }
            else if (path.Length <= 2 || path[1] != ':')
            {
                string dir = HttpContextProvider.Context.Request.AppRelativeCurrentExecutionFilePath;
                string dirPhysical = HttpContextProvider.Context.Server.MapPath(dir);
                string dirDirPhysical = Path.GetDirectoryName(dirPhysical);
                retVal = Path.Combine(dirDirPhysical, path);
            }
            return retVal;
        }

        /// <summary>
        /// Instantiates and returns a DateProvider that returns the date in which the provided file was changed on disk
        /// </summary>
        /// <param name="pathToFile">
        /// The path to a file.   This can be an absolute path, a relative path to the calling ASPX or ASCX container,
        /// or starting with ~/ or / to inidcate the file is within the application root
        /// </param>
        /// <returns>
        /// If the file exists, the LastWriteTimeUTC for the file is returned.
        /// 
        /// Otherwise, System.DateTime.MinValue is returned
        /// </returns>
        /// <example>
        /// 
        ///     <script runat="server">
        ///         
        ///         // The Page property provides a container object for the executing page
        ///         ETagger etagger = new ETagger(ETagger.FileModifiedDateProvider("Scripts/alert.js", "Scripts/dashboard.js.combined.js"),
        ///                                       ETagger.FileModifiedDateProvider("myfile.aspx.cs"));
        ///         etagger.InstallOn(Page);
        ///     </script>
        /// </example>
        public static ETagger.DateProvider FileModifiedDateProvider(params string[] pathToFiles)
        {
            var providers = new DateProviderAggregator();
            foreach (var pathRelativeToExecutingScript in pathToFiles)
            {
                // The path is canonicalised once, here, so a current HttpContext is needed when
                // the provider is created. The existence check runs each time it is invoked. A
                // missing file yields MinValue and so never outranks an existing one.
                string canonicalPath = CanonicalizePath(pathRelativeToExecutingScript);
                providers.All.Add(delegate()
                {
                    return File.Exists(canonicalPath) ? File.GetLastWriteTimeUtc(canonicalPath) : DateTime.MinValue;
                });
            }

            // The per-file providers fold into one that yields the latest of them. Invoking it
            // with no paths given throws, as GetDate requires a provider.
            return new DateProvider(providers.GetDate);
        }

        /// <summary>
        /// Instantiates and returns a DateProvider that returns the latest date that any _file_ in the specifieid
        /// directory or directories has been written.
        /// </summary>
        /// <param name="pathToDirs">
        /// A set of paths relative to the executing ASPX or ASCX container along with absolute paths
        /// or absolute paths referencing the application root with / and ~/
        /// </param>
        /// <returns>
        /// The latest date that any file in any of the specified directories has been changed
        /// </returns>
        public static ETagger.DateProvider DirectoryModifiedDateProvider(params string[] pathToDirs)
        {
            var providers = new DateProviderAggregator();

            foreach(var pathRelativeToExecutingScript in pathToDirs)
            {
                string path = pathRelativeToExecutingScript;

                DateTime GetDirectoryModifiedDate()
                {
                    DateTime retVal = DateTime.MinValue;
                    // Unlike the file provider, the path is canonicalised when the provider runs.
                    // A relative path therefore resolves against whichever page is executing at
                    // that time.
                    string canonicalPath = CanonicalizePath(path);

                    if (!Directory.Exists(canonicalPath))
                    {
                        return retVal;
                    }

                    DirectoryInfo info = new DirectoryInfo(canonicalPath);
                    // Only direct entries are read, with no recursion. A subdirectory counts by
                    // its own write time, and an empty directory yields MinValue.
                    foreach (FileSystemInfo fsInfo in info.GetFileSystemInfos())
                    {
                        DateTime fsLastModDate = fsInfo.LastWriteTimeUtc;
                        if (fsLastModDate > retVal)
                        {
                            retVal = fsLastModDate;
                        }
                    }
                    return retVal;
                }

                providers.All.Add(new DateProvider(GetDirectoryModifiedDate));
            }

            return new DateProvider(providers.GetDate);
        }

        /// <summary>
        /// Instantiates and returns a DateProvider that returns the latest date that the current page
        /// has been written
        /// </summary>
        public static ETagger.DateProvider PageModifiedDateProvider
        {
            get
            {
                // Resolved on each invocation from the executing page: its file plus the matching
                // ".cs" file. The app-relative "~/" path goes through Server.MapPath.
                return delegate()
                {
                    HttpRequestBase localRequest = HttpContextProvider.Context.Request;
                    string path = localRequest.AppRelativeCurrentExecutionFilePath;
                    return FileModifiedDateProvider(path, path + ".cs").Invoke();
                };
            }
        }

        /// <summary>
        /// Instantiates and returns a DateProvider that returns the most recent modified date of the _files_
        /// in the directories that correspond with the language packs that are specified
        /// </summary>
        /// <param name="languageCodes">
        /// Language codes that specify which language pack or packs are associated with the DateProvider
        /// </param>
        /// <returns>
        /// The latest date that any file in any directory associated with any of the specified language pack
        /// language codes has been changed
        /// </returns>
        public static ETagger.DateProvider LanguagePackDateProvider(params string[] languageCodes)
        {
            List<string> paths = new List<string>();
            foreach (var languageCode in languageCodes)
            {
                // Example: "en-us" becomes "/ManagedFiles/VSAHiddenFiles/Languages/EN-US". The
                // leading "/" makes it map from the application root.
                string path = "/ManagedFiles/VSAHiddenFiles/Languages/" + languageCode.ToUpperInvariant();
                paths.Add(path);
            }

            return DirectoryModifiedDateProvider(paths.ToArray());
        }

        /// <summary>
        /// Instantiates and returns a DateProvider that returns the date of the most recently modified _file_
        /// associated with the users current language pack setting.
        /// </summary>
        /// <returns>
        /// The latest date any file in any directory associated with the user's current langauge pack has
        /// been changed
        /// </returns>
        public static ETagger.DateProvider UserLanguagePackDateProvider()
        {
            return delegate()
            {
                // The language is read each time the provider runs, so the result follows the
                // current user's setting rather than the one at creation.
                string currentLanguageCode = Xlate.GetVSALanguageName();
                return LanguagePackDateProvider(currentLanguageCode).Invoke();
            };
        }

        /// <summary>
        /// Returns the latest modified date that any file in the collection of DateProviders associated with the
        /// ETagger instance exposing the date
        /// </summary>
        public DateTime Date
        {
            get
            {
                return DateProviders.GetDate().ToUniversalTime();
            }
        }

        /// <summary>
        /// The ETag for the content tagged by the associated ETagger instance
        /// </summary>
        public string ETag
        {
            get
            {
                // The "U" format uses the current culture and has one-second resolution. Writes
                // within the same second therefore give the same tag, and the tag text differs
                // between cultures.
                return String.Format("\"{0}\"", Date.ToString("U"));
            }
        }

        /// <summary>
        /// Instantiates a new instance of the ETagger class with an arbitrary number of DateProviders to
        /// track.   After instantiating the ETagger, the ETagger instance would need to be installed using
        /// the InstallOn method
        /// </summary>
        /// <param name="providers">An array of DateProviders</param>
        public ETagger(params DateProvider[] providers)
        {
            m_dateProviders = new DateProviderAggregator(providers);
        }

        /// <summary>
        /// Installs the data, emits the HTTP headers, and installs the event handler in response to the ASP.Net Init
        /// event for the underlying page that controls the associated content being cached.
        /// </summary>
        /// <param name="page">The page instance on top of which the ETagger would be operating</param>
        public void InstallOn(Page page)
        {
            // Each call adds the page's own files to the tracked dates. Only the latest date
            // counts, so adding them twice changes nothing.
            DateProviders.All.Add(PageModifiedDateProvider);

            page.Init += delegate(object o, EventArgs e)
            {
                // All providers run at Init on every request. The header is compared by exact
                // string equality, so only a single tag identical to this one matches.
                string etag = ETag;
                string ifNoneMatch = page.Request.Headers["If-None-Match"];
                if (ifNoneMatch != etag)
                {
                    // Reading ETag and Date here invokes the providers again. "R" is the RFC 1123
                    // form used for HTTP dates.
                    page.Response.AddHeader("ETag", ETag);
                    page.Response.AddHeader("Last-Modified", Date.ToString("R"));
                }
                else
                {
                    if (ifNoneMatch == etag)
                    {
                        // On a match the response is a 304, and ending it stops the page from
                        // rendering a body.
                        page.Response.StatusCode = 304;
                        page.Response.End();
                    }
                }
            };
        }
    }
}
