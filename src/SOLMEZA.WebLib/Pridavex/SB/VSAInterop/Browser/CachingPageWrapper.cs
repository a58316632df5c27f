/*
 * Serves the concatenation of files supplied by a subclass, each followed by a newline. Before
 * rendering, it installs an ETagger built from each file's modification date plus any extra date
 * providers the subclass adds.
 */
using System;

namespace Pridavex.SB.VSAInterop.Browser
{
    public abstract class CachingPageWrapper : System.Web.UI.Page
    {
        string[] m_wrappedFiles;

        public CachingPageWrapper()
        {
            PreInit += (sender, e) =>
                {
                    // WrappedFiles is read once here in PreInit, so Page_Load writes the same list
                    // the ETag was computed from.
                    m_wrappedFiles = WrappedFiles;
                    var etagDateProviders = new System.Collections.Generic.List<ETagger.DateProvider>();
                    foreach (var f in m_wrappedFiles)
                        etagDateProviders.Add(ETagger.FileModifiedDateProvider(f));
                    etagDateProviders.AddRange(AdditionalETagDateProviders);
                    new ETagger(etagDateProviders.ToArray()).InstallOn(this);
                };
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Files are written in array order with "\n" after each, including the last.
            foreach (var f in m_wrappedFiles)
            {
                Response.WriteFile(f);
                Response.Write("\n");
            }
        }

        public abstract string[] WrappedFiles
        {
            get;
        }

        public virtual ETagger.DateProvider[] AdditionalETagDateProviders
        {
            // The default adds no extra providers, so the ETag depends only on the wrapped files.
            get { return new ETagger.DateProvider[0]; }
        }
    }
}
