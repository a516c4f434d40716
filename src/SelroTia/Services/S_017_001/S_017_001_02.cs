/*
 * Acts as the outbound counterpart of S_017_001_01. It turns a stored paid-work package into a
 * PaidWorkDataOut message and shapes system-event replies.
 */
using Common;
using Dal.PostgreSQL.Entity;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System.Xml.Linq;

namespace SelroTia.Services.S_017_001
{
    public class S_017_001_02 : Services.StandardInOut.StandardOutService
    {
        public override string SupplierServiceName => nameof(S_017_001_01);

        protected override string ConfirmRequestType => "http://integration-bus.example/DEPFIN/PaidWorkDataOut/v1.0/confirm";

        protected XNamespace _docOut = "http://integration-bus.example/DEPFIN/PaidWorkDataOut/v1.0";

        public S_017_001_02(IBusClient bus,
            Dal.PostgreSQL.IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_017_001_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override string GetDocumentResponse(Document document, string content)
        {
            // The root is replaced with PaidWorkDataOut in the out namespace and carries the
            // document's ConfirmUID.
            var element = GetReplacedRootElement(content, _docOut, "PaidWorkDataOut", document.ConfirmUID, true);
            // documentID is looked up only as a direct child in the out namespace, and is dropped
            // when present.
            var documentID = element.Element(_docOut + "documentID");
            if (documentID != null)
            {
                documentID.Remove();
            }

            return element.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
            {
                return base.GetResponseContent(serviceResponse);
            }

            // Codes 003 and 004 of system events go out as a SOAP-wrapped confirmation
            // notification. Other system events and all ordinary responses use the base
            // formatting.
            if (serviceResponse.ResultCode == "003" || serviceResponse.ResultCode == "004")
            {
                return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://integration-bus.example/ISSK/Confirmation/v1.0"));
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
