/*
 * Produces the outgoing reply for documents received by S_001_008_01. It has the base
 * ReplaceRootElement helper rebuild the stored content under a ProtocolOfAdmOffensePackageOut root
 * with ConfirmUID. Every system event, whatever its code, is answered with a SOAP-wrapped
 * notification.
 */
using System.Xml.Linq;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_001_008
{
    public  class S_001_008_02: StandardOutService
    {
        public override string SupplierServiceName { get { return "S_001_008_01"; } }
        
        XNamespace _notification  = (XNamespace)@"http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0";
        XNamespace _outPackage = (XNamespace)@"http://issk.ugd.mos.ru/MGSN/ProtocolOfAdmOffensePackageOut/v1.0";

        public S_001_008_02(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_001_008_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
            
        }
        protected override string GetDocumentResponse(Document document, string content)
        {
            // The namespace, root name and ConfirmUID are passed to the base helper. No parts of
            // the input are selected here.
            return ReplaceRootElement(content, _outPackage, "ProtocolOfAdmOffensePackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Unlike its sibling services, this one checks no ResultCode. Every system event takes
            // this branch.
            if (serviceResponse.IsSystemEvent)
                return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notification));

            return base.GetResponseContent(serviceResponse);
        }
    }
}
