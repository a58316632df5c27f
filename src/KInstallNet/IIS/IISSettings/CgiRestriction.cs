/*
 * Holds one CGI restriction entry: a full path built once from a root and a relative path, whether
 * the entry is allowed, a description and a group id. All properties can still be set afterwards.
 */
namespace KInstallNet.IIS.IISSettings
{
    class CgiRestriction
    {
        private string fullPath;
        private bool allowed;
        private string description;
        private string groupId;

        internal CgiRestriction(string rootDir, string relativePath, bool allowed, string description, string groupId)
        {
            // Path.Combine returns relativePath unchanged when it is already rooted, so rootDir is
            // then ignored.
            FullPath = System.IO.Path.Combine(rootDir, relativePath);
            Allowed = allowed;
            Description = description;
            GroupId = groupId;
        }

        public string FullPath
        {
            get { return fullPath; }
            set { fullPath = value; }
        }
        public bool Allowed
        {
            get { return allowed; }
            set { allowed = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        public string GroupId
        {
            get { return groupId; }
            set { groupId = value; }
        }
    }
}
