/*
 * Builds the outbound inspection act package from the original U_MGSN_387_IN content. Unlike
 * U_MGSN_386_OUT, the documentID is read from the inbound XML rather than the stored document, and
 * no number or date is emitted. System events are answered with a notification only for result
 * code 004; everything else goes to the base class.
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
    public class U_MGSN_388_OUT : StandardOutService
    {
        /// <summary>
        /// nameof yields "U_MGSN_387_IN", linking this output to that inbound service.
        /// </summary>
        public override string SupplierServiceName => nameof(U_MGSN_387_IN);

        public U_MGSN_388_OUT(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MGSN_388_OUT> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("s", "http://issk.registry.example/MGSN/InspectionOfActPackageIn/v1.0");

            var xDoc = XDocument.Parse(content);
            var documentID = xDoc.XPathSelectElement("/s:InspectionOfActPackageIn/s:documentID", ns)?.Value;
            var delete = xDoc.XPathSelectElement("/s:InspectionOfActPackageIn/s:delete", ns)?.Value;
            // Null when InspectionOfAct is absent.
            var nodes = xDoc.XPathSelectElement("/s:InspectionOfActPackageIn/s:InspectionOfAct", ns)?.Nodes();

            XNamespace outNs = "http://issk.registry.example/MGSN/InspectionOfActPackageOut/v1.0";
            // The xmlns attribute declares the out prefix, so the serialized elements appear as
            // out:name instead of using a default namespace.
            var outDoc = new XElement(outNs + "InspectionOfActPackageOut",
                new XAttribute(XNamespace.Xmlns + "out", outNs.ToString()),
                new XElement(outNs + "requestID", document.ConfirmUID)
            );
            if (documentID != null) { outDoc.Add(new XElement(outNs + "documentID", documentID)); }
            if (delete != null) { outDoc.Add(new XElement(outNs + "delete", delete)); }
            // Each child is re-parsed from its text into a detached XElement, so every child must
            // be an element; a text or comment child would make XElement.Parse throw.
            if (nodes != null && nodes.Any()) { outDoc.Add(new XElement(outNs + "InspectionOfAct", nodes.Select(ew => XElement.Parse(ew.ToString())))); }

            return outDoc.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Ordinary responses skip the switch entirely.
            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);
            switch (serviceResponse.ResultCode)
            {
                case "004":
                    // The notification uses the ISSK confirmation namespace, not the bus one used
                    // by the other MGSN services.
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://issk.registry.example/ISSK/Confirmation/v1.0"));
                default:
                    return base.GetResponseContent(serviceResponse);
            }

        }
    }
}
