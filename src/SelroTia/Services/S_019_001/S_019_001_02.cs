/*
 * Sends investment-contract documents back out as InvestContractsOut messages, naming S_019_001_01
 * as the supplier service. GetDocumentResponse turns the text-embedded xml payload into real child
 * elements, then renames the root through ReplaceRootElement. System-event replies use the shared
 * confirmation notification wrapped in SOAP.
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

namespace SelroTia.Services.S_019_001
{
    public class S_019_001_02 : StandardOutService
    {
        protected override string ConfirmRequestType => "http://contracts-hub.example/EAIST/InvestContractsOut/v1.0/confirm";

        public override string SupplierServiceName => "S_019_001_01";

        private XNamespace docIn = "http://contracts-hub.example/EAIST/InvestContractsIn/v1.0";
        private XNamespace doc = "http://contracts-hub.example/EAIST/Data/v1.0";

        public S_019_001_02(IBusClient bus,
            IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_019_001_02> xmlResolver) :
            base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", docIn.NamespaceName);
            var request = XDocument.Parse(content);
            var innerXml = request.XPathSelectElement("/s:InvestContractsIn/s:xml", namespaceManager);
            // Without an xml element, the content goes to ReplaceRootElement unchanged.
            if (innerXml != null)
            {
                innerXml.Remove();
                // Remove detaches the element but keeps its text, so Value still works afterwards.
                // Only the parsed root is checked for the local name Data. Renaming it moves just
                // that element into the Data namespace; its children keep their own namespaces.
                var data = XDocument.Parse(innerXml.Value.Trim()).Elements().FirstOrDefault(element => element.Name.LocalName == "Data");
                data.Name = doc + "Data";
                // The renamed Data is appended as the last child of InvestContractsIn, inside a
                // wrapper Data element in the InvestContractsIn namespace.
                request.Element(docIn + "InvestContractsIn").Add(new XElement(docIn + "Data", data));
            }

            return ReplaceRootElement(request.ToString(), "http://contracts-hub.example/EAIST/InvestContractsOut/v1.0", "InvestContractsOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
            {
                return base.GetResponseContent(serviceResponse);
            }

            return Soap.WrapIntoSoap(null,
                GetSystemEventNotificationResponse(serviceResponse, "http://contracts-hub.example/ISSK/Confirmation/v1.0")
            );
        }
    }
}
