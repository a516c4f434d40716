/*
 * Outgoing service that names U_014_308_IN as its supplier and reads the confirmation request id
 * from the confirmation namespace. It answers a document by passing the content, a
 * TitleStoPackageOut root and the document's ConfirmUID to ReplaceRootElement.
 */
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_014
{
    public class U_014_309_OUT : StandardOutService
    {
        public override string SupplierServiceName => "U_014_308_IN";

        public U_014_309_OUT(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_014_309_OUT> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetConfirmationRequestId(string content)
        {
            return GetConfirmationRequestId(content, "http://gateway.citydocs.example/000/Confirmation/v1.0");
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            return ReplaceRootElement(content, "http://gateway.citydocs.example/014/TitleStoPackageOut/v2.0", "TitleStoPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                // A 003 result whose description contains the requestID message gets a fixed
                // replacement description, and a 004 result gets HTTP 500. Neither code is 000 or
                // 002, so both then fall through to the base formatting.
                if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
                {
                    serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
                }
                else if (serviceResponse.ResultCode == "004")
                {
                    serviceResponse.WithHttpCode(500);
                }
                
                // Only 000 and 002 system events are answered here, with a SOAP-wrapped
                // confirmation. For example, 002 returns the wrapped notification, while 003 and
                // 004 reach the base call below.
                if (serviceResponse.ResultCode == "000" ||
                    serviceResponse.ResultCode == "002")
                {
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://gateway.citydocs.example/000/Confirmation/v1.0"));
                }
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
