/*
 * Extracts tracking fields from an incoming ObjectAip message and adds them to the base document.
 * The raw XML is parsed again with XPath to take the document ID and the ObjectAipCode nested
 * under the document element. Each value stays null when its element is missing.
 */
namespace SelroTia.Services.S_004_002
{
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using SelroTia.Services.StandardInOut;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;
    using Dal.PostgreSQL;
    using Dal.PostgreSQL.Entity;
    using System;

    public class S_004_002_03 : StandardInService
    {
        public S_004_002_03(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_004_002_03> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            Document document = base.GetDocument(content);

            var nameTable = new NameTable();
            var namespaceManager = new XmlNamespaceManager(nameTable);
            // These prefixes exist only in this manager; they must map to the message's
            // namespaces, not copy the prefixes the message itself uses.
            namespaceManager.AddNamespace("s1", "http://registry.example/MGZ/ObjectAipIn/v2.0");
            namespaceManager.AddNamespace("s2", "http://tempuri.org/");

            XDocument xDocument = XDocument.Parse(content);
            document.OuterDocumentID = xDocument.XPathSelectElement("/s1:ObjectAipServiceIn/s1:documentID", namespaceManager)?.Value;
            document.OuterDocumentNumber = xDocument.XPathSelectElement("/s1:ObjectAipServiceIn/s1:document/s2:ObjectAipCode", namespaceManager)?.Value;
            // Local processing time, not a value read from the message.
            document.OuterDateTime = DateTime.Now;

            return document;
        }
    }
}
