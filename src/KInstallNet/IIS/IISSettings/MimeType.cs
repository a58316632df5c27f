/*
 * Pairs a file extension with the MIME type served for it. Both values are stored as given, with
 * no checks, and can be replaced through the properties.
 */
namespace KInstallNet.IIS.IISSettings
{
    class MimeType
    {
        private string fileExtension;
        private string mimeTypeValue;

        internal MimeType(string fileExtension, string mimeTypeValue)
        {
            FileExtension = fileExtension;
            MimeTypeValue = mimeTypeValue;
        }

        public string FileExtension
        {
            get { return fileExtension; }
            set { fileExtension = value; }
        }
        public string MimeTypeValue
        {
            get { return mimeTypeValue; }
            set { mimeTypeValue = value; }
        }
    }
}
