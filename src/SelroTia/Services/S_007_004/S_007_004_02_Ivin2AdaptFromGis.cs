/*
 * Outbound side for S_007_004_01. Document packages are renamed to RGIKDecisionsPackageOut with
 * the ConfirmUID placed by ReplaceRootElement. All system-event responses, whatever their code,
 * become SOAP notifications in the confirmation namespace.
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

namespace SelroTia.Services.S_007_004
{
    /// <summary>
    /// Выдача информации по ИВ из «Плана ГПЗУ» в АИСУП
    /// </summary>
    public class S_007_004_02 : StandardOutService
    {
        /// <summary>
        /// Must match the inbound class name of this pair.
        /// </summary>
        public override string SupplierServiceName => "S_007_004_01";

        public S_007_004_02(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_007_004_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }
        
        #region Overrides of StandardOutService

        /// <inheritdoc />
        protected override string GetDocumentResponse(Document document, string content)
        {
            // Only the new root name, its namespace and the ConfirmUID are supplied here, and the
            // content is handed over as received.
            return ReplaceRootElement(content, "http://integration.example/MCSI/RGIKDecisionsPackageOut/v1.0", "RGIKDecisionsPackageOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Only document responses reach the base implementation; system events never do.
            if (!serviceResponse.IsSystemEvent)  return base.GetResponseContent(serviceResponse);
            return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://integration.example/ISSK/Confirmation/v1.0"));
        }

        #endregion
    }
}
