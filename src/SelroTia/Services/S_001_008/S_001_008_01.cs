/*
 * Fills the Document for an incoming ProtocolOfAdmOffensePackageIn package. It uses plain LINQ to
 * XML navigation from the root instead of XPath.
 */
using System.Xml.Linq;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_001_008
{
    public class S_001_008_01 : StandardInService
    {
        public S_001_008_01(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_001_008_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {

        }

        XNamespace _inPackage = (XNamespace)@"http://issk.ugd.mos.ru/MGSN/ProtocolOfAdmOffensePackageIn/v1.0";
        XNamespace _protocol = (XNamespace)@"http://issk.ugd.mos.ru/MGSN/ProtocolOfAdmOffense/v1.0";

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var xDocument = XElement.Parse(content);
            
            // documentID, ProtocolOfAdmOffense and DocContent are dereferenced without null
            // checks, so if any one of them is missing a NullReferenceException is thrown. Only
            // EvViolateBaseDocNum may be absent, and then OuterDocumentNumber is null.
            document.OuterDocumentID = xDocument.Element(_inPackage + "documentID").Value;
            document.OuterDocumentNumber = xDocument.Element(_inPackage + "ProtocolOfAdmOffense").Element(_protocol + "DocContent").Element(_protocol + "EvViolateBaseDocNum")?.Value;
            
            return document;
        }
    }
}
