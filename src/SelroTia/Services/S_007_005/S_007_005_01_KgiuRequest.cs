/*
 * Inbound adapter for GZKInstructions packages that builds its own Document instead of extending
 * the base one. The outer ID comes from OrderNumber, the number from QuestionId and the date from
 * StateDate. All three are read with LINQ to XML under the two namespace fields.
 */
#region Using Directives

using System.Xml.Linq;

using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;

using SelroTia.Services.StandardInOut;

using Microsoft.Extensions.Logging;

using RawRabbit;

using Storage.Mongo;

using System;
using System.Globalization;

#endregion

namespace SelroTia.Services.S_007_005
{
    public class S_007_005_01 : StandardInService
    {
        #region Overrides of Service

        protected override string PublishRequestType { get; } = "urn:publishData";
        
        #endregion

        public S_007_005_01(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_007_005_01> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        #region Overrides of Service
        
        protected override Document GetDocument(string content)
        {
            // If the package has no document element, root is null and the next line throws.
            var root = XElement.Parse(content).Element(_in + "document");
            var stateDateObj = (string) root.Element(_gzkInstructions + "StateDate");  // Строка, ибо (string) дает Null в случае отсутствия тега в XML
            DateTime? stateDate = null;
            if (stateDateObj != null) stateDate = DateTime.Parse(stateDateObj, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            // Only ServiceID and the three outer fields are set, and the explicit string casts
            // give null for absent elements.
            return new Document
            {
                ServiceID = Id,
                OuterDocumentID = (string) root.Element(_gzkInstructions + "OrderNumber"),
                OuterDocumentNumber = (string) root.Element(_gzkInstructions + "QuestionId"),
                OuterDateTime = stateDate,
            };
        }

        #endregion

        /// <summary>
        /// Field initialisers run before the constructor body, so both namespaces are set by the
        /// time GetDocument is called.
        /// </summary>
        private XNamespace _in = "http://integration.example/MCSI/GZKInstructionsPackageIn/v1.0";  // Пространство имен входящего файла (пакет сообщения)
        private XNamespace _gzkInstructions = "http://integration.example/MCSI/GZKInstructions";  // Пространство имен документа
    }
}
