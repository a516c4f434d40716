/*
 * Outbound side for S_007_005_01. Documents leave with the root renamed to
 * GZKInstructionsPackageOut and the ConfirmUID placed by ReplaceRootElement. Every system-event
 * response becomes a SOAP notification in the confirmation namespace held in _notif.
 */
#region Using Directives

using System.Xml.Linq;

using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;

using SelroTia.Services.StandardInOut;

using Microsoft.Extensions.Logging;

using RawRabbit;

using Storage.Mongo;

using Common;

#endregion

namespace SelroTia.Services.S_007_005
{
    public class S_007_005_02 : StandardOutService
    {
        /// <summary>
        /// Auto-property initialised once; it must name the inbound class of this pair.
        /// </summary>
        public override string SupplierServiceName { get; } = "S_007_005_01";

        private XNamespace _notif = "http://integration.example/ISSK/Confirmation/v1.0";  // Пространство имен пакета подтверждения

        public S_007_005_02(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_007_005_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        #region Overrides of StandardOutService

        /// <inheritdoc />
        protected override string GetDocumentResponse(Document document, string content)
        {
            return ReplaceRootElement(
                content,
                "http://integration.example/MCSI/GZKInstructionsPackageOut/v1.0",
                "GZKInstructionsPackageOut",
                document.ConfirmUID
                );
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // System events are handled first and return straight away, whatever their result
            // code.
            if (serviceResponse.IsSystemEvent) return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notif));
            // Для документов формируются соответствующие пакеты
            return base.GetResponseContent(serviceResponse);
        }

        #endregion
    }
}
