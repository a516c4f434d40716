/*
 * Produces the PrescriptionMGSNPackageOut reply for documents received by S_001_009_01, using the
 * base ReplaceRootElement helper with ConfirmUID. For system events it answers codes "003" and
 * "004" with a SOAP-wrapped notification and leaves all others to the base.
 */
using System.Xml.Linq;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_001_009
{
    public class S_001_009_02 : StandardOutService
    {
        public override string SupplierServiceName { get { return "S_001_009_01"; } }
        
        public S_001_009_02(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_001_009_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            XNamespace msNamespace = @"http://issk.ugd.mos.ru/MGSN/PrescriptionMGSNPackageOut/v1.0";
            return ReplaceRootElement(content, msNamespace, "PrescriptionMGSNPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
                return base.GetResponseContent(serviceResponse);

            // ResultDescription is read only when the code is "003", and it must contain the exact
            // text given. WithDescription is then called with a fixed English message before the
            // notification is built from the same object.
            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
            {
                serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");

                return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, @"http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0"));
            }

            // Code "004" is wrapped without any description handling.
            if (serviceResponse.ResultCode == "004")
            {
                return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, @"http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0"));
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
