/*
 * Builds the ConclusionOfExpertiseControlOut reply for documents received by S_002_001_06. It
 * copies requestID, documentID, delete and the control body into a new root. This class returns
 * false for the base's ValidateXsd flag and uses the inherited GetResponseContent.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_002_001
{
    public class S_002_001_07 : StandardOutService
    {
        public override string SupplierServiceName { get { return "S_002_001_06"; } }
        protected override bool ValidateXsd { get { return false; } }

        public S_002_001_07 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_002_001_07> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s", "http://issk.ugd.mos.ru/MGE/ConclusionOfExpertiseControlIn/v1.0");

            var doc = XDocument.Parse(content);
            // If the element is missing, these nodes are null, and that is handled further down.
            var conclusions = doc.XPathSelectElement("/s:ConclusionOfExpertiseControlIn/s:ConclusionOfExpertiseControl", nsm)?.Nodes();
            string delete = doc.XPathSelectElement("/s:ConclusionOfExpertiseControlIn/s:delete", nsm)?.Value;

            XNamespace msNamespace = @"http://issk.ugd.mos.ru/MGE/ConclusionOfExpertiseControlOut/v1.0";
            var result = new XElement(msNamespace + "ConclusionOfExpertiseControlOut", new XAttribute(XNamespace.Xmlns + "out", msNamespace.ToString()),
                new XElement(msNamespace + "requestID", document.ConfirmUID));

            // documentID comes from the Document filled by S_002_001_06, not from the XML. Empty
            // values are skipped.
            if (!string.IsNullOrEmpty(document.OuterDocumentID))
            {
                result.Add(new XElement(msNamespace + "documentID", document.OuterDocumentID));
            }

            if (!string.IsNullOrEmpty(delete))
            {
                result.Add(new XElement(msNamespace + "delete", delete));
            }

            // Unlike S_002_001_02, the body element is left out entirely when there are no child
            // nodes.
            if (conclusions != null && conclusions.Any())
            {
                result.Add(new XElement(msNamespace + "ConclusionOfExpertiseControl", conclusions));
            }

            return result.ToString();
        }
    }
}
