/*
 * Builds the stored document record for an incoming notice of change of organization. It adds the
 * package documentID, the application number as the outer document number and the application date
 * as the outer date.
 */
using System;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Configuration;
using Storage.Mongo;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Globalization;

namespace SelroTia.Services.S_001_005 {
    public class S_001_005_01 : StandardInService {
        public S_001_005_01 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_005_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument (string content) {
            var document = base.GetDocument (content);
            var docNamespaceManager = new XmlNamespaceManager (new NameTable ());
            docNamespaceManager.AddNamespace("s1", "http://issk.ugd.mos.ru/MGSN/NoticeOfChangeOrganizationPackageIn/v1.0");
            docNamespaceManager.AddNamespace("s2", "http://issk.ugd.mos.ru/MGSN/NoticeOfChangeOrganization/v1.0");

            var doc = XDocument.Parse(content);
            document.OuterDocumentID = doc.XPathSelectElement("/s1:NoticeOfChangeOrganizationPackageIn/s1:documentID", docNamespaceManager)?.Value;
            // Both values are read from DocContent inside the notice, which lives in the s2
            // namespace beneath the s1 package root.
            document.OuterDocumentNumber = 
                doc.XPathSelectElement("/s1:NoticeOfChangeOrganizationPackageIn/s1:NoticeOfChangeOrganization/s2:DocContent/s2:EvAppNum", docNamespaceManager)?.Value;
            string outerDateTime = 
                doc.XPathSelectElement("/s1:NoticeOfChangeOrganizationPackageIn/s1:NoticeOfChangeOrganization/s2:DocContent/s2:EvAppDate", docNamespaceManager)?.Value;
            // Only a missing element is skipped; an empty or malformed date makes Parse throw. A
            // value with an offset is converted to UTC by AdjustToUniversal.
            if (outerDateTime != null)
                document.OuterDateTime = DateTime.Parse(outerDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

            return document;
        }
    }
}
