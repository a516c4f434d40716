/*
 * Builds the outgoing InspectionOfActPackageOut reply for documents received by S_001_007_01, and
 * shapes system-event responses. GetDocumentResponse reads the stored incoming XML and writes a
 * new root holding requestID, taken from the Document's ConfirmUID. It then adds documentID,
 * delete and the InspectionOfAct body, each only if present in the input. GetResponseContent hands
 * ordinary responses to the base and wraps system events with code "004" in SOAP.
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

namespace SelroTia.Services.S_001_007
{
    public class S_001_007_02 : StandardOutService
    {
        /// <summary>
        /// Names S_001_007_01, the class that fills the incoming Document, as this service's
        /// supplier.
        /// </summary>
        public override string SupplierServiceName { get { return "S_001_007_01"; } }
        
        public S_001_007_02(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_001_007_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s", "http://issk.ugd.mos.ru/MGSN/InspectionOfActPackageIn/v1.0");

            var doc = XDocument.Parse(content);
            string documentId = doc.XPathSelectElement("/s:InspectionOfActPackageIn/s:documentID", nsm)?.Value;
            string delete = doc.XPathSelectElement("/s:InspectionOfActPackageIn/s:delete", nsm)?.Value;
            // These are the child nodes of InspectionOfAct, not the element itself, so the output
            // can wrap them in a new element in the out namespace.
            var inspection = doc.XPathSelectElement("/s:InspectionOfActPackageIn/s:InspectionOfAct", nsm)?.Nodes();

            XNamespace msNamespace = @"http://issk.ugd.mos.ru/MGSN/InspectionOfActPackageOut/v1.0";
            var result = new XElement(msNamespace + "InspectionOfActPackageOut", new XAttribute(XNamespace.Xmlns + "out", msNamespace.ToString()),
                new XElement(msNamespace + "requestID", document.ConfirmUID)
                );

            // Only null is tested here, so an empty documentID or delete element is still copied
            // as an empty element.
            if (documentId != null)
            {
                result.Add(new XElement(msNamespace + "documentID", documentId));
            }

            if (delete != null)
            {
                result.Add(new XElement(msNamespace + "delete", delete));
            }

            // Each child is serialized and parsed again into a detached element. The copies keep
            // their own namespaces, and only the wrapper is renamed. An empty or missing body adds
            // no InspectionOfAct at all.
            if (inspection != null && inspection.Any())
                result.Add(new XElement(msNamespace + "InspectionOfAct",
                    inspection.Select(ew => XElement.Parse(ew.ToString()))));

            return result.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
                return base.GetResponseContent(serviceResponse);

            XNamespace notification = (XNamespace)@"http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0";
            var resultCode = serviceResponse.ResultCode;
            
            // Only "004" gets the SOAP-wrapped notification. Every other system-event code falls
            // through to the base, just as non-system responses do.
            switch (resultCode)
            {
                case "004":
                    return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, notification));
            }
            return base.GetResponseContent(serviceResponse);
        }
    }
}
