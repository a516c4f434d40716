/*
 * Adds the object ID and the update time of an incoming construction-registry package to the base
 * document. Both are read by XPath, so absent elements leave the values unset instead of throwing.
 */
namespace SelroTia.Services.S_006_003
{
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using SelroTia.Services.StandardInOut;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;
    using Dal.PostgreSQL;
    using Dal.PostgreSQL.Entity;
    using System;
    using System.Globalization;

    public class S_006_003_01 : StandardInService
    {
        public S_006_003_01(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_006_003_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            Document document = base.GetDocument(content);

            var nameTable = new NameTable();
            var namespaceManager = new XmlNamespaceManager(nameTable);
            namespaceManager.AddNamespace("s1", "http://registry.example/BRANOLIO/ReestrOfConstructionsPackageIn/v1.0");
            namespaceManager.AddNamespace("s2", "http://registry.example/BRANOLIO/ReestrOfConstructions/v1.0");

            XDocument xDocument = XDocument.Parse(content);
            // The result is null when the path does not match, so OuterDocumentID may be null.
            document.OuterDocumentID = xDocument.XPathSelectElement("/s1:ReestrOfConstructionsPackageIn/s1:ReestrOfConstructionsObject/s2:ObjectID", namespaceManager)?.Value;

            string updateDateTimeString = xDocument.XPathSelectElement("/s1:ReestrOfConstructionsPackageIn/s1:ReestrOfConstructionsObject/s2:UpdateDateTime", namespaceManager)?.Value;
            // An absent or empty UpdateDateTime keeps whatever OuterDateTime the base document
            // set. A present value is parsed with the invariant culture, and AdjustToUniversal
            // turns one carrying a +03:00 offset into UTC three hours earlier; a malformed value
            // throws a FormatException.
            if (!string.IsNullOrEmpty(updateDateTimeString))
                document.OuterDateTime = DateTime.Parse(updateDateTimeString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

            return document;
        }
    }
}
