using System.Xml.Linq;

namespace Common
{
    public static class XmlExtensions
    {
        /// <summary>
        /// Sets default XML namespace for all elements in given XmlDocument
        /// </summary>
        /// <param name="xelem">Start element, all his child will be updated with new namespace if needed</param>
        /// <param name="xmlns">XML namespace</param>
        public static void SetDefaultXmlNamespace(this XElement xelem, XNamespace xmlns)
        {
            // Only elements with no namespace are renamed. Namespaced elements keep theirs, but
            // their children are still visited. Attributes are never changed.
            if (xelem.Name.NamespaceName == string.Empty)
            {
                xelem.Name = xmlns + xelem.Name.LocalName;
            }

            foreach (var el in xelem.Elements())
            {
                SetDefaultXmlNamespace(el, xmlns);
            }
        }
    }
}
