/*
 * Builds the ConclusionOfExpertisePackageOut reply for documents received by S_002_001_01, and
 * overrides the base's getData and confirm request type URIs. GetDocumentResponse writes requestID
 * from ConfirmUID, then documentID, delete and the conclusion body. System events with code "003"
 * plus the given text, or with code "004", become SOAP-wrapped notifications.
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
    public class S_002_001_02 : StandardOutService
    {
        public override string SupplierServiceName { get { return "S_002_001_01"; } }
        /// <summary>
        /// These two URIs replace the base's request type values for this service only.
        /// </summary>
        protected override string GetDataRequestType { get { return @"http://issk.ugd.mos.ru/MGSN/ExpertiseConclusionPackageOut/v1.0/getData"; } }
        protected override string ConfirmRequestType { get { return @"http://issk.ugd.mos.ru/MGSN/ExpertiseConclusionPackageOut/v1.0/confirm"; } }
        private XNamespace _notification = (XNamespace)"http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0";

        public S_002_001_02(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_002_001_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s", "http://issk.ugd.mos.ru/MGE/ConclusionOfExpertisePackageIn/v1.0");

            var doc = XDocument.Parse(content);
            string documentId = doc.XPathSelectElement("/s:ConclusionOfExpertisePackageIn/s:documentID", nsm)?.Value;
            // This takes the children of ConclusionOfExpertise, or null when the element is
            // missing.
            var conclusions = doc.XPathSelectElement("/s:ConclusionOfExpertisePackageIn/s:ConclusionOfExpertise", nsm)?.Nodes();
            string delete = doc.XPathSelectElement("/s:ConclusionOfExpertisePackageIn/s:delete", nsm)?.Value;

            XNamespace msNamespace = @"http://issk.ugd.mos.ru/MGE/ConclusionOfExpertisePackageOut/v1.0";
            var result = new XElement(msNamespace + "ConclusionOfExpertisePackageOut", new XAttribute(XNamespace.Xmlns + "out", msNamespace.ToString()),
                new XElement(msNamespace + "requestID", document.ConfirmUID));

            // documentID is taken from the stored Document rather than from the XML. Both null and
            // empty values are skipped.
            if (!string.IsNullOrEmpty(document.OuterDocumentID))
            {
                result.Add(new XElement(msNamespace + "documentID", document.OuterDocumentID));
            }

            if (!string.IsNullOrEmpty(delete))
            {
                result.Add(new XElement(msNamespace + "delete", delete));
            }

            // This element is always added. With null nodes it is empty. Nodes that are still
            // attached to the source tree are cloned by XElement when added.
            result.Add(new XElement(msNamespace + "ConclusionOfExpertise", conclusions));
            return result.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
            {
                return base.GetResponseContent(serviceResponse);
            }

            // The description is read only after the code matches "003". A match is then
            // relabelled with a fixed English message before the notification is built.
            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
            {
                serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");

                return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notification));
            }

            if (serviceResponse.ResultCode == "004")
            {
                return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notification));
            }

            return base.GetResponseContent(serviceResponse);
        }
    }

}
