/*
 * Fills the Document for an incoming ConclusionOfExpertisePackageIn package. Of all the values,
 * only the package documentID is extracted, and no number or date is set.
 */
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_002_001
{
    public class S_002_001_01 : StandardInService
    {
        public S_002_001_01(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_002_001_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);

            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s", "http://issk.ugd.mos.ru/MGE/ConclusionOfExpertisePackageIn/v1.0");

            var doc = XDocument.Parse(content);
            // If documentID is absent, OuterDocumentID becomes null.
            document.OuterDocumentID = doc.XPathSelectElement("/s:ConclusionOfExpertisePackageIn/s:documentID", nsm)?.Value;

            return document;
        }
    }
}
