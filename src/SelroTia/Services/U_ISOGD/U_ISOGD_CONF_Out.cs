/*
 * Base for outgoing confirmation services whose supplier is U_ISOGD_CONF_In and which subclasses
 * specialise by supplying CaseType. CheckService admits a request only when its registration
 * protocol's CaseType equals that value, ignoring case. GetDocumentResponse rebuilds the request
 * as an infoWrapperOut message in the output namespace. The message carries the ConfirmUID as
 * requestID, plus any document ID, date, delete value and document children. System events coded
 * 000 or 002 get a SOAP confirmation; everything else goes to the base class.
 */
using Common;
using Dal.PostgreSQL;
using RawRabbit;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL.Entity;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Caching.Memory;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_ISOGD
{
    public abstract class U_ISOGD_CONF_Out : StandardOutService
    {
        protected readonly IMemoryCache _configCache;

        /// <summary>
        /// Compared case-insensitively in CheckService, so a value of abc accepts a request
        /// CaseType of ABC.
        /// </summary>
        protected abstract string CaseType { get; }

        public override string SupplierServiceName => "U_ISOGD_CONF_In";

        public U_ISOGD_CONF_Out(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
        }

        protected override bool CheckService(string content)
        {
            var namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("ns1", "http://gateway.citydocs.example/ISOGD/COMMON_CONF_IN/v1.0");
            namespaces.AddNamespace("ns2", "http://gateway.citydocs.example/ISOGD/COMMON_CONF/v1.0");
            var xDocument = XDocument.Parse(content);
            var caseType = xDocument.XPathSelectElement("/ns1:infoWrapperIn/ns1:document/ns2:registrationProtocol/ns2:CaseType", namespaces)?.Value;
            // A request without the CaseType element is rejected rather than matched.
            return caseType != null && caseType.ToUpper() == CaseType.ToUpper();
        }

        protected override string GetConfirmationRequestId(string content)
        {
            return GetConfirmationRequestId(content, "http://gateway.citydocs.example/000/Confirmation/v1.0");
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("s", "http://gateway.citydocs.example/ISOGD/COMMON_CONF_IN/v1.0");

            var xDocument = XDocument.Parse(content);
            var documentId = xDocument.XPathSelectElement("/s:infoWrapperIn/s:documentID", namespaces)?.Value;
            var documentDate = xDocument.XPathSelectElement("/s:infoWrapperIn/s:documentDate", namespaces)?.Value;
            // The children of the input document element are taken lazily and enumerated twice
            // below, once to adjust them and once to copy them.
            var documentNodes = xDocument.XPathSelectElement("/s:infoWrapperIn/s:document", namespaces)?.Nodes();
            var delete = xDocument.XPathSelectElement("/s:infoWrapperIn/s:delete", namespaces)?.Value;

            var documentNamespace = (XNamespace)"http://gateway.citydocs.example/ISOGD/COMMON_CONF_OUT/v1.0";
            // The NS1 declaration fixes the prefix used when the output is serialized. requestID
            // always comes first and holds the confirmation UID.
            var responsesDocument = new XElement(documentNamespace + "infoWrapperOut",
                new XAttribute(XNamespace.Xmlns + "NS1", documentNamespace.ToString()),
                new XElement(documentNamespace + "requestID", document.ConfirmUID));

            // Each optional field is copied as text only when present and non-empty, in the order
            // documentID, documentDate, delete.
            if (!string.IsNullOrEmpty(documentId))
                responsesDocument.Add(new XElement(documentNamespace + "documentID", documentId));

            if (!string.IsNullOrEmpty(documentDate))
                responsesDocument.Add(new XElement(documentNamespace + "documentDate", documentDate));

            if (!string.IsNullOrEmpty(delete))
                responsesDocument.Add(new XElement(documentNamespace + "delete", delete));

            if (documentNodes != null)
            {
                foreach (var documentNode in documentNodes)
                {
                    var xElement = (XElement)documentNode;

                    var currentNamespace = xElement.Name.Namespace;
                    // Existing namespace declarations are stripped and a single NS2 declaration
                    // for the element's own namespace is added, so each copied child serializes
                    // under that prefix.
                    xElement.Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
                    xElement.Add(new XAttribute(XNamespace.Xmlns + "NS2", currentNamespace.NamespaceName));
                }

                // The children still belong to the parsed input, so adding them here copies them.
                // The prefix changes above must happen first so that they appear in the copies.
                responsesDocument.Add(new XElement(documentNamespace + "document", documentNodes));
            }

            return responsesDocument.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                // Only 000 and 002 system events become a SOAP-wrapped confirmation here.
                if (serviceResponse.ResultCode == "000" ||
                    serviceResponse.ResultCode == "002")
                {
                    return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://gateway.citydocs.example/000/Confirmation/v1.0"));
                }
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
