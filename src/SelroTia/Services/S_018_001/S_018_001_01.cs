/*
 * Inbound service for conclusions-information packages. It fills the Document record with the
 * package identifier, document number and document date. It can also strip xsi:schemaLocation from
 * the package root. Both overrides parse the content themselves and locate the root by the
 * ConclusionsInformationIn name in the In namespace.
 */
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelroTia.Services.S_018_001
{
    /// <summary>
    /// Входящий сервис предоставления информации о полученных юридическими 
    /// лицами технических условиях, заключениях, разрешениях согласующих 
    /// организаций
    /// </summary>
    public class S_018_001_01 : StandardInService
    {
        /// <summary>
        /// This is the namespace of the package wrapper, while the elements under documentData use
        /// the second namespace.
        /// </summary>
        private readonly XNamespace docIn = "http://integration-bus.example/MGGT/ConclusionsInformationIn/v1.0";
        private readonly XNamespace doc = "http://integration-bus.example/MGGT/ConclusionsInformation/v1.0";

        public S_018_001_01(IBusClient bus,
            IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_018_001_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s1", docIn.NamespaceName);
            nsManager.AddNamespace("s2", doc.NamespaceName);

            var x = XDocument.Parse(content);

            document.OuterDocumentID = x.XPathSelectElement("/s1:ConclusionsInformationIn/s1:documentID", nsManager)?.Value;
            // Number and date both come from documentData/document. A missing element leaves the
            // number null and the date untouched.
            document.OuterDocumentNumber = x.XPathSelectElement("/s1:ConclusionsInformationIn/s1:documentData/s2:document/s2:no", nsManager)?.Value;

            var rawDocumentDate = x.XPathSelectElement("/s1:ConclusionsInformationIn/s1:documentData/s2:document/s2:date", nsManager)?.Value;
            if (rawDocumentDate != null)
            {
                // Parsing uses invariant culture with AdjustToUniversal, so a value with an offset
                // is converted to UTC. Text that can't be parsed throws FormatException out of
                // this method.
                document.OuterDateTime = DateTime.Parse(rawDocumentDate,
                      DateTimeFormatInfo.InvariantInfo,
                      DateTimeStyles.AdjustToUniversal);
            }

            return document;
        }

        protected override void CorrectMessage(ServiceRequest msg)
        {
            var document = XDocument.Parse(msg.Content);
            // Only a root with this exact name and namespace matches. Otherwise the content is
            // left as received.
            var root = document.Element(docIn + "ConclusionsInformationIn");

            if (root != null)
            {
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
                root.Attribute(xsi + "schemaLocation")?.Remove();
                // The content becomes the root element's text alone, so anything outside the root,
                // such as a leading comment, is dropped.
                msg.Content = root.ToString();
            }
        }

    }
}
