/*
 * Adds the package's own document identifier to the common document record built by the base
 * in-service, which then stores that record during asynchronous processing.
 */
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

namespace SelroTia.Services.S_001_003 {
    public class S_001_003_01 : StandardInService {
        public S_001_003_01 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_003_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument (string content) {
            var document = base.GetDocument (content);
            var docNamespaceManager = new XmlNamespaceManager (new NameTable ());
            docNamespaceManager.AddNamespace("s", "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalentPackageIn/v1.0");

            var doc = XDocument.Parse(content);
            // XPath returns the first documentID directly under the package root. A missing
            // element leaves OuterDocumentID null, and an empty one gives an empty string.
            document.OuterDocumentID = doc.XPathSelectElement ("/s:ConclusionOfEquivalentPackageIn/s:documentID", docNamespaceManager)?.Value;

            return document;
        }

    }
}
