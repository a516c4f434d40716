/*
 * Outgoing CollectorPackage service whose supplier is S_016_005_01. Document content is rebuilt
 * under a CollectorPackageOut root holding the document's ConfirmUID. Each system event, whatever
 * its code, is returned as a SOAP-wrapped confirmation notification.
 */
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using ServiceResponse = SelroTia.Services.ServiceResponse;

namespace SelroTia.Services.S_016_005
{
    public class S_016_005_02 : StandardOutService
    {
        public override string SupplierServiceName { get { return "S_016_005_01"; } }

        public S_016_005_02(
            IBusClient bus, 
            Dal.PostgreSQL.IDal dal,
            ILoggerFactory logger, 
            Storage.Mongo.StorageMongo storage, 
            ServiceXmlUrlResolver<S_016_005_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
        {
            return ReplaceRootElement(content, "http://issk.quaranex.mos.ru/DEPTECH/CollectorPackageOut/v1.0",
                "CollectorPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Responses other than system events take the base formatting path.
            if (!serviceResponse.IsSystemEvent)
                return base.GetResponseContent(serviceResponse);

            return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://issk.quaranex.mos.ru/ISSK/Confirmation/v1.0"));
        }
    }
}
