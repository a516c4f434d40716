/*
 * Outgoing service paired with the supplier U_MKA_379_In. It extracts the confirmation request id,
 * and it builds the document answer by calling ReplaceRootElement with an infoWrapperOut root in
 * the question-package output namespace and the document's ConfirmUID.
 */
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_ISOGD.InOut
{
    public class U_MKA_380_Out : StandardOutService
    {
        public override string SupplierServiceName => "U_MKA_379_In";

        public U_MKA_380_Out(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MKA_380_Out> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        /// <summary>
        /// Delegates to the base overload, passing the confirmation namespace to search.
        /// </summary>
        protected override string GetConfirmationRequestId(string content)
        {
            return GetConfirmationRequestId(content, "http://gateway.citydocs.example/000/Confirmation/v1.0");
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            return ReplaceRootElement(content, "http://gateway.citydocs.example/MKA/QuestionPackageOut/v1.0", "infoWrapperOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                // System events with result code 000 or 002 get a SOAP-wrapped confirmation
                // notification. Every other code, and every non-system response, is formatted by
                // the base class.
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
