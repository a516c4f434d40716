/*
 * Builds the outbound reply for a notice-of-end-works package and SOAP-wraps code 004 system
 * events; its supplier is S_001_006_01. The reply root declares the outbound namespace with the
 * prefix out and always carries the confirmation UID as requestID. It is followed by an optional
 * documentID, delete and notice body.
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
using System.Linq;
using System.Xml.XPath;

namespace SelroTia.Services.S_001_006 {
    public class S_001_006_02 : StandardOutService {

        public override string SupplierServiceName => "S_001_006_01";

        public S_001_006_02 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_006_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override string GetDocumentResponse (Document document, string content) {
            var docNamespaceManager = new XmlNamespaceManager (new NameTable ());
            docNamespaceManager.AddNamespace ("s", "http://issk.ugd.mos.ru/MGSN/NoticeOfEndWorksPackageIn/v1.0");

            var doc = XDocument.Parse(content);

            // documentID and delete both come from the request content; the Document supplies only
            // ConfirmUID.
            var documentId = doc.XPathSelectElement ("/s:NoticeOfEndWorksPackageIn/s:documentID", docNamespaceManager)?.Value;
            var delete = doc.XPathSelectElement ("/s:NoticeOfEndWorksPackageIn/s:delete", docNamespaceManager)?.Value;
            var actions = doc.XPathSelectElement ("/s:NoticeOfEndWorksPackageIn/s:NoticeOfEndWorks", docNamespaceManager)?.Nodes ();

            var outNs = (XNamespace) "http://issk.ugd.mos.ru/MGSN/NoticeOfEndWorksPackageOut/v1.0";
            var response = new XElement (outNs + "NoticeOfEndWorksPackageOut", 
                new XAttribute (XNamespace.Xmlns + "out", outNs), 
                new XElement (outNs + "requestID", document.ConfirmUID)
            );
            // A missing element is skipped, but an empty one still produces an empty documentID or
            // delete in the reply.
            if (documentId != null) response.Add (new XElement (outNs + "documentID", documentId));
            if (delete != null) response.Add (new XElement (outNs + "delete", delete));
            // Any() keeps an empty NoticeOfEndWorks from producing an empty wrapper. Each child is
            // re-parsed from its serialized text into a detached copy.
            if (actions != null && actions.Any ()) response.Add (new XElement (outNs + "NoticeOfEndWorks", actions.Select (ew => XElement.Parse (ew.ToString()))));

            return response.ToString ();
        }

        public override string GetResponseContent (ServiceResponse serviceResponse) {

            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);

            // Only code 004 system events get a SOAP-wrapped notification here; other codes and
            // non-system responses fall through to the base.
            switch (serviceResponse.ResultCode) {
                case "004":
                    return Soap.WrapIntoSoap (null, GetSystemEventNotificationResponse (serviceResponse, "http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0"));
                default:
                    return base.GetResponseContent (serviceResponse);
            }
        }

    }
}
