/*
 * Outgoing counterpart of S_015_001_01. It rebuilds document content under an
 * ObjectsPlannedToStartupOut root carrying the document's ConfirmUID. Two kinds of system events
 * become SOAP-wrapped confirmation notifications; every other response keeps the standard output
 * format.
 */
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using ServiceResponse = SelroTia.Services.ServiceResponse;
using System.Linq;

namespace SelroTia.Services.S_015_001
{
    public class S_015_001_02 : StandardOutService
    {
        public override string SupplierServiceName { get { return "S_015_001_01"; } }

        public S_015_001_02(
            IBusClient bus, 
            Dal.PostgreSQL.IDal dal,
            ILoggerFactory logger, 
            Storage.Mongo.StorageMongo storage, 
            ServiceXmlUrlResolver<S_015_001_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
        {
            return ReplaceRootElement(content, "http://issk.quaranex.mos.ru/ISSK/ObjectsPlannedToStartupOut/v1.0",
                "ObjectsPlannedToStartupOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Ordinary responses, and system events with codes other than 003 or 004, fall through
            // to the base format.
            if (!serviceResponse.IsSystemEvent)
                return base.GetResponseContent(serviceResponse);

            // A 003 event is rewritten only when its description contains the Неверный requestID
            // text. WithDescription runs before the notification is built, so the reply carries
            // the Incorrect result size text instead.
            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
            {
                serviceResponse.WithDescription($"Incorrect result size: expected 1, actual 0");
                return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://issk.quaranex.mos.ru/ISSK/Confirmation/v1.0"));
            }

            // A 004 event is wrapped the same way but keeps its own description.
            if (serviceResponse.ResultCode == "004")
                return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://issk.quaranex.mos.ru/ISSK/Confirmation/v1.0"));

            return base.GetResponseContent(serviceResponse);
        }
    }
}
