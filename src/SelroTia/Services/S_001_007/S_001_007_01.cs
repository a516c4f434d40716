/*
 * Fills the Document for an incoming InspectionOfActPackageIn package. After the base builds it,
 * the content is parsed again and three values are read: the package documentID, plus the EvAktNum
 * number and EvAktDate date from the nested ActCheck element. Elements that are absent leave their
 * field unset.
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

namespace SelroTia.Services.S_001_007
{
    public class S_001_007_01 : StandardInService
    {
        public S_001_007_01(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_001_007_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);

            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s1", "http://issk.ugd.mos.ru/MGSN/InspectionOfActPackageIn/v1.0");
            nsm.AddNamespace("s2", "http://issk.ugd.mos.ru/MGSN/InspectionOfAct/v1.0");

            var doc = XDocument.Parse(content);
            document.OuterDocumentID = doc.XPathSelectElement("/s1:InspectionOfActPackageIn/s1:documentID", nsm)?.Value;
            // The number and the date both sit two levels deeper than documentID, under
            // DocContent/ActCheck in the s2 namespace. If any step of the path is missing, the
            // call yields null rather than throwing.
            document.OuterDocumentNumber = doc.XPathSelectElement("/s1:InspectionOfActPackageIn/s1:InspectionOfAct/s2:DocContent/s2:ActCheck/s2:EvAktNum", nsm)?.Value;

            var date = doc.XPathSelectElement("/s1:InspectionOfActPackageIn/s1:InspectionOfAct/s2:DocContent/s2:ActCheck/s2:EvAktDate", nsm)?.Value;
            // An empty EvAktDate element would reach DateTime.Parse as "" and throw. A value
            // carrying an offset is converted to UTC, so +03:00 at 12:00 becomes 09:00.
            if (date != null)
            {
                document.OuterDateTime = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }

            return document;
        }
    }
}
