/*
 * Builds the stored document record for an incoming notice of begin works. Besides the package
 * documentID, it records the parent object ID as the outer document number and the header's
 * document date as the outer date.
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

namespace SelroTia.Services.S_001_004 {
    public class S_001_004_01 : StandardInService {
        public S_001_004_01 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_004_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument (string content) {
            var document = base.GetDocument (content);
            var docNamespaceManager = new XmlNamespaceManager (new NameTable ());
            docNamespaceManager.AddNamespace("s1", "http://issk.ugd.mos.ru/MGSN/NoticeOfBeginWorksPackageIn/v1.0");
            docNamespaceManager.AddNamespace("s2", "http://issk.ugd.mos.ru/MGSN/NoticeOfBeginWorks/v1.0");
            // s3 is needed because DocDate sits in the shared header form namespace, not in the
            // notice namespace.
            docNamespaceManager.AddNamespace("s3", "http://issk.ugd.mos.ru/MGSN/HeaderControlCommonForm/v1.0");

            var doc = XDocument.Parse(content);
            document.OuterDocumentID = doc.XPathSelectElement ("/s1:NoticeOfBeginWorksPackageIn/s1:documentID", docNamespaceManager)?.Value;
            document.OuterDocumentNumber = 
                doc.XPathSelectElement ("/s1:NoticeOfBeginWorksPackageIn/s1:NoticeOfBeginWorks/s2:DocContent/s2:ObjParentID", docNamespaceManager)?.Value;
            string outerDateTime = 
                doc.XPathSelectElement ("/s1:NoticeOfBeginWorksPackageIn/s1:NoticeOfBeginWorks/s2:DocHeader/s3:DocDate", docNamespaceManager)?.Value;
            // A missing date leaves OuterDateTime unset, but an empty or malformed one makes
            // DateTime.Parse throw a FormatException out of GetDocument. With AdjustToUniversal, a
            // value carrying an offset is converted to UTC, so 10:00+03:00 becomes 07:00.
            if (outerDateTime != null)
                document.OuterDateTime = DateTime.Parse(outerDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

            return document;
        }

    }
}
