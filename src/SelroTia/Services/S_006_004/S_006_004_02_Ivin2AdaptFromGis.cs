/*
 * Outbound side paired with S_006_004_01. GetDocumentResponse renames the package root to
 * ReestrOfConstructionsTorlatecPackageOut and places the document's ConfirmUID through the base
 * ReplaceRootElement. GetResponseContent leaves document responses to the base class and rewrites
 * only system-event responses, chosen by result code.
 */
#region Using Directives

using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using Common;

#endregion

namespace SelroTia.Services.S_006_004
{
    /// <summary>
    /// Передача отчета мосгорзаказчика из ИС ГПЗУ в АИСУП
    /// </summary>
    public class S_006_004_02 : StandardOutService
    {
        /// <summary>
        /// Must name the inbound class of this pair, so renaming either side means changing this
        /// string.
        /// </summary>
        public override string SupplierServiceName => "S_006_004_01";

        public S_006_004_02(
            IBusClient bus, 
            IDal dal, 
            ILoggerFactory logger, 
            StorageMongo storage, 
            ServiceXmlUrlResolver<S_006_004_02> xmlResolver) 
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }
        
        #region Overrides of StandardOutService

        /// <inheritdoc />
        protected override string GetDocumentResponse(Document document, string content)
        {
            return ReplaceRootElement(content, "http://integration.example/BRANOLIO/ReestrOfConstructionsTorlatecPackageOut/v1.0", "ReestrOfConstructionsTorlatecPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
                return base.GetResponseContent(serviceResponse);

            // Only codes 003 and 004 get custom bodies, both in the confirmation namespace and
            // wrapped by Soap.WrapIntoSoap.
            switch (serviceResponse.ResultCode)
            {
                case "003":  // Ack
                    {
                        return Soap.WrapIntoSoap(null,
                                                 GetSystemEventNotificationResponse
                                                     (serviceResponse,
                                                      "http://integration.example/ISSK/Confirmation/v1.0"));
                    }
                // Unlike 003, code 004 is answered as a fault, and its description is replaced by
                // a fixed text before the fault body is built from the response.
                case "004":
                    {
                        serviceResponse.WithFaultDescription("Внутренняя ошибка");  // Ибо никто ровным счетом не осознает, в чем ошибка - придется раз за разом разбирать лог
                        return Soap.WrapIntoSoap(null,
                                                 GetFaultResponse(serviceResponse, "http://integration.example/ISSK/Confirmation/v1.0"));
                    }
                // Any other system-event code, for example 000, falls back to the base response.
                default:
                    return base.GetResponseContent(serviceResponse);
            }
        }

        #endregion
    }
}
