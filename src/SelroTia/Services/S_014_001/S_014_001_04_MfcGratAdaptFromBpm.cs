/*
 * Outbound side for S_014_001_03. It unpacks a request carried as XML text inside the
 * receiveMessage document element and repackages its child elements as a DAZUInfoOut package. It
 * overrides the getData and confirm request types with DAZUInfoOut URIs. For system events, 003
 * and 004 become SOAP notifications, 004 also gets HTTP 500, and other codes fall back to the
 * base.
 */
#region Using Directives

using System.Xml.Linq;

using Common;

using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;

using SelroTia.Services.StandardInOut;

using Microsoft.Extensions.Logging;

using RawRabbit;

using Storage.Mongo;

#endregion

namespace SelroTia.Services.S_014_001
{
    public class S_014_001_04 : StandardOutService
    {
        public override string SupplierServiceName => "S_014_001_03";

        /// <inheritdoc />
        protected override string GetDataRequestType => "http://integration.example/DGI/DAZUInfoOut/v1.0/getData";

        /// <inheritdoc />
        protected override string ConfirmRequestType => "http://integration.example/DGI/DAZUInfoOut/v1.0/confirm";

        private XNamespace _docIn = "http://MessagingSystemLibrary/MessageListenerInterface";  // Пространство имен входящего файла (пакет сообщения)
        private XNamespace _docOut = "http://integration.example/DGI/DAZUInfoOut/v1.0";  // Пространство имен исходящего файла (запросный пакет с документом)

        public S_014_001_04(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_014_001_04> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }
        
        #region Overrides of StandardOutService

        /// <inheritdoc />
        protected override string GetDocumentResponse(Document document, string content)
        {
            var docIn = XDocument.Parse(content);  // Входящий пакет с документом (из БПМ)
            // receiveMessage must be the root in _docIn, and document has no namespace. If either
            // is missing, the chain throws a NullReferenceException.
            var docInRoot = docIn.Element(_docIn + "receiveMessage");
            // Value concatenates all text inside document, so the request must arrive as escaped
            // text or CDATA to be parsed again as XML below.
            var docToBpmPackageXml = docInRoot.Element("document").Value;  // Встроенное сообщение с телом запроса БПМ
            var docToBpmPackage = XElement.Parse(docToBpmPackageXml);  // Встроенный запрос БПМ
            // Only the embedded root's child elements are kept; its own name and attributes are
            // dropped.
            var elementObj = docToBpmPackage.Elements();  // Элементы запроса БПМ
            
            // delete is always 0, the root declares the prefix NS1, and Package receives copies of
            // the child elements with their own namespaces.
            var docOut = new XDocument(  // Формируем исходящее сообщение в ГИПД
                new XElement(_docOut + "DAZUInfoOut",
                    new XAttribute(XNamespace.Xmlns + "NS1", _docOut.ToString()),
                    new XElement(_docOut + "requestID", document.ConfirmUID),
                    new XElement(_docOut + "delete", 0),
                    new XElement(_docOut + "Package", elementObj)
                )
            );

            return docOut.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);
            // A 004 event is marked with HTTP 500 but gets the same notification body as 003.
            if (serviceResponse.ResultCode == "004") serviceResponse.WithHttpCode(500);
            if (serviceResponse.ResultCode == "003" || serviceResponse.ResultCode == "004")
            {
                return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://integration.example/ISSK/Confirmation/v1.0"));
            }
            return base.GetResponseContent(serviceResponse);
        }

        #endregion
    }
}
