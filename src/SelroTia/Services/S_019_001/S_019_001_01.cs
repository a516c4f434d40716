/*
 * Receives investment-contract messages published under urn:publishData. On top of the base
 * StandardInService document record, it extracts two identifiers: documentID from the
 * InvestContractsIn wrapper, and DocumentNumber from the XML text carried in its xml element. For
 * system events it answers with an investContractsEventNotification wrapped in SOAP for result
 * codes 000 and 002, and leaves other codes to the base class.
 */
using System;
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
    public class S_019_001_01 : StandardInService
    {
        protected override string PublishRequestType => "urn:publishData";

        private XNamespace docIn = "http://contracts-hub.example/EAIST/InvestContractsIn/v1.0";

        public S_019_001_01(IBusClient bus,
            IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_019_001_01> xmlResolver) :
            base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);

            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", docIn.NamespaceName);
            XDocument request = XDocument.Parse(content);

            // A missing documentID element leaves OuterDocumentID null.
            document.OuterDocumentID = request.XPathSelectElement("/s:InvestContractsIn/s:documentID", namespaceManager)?.Value;

            // The xml element holds a nested document as text. Value returns it unescaped, and
            // Trim strips the surrounding whitespace before it is parsed as a second document.
            var innerXml = request.XPathSelectElement("/s:InvestContractsIn/s:xml", namespaceManager)?.Value;
            // When the xml element is absent or empty, OuterDocumentNumber keeps whatever the base
            // class set.
            if (!string.IsNullOrEmpty(innerXml))
            {
                var innerDocument = XDocument.Parse(innerXml.Trim());
                // The local-name() tests match whatever namespace the inner document uses. If
                // several ContractInv elements exist, XPathSelectElement returns the first one's
                // DocumentNumber.
                document.OuterDocumentNumber = innerDocument.XPathSelectElement("/*[local-name()='Data']" +
                                                                                "/*[local-name()='ContractsInv']" +
                                                                                "/*[local-name()='ContractInv']" +
                                                                                "/*[local-name()='DocumentNumber']")?.Value;
            }

            return document;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
            {
                return base.GetResponseContent(serviceResponse);
            }

            var ns = (XNamespace) "http://contracts-hub.example/ISSK/InvestContractsConfirmation/v1.0";

            var notification = new XElement(ns + "investContractsEventNotification",
                new XAttribute("xmlns", ns));

            // Code 000 reports isOk true, and 002 reports isOk false with a fixed error text; any
            // other code gets the base response.
            if (serviceResponse.ResultCode == "000")
            {
                notification.Add(new XElement(ns + "isOk", true));
            }
            else if (serviceResponse.ResultCode == "002")
            {
                notification.Add(new XElement(ns + "isOk", false),
                    new XElement(ns + "error", "Password not found in EnvelopeHeader"));
            }
            else
            {
                return base.GetResponseContent(serviceResponse);
            }

            return Soap.WrapIntoSoap(null, notification);
        }
    }
}
