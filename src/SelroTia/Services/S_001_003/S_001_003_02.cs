/*
 * Builds the outbound reply for an equivalence-conclusion package from the stored request content.
 * The reply root, in the outbound package namespace, always carries the confirmation UID as
 * requestID. The document ID, delete flag and conclusion body are then appended in that order,
 * each only when present.
 */
using System.Xml;
using System.Xml.Linq;
using Common;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Configuration;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Storage.Mongo;
using System.Xml.XPath;

namespace SelroTia.Services.S_001_003 {
    public class S_001_003_02 : StandardOutService {

        /// <summary>
        /// Matches the Name of the S_001_003_01 in-service, which is its runtime class name.
        /// </summary>
        public override string SupplierServiceName => "S_001_003_01";

        public S_001_003_02 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_003_02> xmlResolver) 
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override string GetDocumentResponse (Document document, string content) {
            var docNamespaceManager = new XmlNamespaceManager (new NameTable ());
            docNamespaceManager.AddNamespace ("s", "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalentPackageIn/v1.0");

            var doc = XDocument.Parse(content);

            var documentId = doc.XPathSelectElement ("/s:ConclusionOfEquivalentPackageIn/s:documentID", docNamespaceManager)?.Value;
            var actions = doc.XPathSelectElement ("/s:ConclusionOfEquivalentPackageIn/s:ConclusionOfEquivalent", docNamespaceManager)?.Nodes ();
            var delete = doc.XPathSelectElement ("/s:ConclusionOfEquivalentPackageIn/s:delete", docNamespaceManager)?.Value;

            var outNs = (XNamespace) "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalentPackageOut/v1.0";
            var response = new XElement (outNs + "ConclusionOfEquivalentPackageOut", 
                new XAttribute (XNamespace.Xmlns + "NS1", outNs), 
                new XElement (outNs + "requestID", document.ConfirmUID)
            );
            // Uses the Document's ID filled at intake rather than the content; empty and null are
            // both skipped.
            if (!string.IsNullOrEmpty(document.OuterDocumentID)) response.Add (new XElement (outNs + "documentID", document.OuterDocumentID));
            if (!string.IsNullOrEmpty(delete)) response.Add (new XElement (outNs + "delete", delete));
            // The conclusion's child nodes go under a new wrapper that declares the conclusion
            // namespace as default. They already have a parent in the parsed request, so LINQ to
            // XML copies them rather than moving them.
            if (actions != null) response.Add (new XElement (outNs + "ConclusionOfEquivalent", 
                new XAttribute ("xmlns", "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalent/v1.0"), actions));

            return response.ToString ();
        }
    }
}
