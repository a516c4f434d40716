/*
 * Builds the outbound answer to a GPZU request. It wraps the original request's identifiers and
 * document body in an infoWrapperOut element of the output namespace, and the requestID is the
 * record's ConfirmUID. The ID and number come from the Document record that GPZU_In_001 filled.
 * The date, delete flag and body are re-read from the raw request XML.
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

namespace SelroTia.Services.GPZU
{
    public class GPZU_Out_001 : StandardOutService
    {
        /// <summary>
        /// Ties this outbound service to the inbound service whose records it answers.
        /// </summary>
        public override string SupplierServiceName { get { return "GPZU_In_001"; } }
        private XNamespace _in = "http://octopus.ocean/007/U_007_360_IN/v1.0";

        public GPZU_Out_001(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage
            , ServiceXmlUrlResolver<GPZU_Out_001> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        /// <summary>
        /// Confirmations use their own namespace, which differs from the request namespace, so the
        /// base helper is given that namespace explicitly.
        /// </summary>
        protected override string GetConfirmationRequestId(string content)
        {
            XNamespace ns = "http://octopus.ocean/000/Confirmation/v1.0";
            return GetConfirmationRequestId(content, ns);
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(new NameTable());
            xmlnsManager.AddNamespace("s", "http://octopus.ocean/007/U_007_360_IN/v1.0");
            XDocument reqDoc = XDocument.Parse(content);

            // These are the child nodes of the request's document element, or null when the
            // element is missing. They are copied as-is into the response body.
            var contentNodes = reqDoc.XPathSelectElement("/s:infoWrapperIn/s:document", xmlnsManager)?.Nodes();

            XNamespace ns = "http://octopus.ocean/007/U_007_361_OUT/v1.0";
            XElement docResponse = new XElement(ns + "infoWrapperOut"
                            , new XAttribute(XNamespace.Xmlns + "out", ns.ToString())
                            , new XElement(ns + "requestID", document.ConfirmUID));

            // An empty ID is dropped. The number below is checked only for null, so an empty
            // number still produces an empty documentNumber element.
            if (!string.IsNullOrEmpty(document.OuterDocumentID))
                docResponse.Add(new XElement(ns + "documentID", document.OuterDocumentID));

            if (document.OuterDocumentNumber != null)
                docResponse.Add(new XElement(ns + "documentNumber", document.OuterDocumentNumber));

            // The date is copied as the original text and not taken from the parsed OuterDateTime,
            // so its format and offset reach the response unchanged.
            string documentDate = (string)reqDoc.Element(_in + "infoWrapperIn")?.Element(_in + "documentDate");
            if (documentDate != null)
                docResponse.Add(new XElement(ns + "documentDate", documentDate));

            string delete = (string)reqDoc.Element(_in + "infoWrapperIn")?.Element(_in + "delete");
            if (delete != null)
                docResponse.Add(new XElement(ns + "delete", delete));

            // A document element that exists but has no children adds no body at all, not an empty
            // one.
            if (contentNodes != null && contentNodes.Any())
                docResponse.Add(new XElement(ns + "document", contentNodes));

            return docResponse.ToString();
        }
    }
}
