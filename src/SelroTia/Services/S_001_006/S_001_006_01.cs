/*
 * Fills the Document for an incoming NoticeOfEndWorksPackageIn package. The base class builds the
 * Document from the raw content, and the override then parses the same XML again to copy out the
 * package documentID, the EvIzvNum number and the EvIzvDate date.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_001_006
{
    public class S_001_006_01 : StandardInService
    {
        public S_001_006_01(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_001_006_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);

            // The prefixes s1 and s2 exist only inside this manager. The XPath matches by
            // namespace URI, so the prefixes the sender used do not matter.
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s1", "http://issk.ugd.mos.ru/MGSN/NoticeOfEndWorksPackageIn/v1.0");
            nsm.AddNamespace("s2", "http://issk.ugd.mos.ru/MGSN/NoticeOfEndWorks/v1.0");

            var doc = XDocument.Parse(content);
            document.OuterDocumentID = doc.XPathSelectElement("/s1:NoticeOfEndWorksPackageIn/s1:documentID", nsm)?.Value;
            document.OuterDocumentNumber = doc.XPathSelectElement("/s1:NoticeOfEndWorksPackageIn/s1:NoticeOfEndWorks/s2:DocContent/s2:EvIzvNum", nsm)?.Value;
            
            var date = doc.XPathSelectElement("/s1:NoticeOfEndWorksPackageIn/s1:NoticeOfEndWorks/s2:DocContent/s2:EvIzvDate", nsm)?.Value;
            // If the date is absent, OuterDateTime keeps whatever the base set. An empty element
            // gives "", which DateTime.Parse rejects with a FormatException. A time such as
            // T12:00:00+03:00 is shifted to 09:00 UTC.
            if (date!=null)
            {
                document.OuterDateTime = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }

            return document;
        }
    }
}
