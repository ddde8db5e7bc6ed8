// Stands in for the Windows Runtime's Windows.Data.Xml.Dom.XmlDocument, over System.Xml.
using SysXml = System.Xml;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        // No resolver: a toast never needs outside entities or DTDs fetched.
        private readonly SysXml.XmlDocument _document = new SysXml.XmlDocument() { XmlResolver = null };

        /// <summary>
        /// Throws System.Xml.XmlException on malformed XML.
        /// </summary>
        public void LoadXml(string xml)
        {
            _document.LoadXml(xml);
        }

        public string GetXml()
        {
            return _document.OuterXml;
        }
    }
}
