/*
 * Thin WebClient wrapper with virtual upload methods that a subclass can override. The string
 * overload encodes its data as UTF-8 and calls the byte overload, so an override of the byte
 * overload also changes string uploads.
 */
using System.Net;
using System.Text;

namespace Valtania.Net
{
    [CoverageExclude]
    public class WebClientWrapper
    {
        private WebClient m_realClient;

        public WebClientWrapper()
        {
            m_realClient = new WebClient();
            // A null proxy makes WebClient connect directly instead of through a proxy.
            m_realClient.Proxy = null;
        }

        public WebHeaderCollection Headers
        {
            get { return m_realClient.Headers; }
            set { m_realClient.Headers = value; }
        }

        public virtual byte[] UploadData( string address, string method, byte[] data )
        {
            return m_realClient.UploadData( address, method, data );
        }

        public virtual string UploadData( string address, string method, string data )
        {
            //
            // Default implementation encoding UTF8
            //
            var res = UploadData( address, method, Encoding.UTF8.GetBytes( data ) );
            // Null stays null, and an empty response becomes an empty string rather than being
            // decoded.
            return res == null ? null : res.Length == 0 ? string.Empty : Encoding.UTF8.GetString( res );
        }
    }
}
