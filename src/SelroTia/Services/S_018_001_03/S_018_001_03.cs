/*
 * Answers getDocuments SOAP requests with signed SOAP envelopes. ProcessRequestSync first checks
 * the incoming signature through ISigningApp.VerifyXml. It then either validates the request
 * fields or, for an async-ticket query, answers at once. Each reply except the catch-block error
 * is built in layers: WrapErrorTaskResult or a TaskProcess element goes inside WrapAppData, that
 * goes inside the envelope from WrapAsurMessage, and the result is passed to Sign. Sign has the
 * signing service sign the element with Id "body" and then restores the namespace declarations.
 * Header and party values come from ServiceConfig.Custom, and all XPath lookups share one
 * namespace manager filled in the constructor.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using Common;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using SelroTia.Apps.Interfaces;
using System.Xml.Linq;

using System.Xml.XPath;
using Microsoft.AspNetCore.Hosting;

namespace SelroTia.Services.S_018_001_03
{
    public class S_018_001_03 : ServiceBase
    {
        public override string Name { get; } = "S_018_001_03";
        public override string SupplierServiceName => throw new NotSupportedException();
        /// <summary>
        /// Sign asks the signing service to sign the element carrying this wsu:Id, which
        /// WrapAsurMessage puts on the SOAP Body.
        /// </summary>
        private const string _bodyId = "body";
        /// <summary>
        /// Must match the "#SenderCertificate" reference URI written into KeyInfo by
        /// WrapAsurMessage; changing one without the other breaks the link from the Signature to
        /// the token.
        /// </summary>
        private const string _binarySecurityTokenId = "SenderCertificate";
        private readonly ISigningApp _signingApp;

        public readonly ServiceConfig<S_018_001_03, S_018_001_03Config> ServiceConfig;

        private XNamespace _soapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        private XNamespace _u = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private XNamespace _o = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private XNamespace _xmldsig = "http://www.w3.org/2000/09/xmldsig#";
        private XNamespace _cmis = "http://www.w3.org";
        private XNamespace _asurv3 = "http://docs-registry.example/isur/documents/v3";
        private XNamespace _smev = "http://smev.gosuslugi.ru/rev120315";

        /// <summary>
        /// Shared by all XPath queries here; the request paths below rely on the asurv3 and smev
        /// prefixes registered in the constructor.
        /// </summary>
        private readonly XmlNamespaceManager _namespaceManager = new XmlNamespaceManager(new NameTable());

        public S_018_001_03(
            IBusClient bus,
            IDal dal,
            ILoggerFactory loggerFactory,
            StorageMongo storage,
            ISigningApp signingApp,
            ServiceXmlUrlResolver<S_018_001_03> xmlResolver,
            ServiceConfig<S_018_001_03, S_018_001_03Config> serviceConfig,
            IHostingEnvironment hostingEnvironment)
            : base(bus, dal, loggerFactory, storage, xmlResolver)

        {
            _signingApp = signingApp;
            ServiceConfig = serviceConfig;
            _namespaceManager.AddNamespace("s", _soapEnvelope.ToString());
            _namespaceManager.AddNamespace("wsse", _o.ToString());
            _namespaceManager.AddNamespace("asurv3", _asurv3.ToString());
            _namespaceManager.AddNamespace("smev", _smev.ToString());
            _namespaceManager.AddNamespace("cmis", _cmis.ToString());
        }

        protected override Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Handles the request in one pass and returns a response whose Content is the signed XML.
        /// SOAP actions other than the two getDocuments actions still get a signed REJECT, but with
        /// an Ok status. An exception anywhere, including an XML parse error or a signing failure,
        /// is logged and turned into a 500 SystemError.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            ServiceResponse answer;

            try
            {
                XDocument requestDocument;

                switch (msg.RequestType)
                {

                    case "http://docs-registry.example/isur/documents/v3/Service/GetDocuments":
                    case "http://docs-registry.example/isur/documents/v3/Service/GetDocumentsByAsyncTicket":

                        // The signature check runs over the full SOAP message before Content is
                        // parsed, so a request that fails it is rejected without its body being
                        // read. This REJECT reply leaves out the Responsible and Department
                        // blocks.
                        if (!await _signingApp.VerifyXml(msg.RequestId, ServiceConfig.Custom.VerifyingServiceUrl, msg.FullSoapMessage, msg.LogContext))
                        {
                           answer = ServiceResponse.InvalidRequest;

                           string responseContentVerify = await Sign(msg,
                                WrapAsurMessage(
                                    "getDocumentsResponse",
                                    "REJECT",
                                    WrapAppData(false, WrapErrorTaskResult("Other", "Подпись не соответствует загруженным данным"))
                                ));

                            return answer.WithContent(responseContentVerify);
                        }

                        // Content is expected to have getDocumentsRequest as its root, because the
                        // XPaths below start from the document node with that element.
                        requestDocument = XDocument.Parse(msg.Content);

                        switch (msg.RequestType)
                        {
                            case "http://docs-registry.example/isur/documents/v3/Service/GetDocuments":

                                string resultView = requestDocument.XPathSelectElement("asurv3:getDocumentsRequest/" +
                                        "smev:MessageData/smev:AppData/asurv3:TaskData/asurv3:ResultView",
                                        _namespaceManager)?.Value;

                                // Unlike ResultView, the ServiceProperties, date and regnumber
                                // steps have no prefix, so they match only elements in no
                                // namespace.
                                string dateString = requestDocument.XPathSelectElement(
                                       "asurv3:getDocumentsRequest/smev:MessageData/smev:AppData/" +
                                       "asurv3:TaskData/asurv3:Parameter/ServiceProperties/date",
                                       _namespaceManager)?.Value;

                                string regnumber = requestDocument.XPathSelectElement(
                                    "asurv3:getDocumentsRequest/smev:MessageData/smev:AppData/" +
                                    "asurv3:TaskData/asurv3:Parameter/ServiceProperties/regnumber",
                                    _namespaceManager)?.Value;

                                // A missing element yields null and fails its check. ResultView
                                // must equal one of three exact strings, and date must parse under
                                // the current culture. For example, ResultView "XmlView" with
                                // regnumber present and date "abc" still gets a REJECT, because
                                // TryParse fails.
                                if ((resultView != "BinaryView" && resultView != "XmlView" && resultView != "XmlAndBinaryView") ||
                                    dateString == null ||
                                    regnumber == null ||
                                    !DateTime.TryParse(dateString, out DateTime date))
                                {
                                    answer = ServiceResponse.InvalidRequest.WithLogContext(msg.LogContext);

                                    string responseContent1 = await Sign(msg,
                                        WrapAsurMessage(
                                            "getDocumentsResponse",
                                            "REJECT",
                                            WrapAppData(false, WrapErrorTaskResult("Other", "Не правильно заполнено поле regnumber, date или ResultView"))
                                        ));

                                    return answer.WithContent(responseContent1);
                                }

                                // A valid GetDocuments request leaves the inner switch and falls
                                // through to the PROCESS reply below.
                                break;

                            case "http://docs-registry.example/isur/documents/v3/Service/GetDocumentsByAsyncTicket":

                                // Async-ticket queries are not looked up: each gets an Ok status
                                // with a REJECT message whose TaskResult reason is DataNotFound.
                                // This is the one reply here built with the Responsible and
                                // Department blocks.
                                answer = ServiceResponse.Ok.WithLogContext(msg.LogContext);

                                string responseContentAsync = await Sign(msg,
                                    WrapAsurMessage(
                                        "getDocumentsByAsyncTicketResponse",
                                        "REJECT",
                                        WrapAppData(true, new XElement(_asurv3 + "TaskResult",
                                            new XElement(_asurv3 + "RejectReason", "DataNotFound")))
                                    ));

                                return answer.WithContent(responseContentAsync);

                            default:
                                throw new ArgumentException();
                        }

                        // The PROCESS reply returns the incoming RequestId as the AsyncTicket, and
                        // the current local time as PlanDate, with six fractional digits and the
                        // UTC offset.
                        string responseContent = await Sign(msg,
                            WrapAsurMessage(
                                "getDocumentsResponse",
                                "PROCESS",
                                WrapAppData(false, new XElement(_asurv3 + "TaskProcess",
                                    new XElement(_asurv3 + "AsyncTicket", msg.RequestId),
                                    new XElement(_asurv3 + "PlanDate", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffffzzz"))))
                            ));

                        return ServiceResponse.Ok.WithLogContext(msg.LogContext).WithContent(responseContent);

                    // Any other SOAP action gets an Ok status with a signed REJECT whose comment
                    // is fixed text.
                    default:
                        answer = ServiceResponse.Ok.WithLogContext(msg.LogContext);

                        string responseContentUnknown = await Sign(msg,
                            WrapAsurMessage(
                                "getDocumentsResponse",
                                "REJECT",
                                WrapAppData(false, WrapErrorTaskResult("Other", "Неизвестная команда (SoapAction)"))
                            ));

                        return answer.WithContent(responseContentUnknown);
                }
            }
            catch (Exception e)
            {
                // The scope attaches the request's log context to the error entry.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, e, $"{Name} sync exception");
                }

                // The description is "FAIL:" followed by the exception message; this reply is
                // neither wrapped in an envelope nor signed.
                return ServiceResponse.SystemError
                        .WithDescription($"FAIL:{e.Message}")
                        .WithRequestId(msg.RequestId)
                        .WithHttpCode(500)
                        .WithLogContext(msg.LogContext);
            }
        }

        /// <summary>
        /// Builds the smev AppData block. When includeResponsible is false, both conditional
        /// children are null, which XElement ignores, so AppData holds only taskResult. When it is
        /// true, the Responsible contact data and the Department name from config come first, in
        /// that order.
        /// </summary>
        public  XElement WrapAppData(bool includeResponsible, XElement taskResult)
        {
            return new XElement(_smev+"AppData",
                includeResponsible
                ? new XElement(_asurv3+"Responsible",
                new XElement(_asurv3+"LastName", ServiceConfig.Custom.ResponsibleLastName),
                new XElement(_asurv3+"FirstName", ServiceConfig.Custom.ResponsibleFirstName),
                new XElement(_asurv3+"Phone", ServiceConfig.Custom.ResponsiblePhone),
                new XElement(_asurv3+"Email", ServiceConfig.Custom.ResponsibleEmail))
                : null,
                includeResponsible
                ? new XElement(_asurv3+"Department",
                new XElement(_asurv3+"Name", ServiceConfig.Custom.DepartmentName))
                : null,
                taskResult);
        }

        /// <summary>
        /// Produces the TaskResult element for every REJECT here except the async-ticket reply,
        /// with the reason and a free-text comment as its two children.
        /// </summary>
        public XElement WrapErrorTaskResult(string rejectReason, string comment)
        {
            return new XElement(_asurv3+"TaskResult",
                new XElement(_asurv3+"RejectReason", rejectReason),
                new XElement(_asurv3+"Comment", comment));
        }

        /// <summary>
        /// Builds the unsigned envelope. The Header holds a wsse Security element with an empty
        /// BinarySecurityToken and a Signature containing only KeyInfo, which Sign passes to the
        /// signing service to complete. The Body, with Id "body", holds the element named by
        /// responseType: an smev Message header taken from config plus the given status and current
        /// time, then MessageData with appData and, when not null, appDocument.
        /// </summary>
        public XDocument WrapAsurMessage(string responseType, string status, XElement appData, XElement appDocument = null)
        {
            return new XDocument(
                new XElement(_soapEnvelope + "Envelope",
                new XAttribute(XNamespace.Xmlns + "ds", _xmldsig),
                new XAttribute(XNamespace.Xmlns + "soapenv", _soapEnvelope),
                new XAttribute(XNamespace.Xmlns + "wsu", _u),
                new XElement(_soapEnvelope + "Header",
                new XElement(_o+"Security",
                new XAttribute(_soapEnvelope + "actor", "RSMEVAUTH"),
                new XAttribute(XNamespace.Xmlns + "wsse", _o),
                new XElement(_o+"BinarySecurityToken",
                new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"),
                new XAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3"),
                new XAttribute(_u + "Id", _binarySecurityTokenId)),
                new XElement(_xmldsig+"Signature",
                new XAttribute("xmlns", _xmldsig),
                new XElement(_xmldsig+"KeyInfo",
                new XElement(_o+"SecurityTokenReference",
                new XElement(_o+"Reference",
                new XAttribute("URI", "#SenderCertificate"),
                new XAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3"))))))),
                new XElement(_soapEnvelope+"Body",
                new XAttribute(_u+"Id", _bodyId),
                new XElement(_asurv3+responseType,
                new XElement(_smev+"Message",
                new XElement(_smev+"Sender",
                new XElement(_smev+"Code", ServiceConfig.Custom.SenderCode),
                new XElement(_smev+"Name", ServiceConfig.Custom.SenderName)),
                new XElement(_smev+"Recipient",
                new XElement(_smev+"Code", ServiceConfig.Custom.RecipientCode),
                new XElement(_smev+"Name", ServiceConfig.Custom.RecipientName)),
                new XElement(_smev+"Originator",
                new XElement(_smev+"Code", ServiceConfig.Custom.OriginatorCode),
                new XElement(_smev+"Name", ServiceConfig.Custom.OriginatorName)),
                new XElement(_smev+"Service",
                new XElement(_smev+"Mnemonic", ServiceConfig.Custom.ServiceMnemonic),
                new XElement(_smev+"Version", ServiceConfig.Custom.ServiceVersion)),
                new XElement(_smev+"TypeCode", ServiceConfig.Custom.TypeCode),
                new XElement(_smev+"Status", status),
                new XElement(_smev+"Date", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                new XElement(_smev+"ExchangeType", ServiceConfig.Custom.ExchangeType)),
                new XElement(_smev+"MessageData", appData, appDocument)))));
        }

        /// <summary>
        /// Serializes the document, sends it to SignXml with the single id "body", and parses the
        /// signed text. ReplaceAttributes removes every attribute on the returned root and on
        /// Header/Security, then sets exactly the declarations and actor that WrapAsurMessage
        /// wrote, whatever the service returned. If an element along that path is missing, the
        /// null-conditional calls skip it, and a null root gives a null result.
        /// </summary>
        public async Task<string> Sign(ServiceRequest msg, XDocument document)
        {
            var contentForSign = document.ToString();
            var responseContent = await _signingApp.SignXml(msg.RequestId, ServiceConfig.Custom.SignServiceUrl, contentForSign, new[] { _bodyId }, msg.LogContext);
            var element = XDocument.Parse(responseContent).Root;

            element?.ReplaceAttributes(
                new XAttribute(XNamespace.Xmlns + "ds", _xmldsig),
                new XAttribute(XNamespace.Xmlns + "soapenv", _soapEnvelope),
                new XAttribute(XNamespace.Xmlns + "wsu", _u));

            element?
                .Element(_soapEnvelope + "Header")?
                .Element(_o + "Security")?
                .ReplaceAttributes(
                    new XAttribute(_soapEnvelope + "actor", "RSMEVAUTH"),
                    new XAttribute(XNamespace.Xmlns + "wsse", _o));

            return element?.ToString();
        }

        /// <summary>
        /// The signed XML is already stored in Content, so it is returned unchanged.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            return serviceResponse.Content;
        }
    }
}
