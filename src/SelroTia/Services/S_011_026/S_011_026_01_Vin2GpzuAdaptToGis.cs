/*
 * Inbound adapter for GPZU_In packages that publishes under urn:publishData. It adds only the
 * outer document ID, read from documentID under the package root, to the base Document.
 */
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;

namespace SelroTia.Services.S_011_026
{
    /// <summary>
    /// Прием ВИНов из АИСУП в ВИС "План ГПЗУ"
    /// </summary>
    public class S_011_026_01 : StandardInService
    {
        #region Overrides of Service

        protected override string PublishRequestType
        {
            get => "urn:publishData";
        }

        #endregion

        public S_011_026_01(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_011_026_01> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        /// <inheritdoc />
        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", "http://integration.example/MKA/GPZU_In/v1.0");
            var xDoc = XDocument.Parse(content);
            // No number or date is read, so those outer fields stay as the base set them. A
            // missing documentID gives null.
            document.OuterDocumentID = xDoc.XPathSelectElement("/s:GPZU_In/s:documentID", namespaceManager)?.Value;
            return document;
        }
    }
}
