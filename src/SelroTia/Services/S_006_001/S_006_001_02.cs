/*
 * Produces the outgoing construction-registry package and picks the SOAP reply for system events.
 * Non-system responses go straight to the base class. System events are split by result code 003
 * or 004, and any other code also falls back to the base class.
 */
namespace SelroTia.Services.S_006_001
{
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Common;
    using SelroTia.Services.StandardInOut;
    using Dal.PostgreSQL;
    using Dal.PostgreSQL.Entity;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;

    public class S_006_001_02 : StandardOutService
    {
        XNamespace _inNamespace = @"http://registry.example/BRANOLIO/ReestrOfConstructionsPackageIn/v1.0";
        XNamespace _outNamespace = @"http://registry.example/BRANOLIO/ReestrOfConstructionsPackageOut/v1.0";
        XNamespace _confirmationNamespace = @"http://registry.example/ISSK/Confirmation/v1.0";
        XNamespace _envelopeNamespace = @"http://schemas.xmlsoap.org/soap/envelope/";

        public S_006_001_02(IBusClient bus, IDal dal, ILoggerFactory loggerFactory, StorageMongo storage, ServiceXmlUrlResolver<S_006_001_02> xmlResolver) : base(bus, dal, loggerFactory, storage, xmlResolver)
        {
        }

        /// <summary>
        /// Matches the class name of the in-service S_006_001_01.
        /// </summary>
        public override string SupplierServiceName => "S_006_001_01";

        protected override string GetDocumentResponse(Document document, string content)
        {
            // The base class's root replacement receives the out-package root name, its namespace
            // and the confirmation UID.
            return ReplaceRootElement(content, _outNamespace, "ReestrOfConstructionsPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent == false) return base.GetResponseContent(serviceResponse);

            // Code 004 is always answered as a fault with a fixed description.
            if (serviceResponse.ResultCode == "004")
            {
                serviceResponse.WithFaultDescription("Внутренняя ошибка");
                return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _confirmationNamespace));
            }

            if (serviceResponse.ResultCode == "003")
            {
                // ResultDescription must be non-null here. A description containing this requestID
                // text is rewritten to the size-mismatch message and sent as a notification
                // instead of a fault.
                if (serviceResponse.ResultDescription.Contains("Неверный requestID"))
                {
                    serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _confirmationNamespace));
                }

                // Any other 003 description is returned unchanged as a fault.
                return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _confirmationNamespace));
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
