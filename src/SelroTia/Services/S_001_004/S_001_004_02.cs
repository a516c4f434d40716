/*
 * Replies to notice-of-begin-works packages by swapping the request's root for the outbound
 * package root carrying the confirmation UID. It also tailors two system-event responses.
 */
using System;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Configuration;
using Storage.Mongo;
using System.Xml.Linq;
using SelroTia.Services;

namespace SelroTia.Services.S_001_004 {
    public class S_001_004_02 : StandardOutService {

        public override string SupplierServiceName => "S_001_004_01";

        public S_001_004_02 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_004_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override string GetDocumentResponse (Document document, string content) {
            return ReplaceRootElement(content, (XNamespace)"http://issk.ugd.mos.ru/MGSN/NoticeOfBeginWorksPackageOut/v1.0", "NoticeOfBeginWorksPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent (ServiceResponse serviceResponse) {

            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);

            // A 003 result whose description contains the fixed request-ID text is answered as a
            // system-event notification with an English description in place of the original.
            // WithDescription is applied to serviceResponse itself, and its return value is not
            // used.
            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID")) {
                ServiceResponseExtensions.WithDescription (serviceResponse, "Incorrect result size: expected 1, actual 0");
                return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0"));
            }
            
            // Code 004 also becomes a SOAP-wrapped notification. Anything else, including
            // non-system responses, goes to the base.
            switch (serviceResponse.ResultCode) {
                case "004":
                    return Soap.WrapIntoSoap (null, GetSystemEventNotificationResponse (serviceResponse, "http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0"));
                default:
                    return base.GetResponseContent (serviceResponse);
            }
        }

    }
}
