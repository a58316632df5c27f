/*
 * Wraps one XML file, loading it the first time XmlDoc, GetXmlValue or Nav is used, and answers
 * XPath lookups against the cached document. FileName must be set before that first access.
 * Changing it afterwards does not reload anything, because the loaded document is kept.
 */
using System.Xml;
using System.Xml.XPath;

namespace KInstallNet.Common
{
    public class XMLHelper
    {
        private string _fileName = string.Empty;
        private XmlDocument _xmlDoc = null;
        private XPathNavigator _nav = null;

        public XMLHelper() { }

        public XMLHelper( string fileName )
        {
            FileName = fileName;
        }

        public string GetXmlValue(string xPath)
        {
            XmlElement root = XmlDoc.DocumentElement;
            XmlNodeList nodeList = root.SelectNodes(xPath);
            if( nodeList.Count > 0 )
                return nodeList[0].Value;

            return string.Empty;
            
        }
        

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public XmlDocument XmlDoc
        {
            get {
                if (_xmlDoc == null)
                {
                    _xmlDoc = new XmlDocument();
                    // With no resolver, external resources such as DTDs or external entities
                    // referenced by the file are not fetched.
                    _xmlDoc.XmlResolver = null;
                    _xmlDoc.Load(FileName);
                }

                return _xmlDoc; 
            }
        }

        /// <summary>
        /// Created from the cached document on first read. The setter lets a caller replace it, and
        /// a null assignment makes the next read create a fresh one.
        /// </summary>
        public XPathNavigator Nav
        {
            get
            {
                if (_nav == null)
                {
                    _nav = XmlDoc.CreateNavigator();
                }

                return _nav;
            }
            set { _nav = value; }
        }
    }
}
