/*
 * Outbound service for conclusions information taken from S_018_001_01. GetDocumentResponse
 * rewrites the stored package: documentAction becomes delete, the document link's storage prefix
 * is swapped for the gateway prefix, and the root is replaced with ConclusionsInformationOut
 * carrying the ConfirmUID. GetResponseContent adapts system-event replies and wraps them as SOAP
 * confirmation notifications. The namespace fields are protected so the draft and exdrawing
 * subclasses reuse them.
 */
using Common;
using System;
using Dal.PostgreSQL.Entity;
using Storage.Mongo;
using Microsoft.Extensions.Logging;
using RawRabbit;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml;

namespace SelroTia.Services.S_018_001
{
    /// <summary>
    /// Исходящий сервис предоставления информации о полученных юридическими 
    /// лицами технических условиях, заключениях, разрешениях согласующих 
    /// организаций
    /// </summary>
    public class S_018_001_02 : Services.StandardInOut.StandardOutService
    {
        public override string SupplierServiceName
        {
            get { return "S_018_001_01"; }
        }

        protected XNamespace docIn = "http://integration-bus.example/MGGT/ConclusionsInformationIn/v1.0";
        protected XNamespace doc = "http://integration-bus.example/MGGT/ConclusionsInformation/v1.0";

        public S_018_001_02(IBusClient bus,
            Dal.PostgreSQL.IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_018_001_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s1", docIn.NamespaceName);
            nsManager.AddNamespace("s2", doc.NamespaceName);

            var xDoc = XDocument.Parse(content);

            var actionElement = xDoc.XPathSelectElement("/s1:ConclusionsInformationIn/s1:documentAction", nsManager);
            if (actionElement != null)
            {
                // Only the name changes; the value and position stay, so a documentAction of 1
                // goes out as a delete of 1.
                actionElement.Name = docIn + "delete";
            }

            var documentLinkElement = xDoc.XPathSelectElement("/s1:ConclusionsInformationIn/s1:documentData/s2:document/s2:documentLink", nsManager);
            if (documentLinkElement != null)
            {
                // String.Replace changes every occurrence. For example, the storage prefix
                // followed by /a.pdf becomes the gateway prefix followed by /a.pdf, and a value
                // without the prefix is unchanged.
                documentLinkElement.Value = documentLinkElement.Value.Replace("http://pdf-store.example", "http://docs-gateway.example/get_docs");
            }

            // The root is replaced on the re-serialized text, so it already contains the renamed
            // and rewritten elements.
            return ReplaceRootElement(xDoc.ToString(), "http://integration-bus.example/MGGT/ConclusionsInformationOut/v1.0", "ConclusionsInformationOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
            {
                return base.GetResponseContent(serviceResponse);
            }

            // A 003 result whose description mentions an invalid requestID gets a fixed English
            // description instead. Other 003 results keep their own.
            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
            {
                serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
            }

            if (serviceResponse.ResultCode == "004")
            {
                // 004 results are sent with HTTP code 500.
                serviceResponse.WithHttpCode(500);
            }

            // Every system event is wrapped here whatever its code, unlike in S_017_001_02.
            return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://integration-bus.example/ISSK/Confirmation/v1.0"));
        }
    }
}
