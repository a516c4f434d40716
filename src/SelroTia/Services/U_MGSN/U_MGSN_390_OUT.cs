/*
 * Builds the outbound violation package from a stored document and the original U_MGSN_389_IN
 * content. It follows the same pattern as U_MGSN_386_OUT: requestID first, then optional
 * documentID, documentNumber, documentDate, delete and DocData under the _out namespace.
 * Confirmation IDs and replies use the bus confirmation namespace, which differs from the ISSK
 * namespace its supplier answers in.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_MGSN
{
    public class U_MGSN_390_OUT : StandardOutService
    {
        /// <summary>
        /// _in is an ISSK namespace while _out is a bus namespace, so the package is renamed across
        /// hosts as well as from In to Out.
        /// </summary>
        private XNamespace _in = "http://issk.registry.example/MGSN/EvViolatePackageIn/v1.0";
        private XNamespace _out = "http://bus.registry.example/MGSN/EvViolatePackageOut/v1.0";
        private XNamespace _notif = "http://bus.registry.example/000/Confirmation/v1.0";
        /// <summary>
        /// nameof yields "U_MGSN_389_IN", the inbound service this output answers.
        /// </summary>
        public override string SupplierServiceName => nameof(U_MGSN_389_IN);
        public U_MGSN_390_OUT(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MGSN_390_OUT> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        /// <summary>
        /// The base overload looks up the request ID within _notif.
        /// </summary>
        protected override string GetConfirmationRequestId(string content)
        {
            return GetConfirmationRequestId(content, _notif);
        }
        protected override string GetDocumentResponse(Document document, string content)
        {
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("s", $"{_in.NamespaceName}");

            var xDoc = XDocument.Parse(content);

            var documentID = xDoc.XPathSelectElement($"/s:EvViolatePackageIn/s:documentID", ns)?.Value;
            var documentNumber = xDoc.XPathSelectElement($"/s:EvViolatePackageIn/s:documentNumber", ns)?.Value;
            // Null when DocData is absent; otherwise all child nodes are copied, including text.
            var nodes = xDoc.XPathSelectElement($"/s:EvViolatePackageIn/s:DocData", ns)?.Nodes();
            var outDoc = new XElement(_out + "EvViolatePackageOut",
                                                new XElement(_out + "requestID", document.ConfirmUID)
                                             );
            // An empty documentID is omitted, but documentNumber is omitted only when null, so an
            // empty number still yields an empty element.
            if (!string.IsNullOrEmpty(document.OuterDocumentID))
            {
                outDoc.Add(new XElement(_out + "documentID", document.OuterDocumentID));
            }
            if (document.OuterDocumentNumber != null)
            {
                outDoc.Add(new XElement(_out + "documentNumber", document.OuterDocumentNumber));
            }
            // The explicit string cast gives null for a missing element, and the date text is
            // copied as written rather than reformatted.
            string sDocDate = (string)xDoc.Element(_in + "EvViolatePackageIn")?.Element(_in + "documentDate");
            if (sDocDate != null)
            {
                outDoc.Add(new XElement(_out + "documentDate", sDocDate));
            }
            string deleteValue = (string)xDoc.Element(_in + "EvViolatePackageIn")?.Element(_in + "delete");
            if (deleteValue != null)
            {
                outDoc.Add(new XElement(_out + "delete", deleteValue));
            }
            // The nodes remain in xDoc, so adding them here clones them and leaves the source
            // untouched.
            if (nodes != null && nodes.Any())
            {
                outDoc.Add(new XElement(_out + "DocData", nodes));
            }
            return outDoc.ToString();
        }

        /// <summary>
        /// Code 000 gets a notification and every other system-event code a fault, both
        /// SOAP-wrapped in _notif.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                if (serviceResponse.ResultCode == "000")
                {
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notif));
                }
                else
                {
                    return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _notif));
                }
            }
            return base.GetResponseContent(serviceResponse);
        }
    }
}
