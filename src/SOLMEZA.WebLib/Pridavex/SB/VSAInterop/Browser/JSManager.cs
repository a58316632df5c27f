/*
 * Collects script tags and initialization snippets for a page, each exposed as a newline-joined
 * string. When constructed inside a web request, it looks for the shared sb.js.aspx script under
 * the new path, falls back to the old one, and includes whichever exists with the current language
 * as a query parameter. Repeated includes of the same raw path are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pridavex.SB.VSAInterop.Web;

namespace Pridavex.SB.VSAInterop.Browser
{
    public class JSManager
    {
        protected const string SB_JS_PATH_OLD = "inc/Pridavex.SB.ClientSideJavascript/sb.js.aspx";
        protected const string SB_JS_PATH_NEW = "js/Pridavex.SB.JS/sb/sb.js.aspx";

        private List<string> m_rawScriptIncludes;
        private List<string> m_scriptIncludes;
        private List<string> m_initializationCode;

        public JSManager()
        {
            m_scriptIncludes = new List<string>();
            m_rawScriptIncludes = new List<string>();
            m_initializationCode = new List<string>();

            if (HttpContextProvider.Context != null)
            {
                string[] currentPath = HttpContextProvider.Context.Server.MapPath(".").Split(Path.DirectorySeparatorChar);
                string[] applicationPath = HttpContextProvider.Context.Server.MapPath("~").Split(Path.DirectorySeparatorChar);
                // Only one path is added; the old path is tried only when the new file does not
                // exist.
                if (!AddSBJsFile(currentPath, applicationPath, SB_JS_PATH_NEW))
                {
                    AddSBJsFile(currentPath, applicationPath, SB_JS_PATH_OLD);
                }
            }
        }

        protected bool AddSBJsFile(string[] currentPath, string[] applicationPath, string relativePath)
        {
            string fullPath = "";
            //we are in some virtual directory, we need to add nesessary relative paths to find the root
            if (currentPath.Length > applicationPath.Length)
            {
                // One "../" is prepended per extra path segment; for example, if the current
                // directory splits into 5 segments and the application root into 3, relativePath
                // gains "../../".
                for (int i = 0; i < currentPath.Length - applicationPath.Length; i++)
                {
                    relativePath = "../" + relativePath;
                }
            }
            fullPath = HttpContextProvider.Context.Server.MapPath(relativePath);
            // The include is added only if the mapped file exists, which lets the constructor fall
            // through to the next candidate.
            if (File.Exists(fullPath))
            {
                AddScriptInclude(relativePath + "?lang=" + Pridavex.Utility.Globalization.Xlate.GetVSALanguageName(), true);
                return true;
            }
            return false;
        }

        public string ScriptIncludes
        {
            get 
            {
                return string.Join("\n", m_scriptIncludes.ToArray());
            }
        }

        public string InitializationCode { get { return string.Join("\n", m_initializationCode.ToArray()); } }

        public void AddScriptInclude(string pathToJSFile)
        {
            AddScriptInclude(pathToJSFile, false);
        }

        public void AddScriptInclude(string pathToJSFile, bool allowCaching)
        {
            // Duplicates are judged on the path as passed, before any suffix, so repeating a path
            // adds nothing even with a different allowCaching.
            if (m_rawScriptIncludes.Contains(pathToJSFile))
                return;
            m_rawScriptIncludes.Add(pathToJSFile);

            string src;
            // Without caching, a random number is appended as the query string, e.g.
            // "a.js?0.4182", so each render gets a new URL and the browser fetches again.
            if (allowCaching)
                src = pathToJSFile;
            else
                src = pathToJSFile + '?' + new Random().NextDouble().ToString();

            string script =
                string.Format("<script language='javascript' type='text/javascript' src='{0}'></script>", src);
            m_scriptIncludes.Add(script);
        }

        public void AddInitializationCode(string initializationCode)
        {
            m_initializationCode.Add(initializationCode);
        }
    }
}
