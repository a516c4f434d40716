/*
 * Fills in the outer identifiers of an incoming register-of-constructions package on top of the
 * Document built by the base StandardInService. GetDocument parses the content a second time with
 * XDocument and registers two prefixes: s1 for the package wrapper and s2 for the document body.
 * Every XPath below needs both prefixes.
 */
#region Using Directives

using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System;
using System.Globalization;

#endregion

namespace SelroTia.Services.S_006_004
{
    /// <summary>
    /// Прием отчета мосгорзаказчика из АИСУП в ИС ГПЗУ
    /// </summary>
    public class S_006_004_01 : StandardInService
    {
        public S_006_004_01(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage,
            ServiceXmlUrlResolver<S_006_004_01> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        /// <inheritdoc />
        protected override Document GetDocument(string content)
        {
            // Starts from the base Document and changes only the outer ID, number and date. A
            // missing element gives null, and that null overwrites the ID or number.
            var document = base.GetDocument(content);
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s1",
                "http://integration.example/BRANOLIO/ReestrOfConstructionsTorlatecPackageIn/v1.0");
            namespaceManager.AddNamespace("s2", "http://integration.example/BRANOLIO/ReestrOfConstructions/v1.0");
            var xDoc = XDocument.Parse(content);
            document.OuterDocumentID =
                xDoc.XPathSelectElement("/s1:ReestrOfConstructionsTorlatecPackageIn/s1:DocumentWithId/s2:DS_ID",
                    namespaceManager)?.Value;
            document.OuterDocumentNumber =
                xDoc.XPathSelectElement(
                    "/s1:ReestrOfConstructionsTorlatecPackageIn/s1:DocumentWithId/s2:ReestrOfConstructionsObject/s2:MGSNNumber",
                    namespaceManager)?.Value;
            var updateDateTime = xDoc.XPathSelectElement(
                "/s1:ReestrOfConstructionsTorlatecPackageIn/s1:DocumentWithId/s2:ReestrOfConstructionsObject/s2:UpdateDateTime",
                namespaceManager)?.Value;
            // The date is set only when the element exists and is not empty. An unparseable value
            // makes DateTime.Parse throw, and a time of 03:00 with offset +03:00 is stored as
            // 00:00 UTC.
            if (!string.IsNullOrEmpty(updateDateTime))
                document.OuterDateTime = DateTime.Parse(updateDateTime, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal);
            return document;
        }
    }
}
