/*
 * Shared base for outbound services that each return one document type to the supplier.
 * CheckService claims a message only when its documentType matches the subclass's DocumentType
 * ignoring case, so each subclass receives just its own type. Subclasses build the payload in
 * GetDocumentResponse, using GetDocumentContent to pull the XML text out of the envelope. This
 * class maps system-event result codes to SOAP replies in the confirmation namespace.
 */
using SelroTia.Services.StandardInOut;
using RawRabbit;
using RawRabbit.Exceptions;
using Common;
using Dal.PostgreSQL.Entity;
using System.Xml.Linq;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using System;
using Microsoft.Extensions.Caching.Memory;

namespace SelroTia.Services.U_007_283_300
{
    public abstract class U_007_283_300_OUT : StandardOutService
    {
        protected readonly IMemoryCache _configCache;

        XNamespace _message = "http://MessagingSystemLibrary/MessageListenerInterface";
        /// <summary>
        /// Used both to read the confirmation request ID and to build fault and notification
        /// replies.
        /// </summary>
        XNamespace _confirmation = "http://bus.ugd.mos.ru/000/Confirmation/v1.0";

        /// <summary>
        /// Supplied by each subclass from its own config and compared in CheckService.
        /// </summary>
        protected abstract string DocumentType { get; }

        public override string SupplierServiceName => "U_007_283_300";

        public U_007_283_300_OUT(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
        }

        /// <summary>
        /// Returns the payload text of the envelope's document element, or null when it is missing.
        /// </summary>
        protected string GetDocumentContent(string content)
        {
            return XElement.Parse(content).Element("document")?.Value;
        }

        protected override bool CheckService(string content)
        {
            var message = XElement.Parse(content);
            var docType = message.Element("documentType")?.Value;

            // A missing documentType element yields false instead of throwing.
            return docType != null && docType.ToUpper() == DocumentType.ToUpper();
        }

        protected override string GetConfirmationRequestId(string content)
        {
            return GetConfirmationRequestId(content, _confirmation);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);

            // Checks run in order. 004 becomes a fault with a fixed description, and 003 caused by
            // an unknown requestID becomes a fault with fixed description and detail texts. 000
            // and 002 get a notification response, and anything else falls through to the base
            // rendering.
            if (serviceResponse.ResultCode == "004")
            {
                serviceResponse.WithFaultDescription("Внутренняя ошибка");
                return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _confirmation));
            }

            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
            {
                serviceResponse.WithFaultDescription("Внутренняя ошибка").WithDescription("Incorrect result size: expected 1, actual 0");
                return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _confirmation));
            }

            if (serviceResponse.ResultCode == "000" || serviceResponse.ResultCode == "002")
                return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _confirmation));

            return base.GetResponseContent(serviceResponse);
        }
    }
}
