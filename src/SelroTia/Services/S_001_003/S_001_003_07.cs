/*
 * Builds the outbound reply for an equivalence-control package and shapes system-event error
 * responses. The reply carries requestID, then an optional documentID and delete, then a copy of
 * the control body. In that copy, each element whose namespace differs from its parent's gets its
 * own numbered prefix declaration.
 */
using System;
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

namespace SelroTia.Services.S_001_003 {
    public class S_001_003_07 : StandardOutService {

        public override string SupplierServiceName => "S_001_003_06";

        public S_001_003_07 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_003_07> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override string GetDocumentResponse (Document document, string content) {
            var docNamespaceManager = new XmlNamespaceManager (new NameTable ());
            docNamespaceManager.AddNamespace ("s", "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalentControlIn/v1.0");

            var doc = XDocument.Parse(content);

            // The element itself is kept so that HasElements can skip a control body that has no
            // child elements.
            var actions = doc.XPathSelectElement ("/s:ConclusionOfEquivalentControlIn/s:ConclusionOfEquivalentControl", docNamespaceManager);
            var delete = doc.XPathSelectElement ("/s:ConclusionOfEquivalentControlIn/s:delete", docNamespaceManager)?.Value;

            var outNs = (XNamespace) "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalentControlOut/v1.0";
            var response = new XElement (outNs + "ConclusionOfEquivalentControlOut", 
                new XAttribute (XNamespace.Xmlns + "NS1", outNs), 
                new XElement (outNs + "requestID", document.ConfirmUID)
            );

            if(!string.IsNullOrEmpty(document.OuterDocumentID)) response.Add (new XElement (outNs + "documentID", document.OuterDocumentID));
            if(!string.IsNullOrEmpty(delete)) response.Add (new XElement (outNs + "delete", delete));
            
            if (actions != null && actions.HasElements) {
                // Numbering starts at 2 because NS1 is already the root's prefix for the outbound
                // namespace.
                int counter = 2;
                foreach (var element in actions.Descendants()) {
                    var elementNamespace = element.Name.Namespace;
                    // Only elements whose namespace differs from their parent's are renumbered, in
                    // document order, after their existing xmlns declarations are removed. The
                    // first such element gets NS2 and the next NS3, and a namespace that reappears
                    // further down gets a new number.
                    if (!elementNamespace.Equals(element.Parent.Name.Namespace)) {
                        element.Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
                        // XNamespace.Xmlns + "NS" renders as an expanded name, and appending the
                        // counter yields a name that XAttribute reads as xmlns:NS2, xmlns:NS3 and
                        // so on.
                        element.Add(new XAttribute ($"{XNamespace.Xmlns + "NS"}{counter}", elementNamespace.NamespaceName));
                        counter++;
                    }
                }

                // The prefixed nodes are still attached to the request tree, so LINQ to XML copies
                // them into the new wrapper.
                response.Add (new XElement (outNs + "ConclusionOfEquivalentControl", actions.Nodes ()));
            }

            return response.ToString ();
        }

        public override string GetResponseContent (ServiceResponse serviceResponse) {

            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);

            switch (serviceResponse.ResultCode) {
                // Code 004 is answered with HTTP 500, a fixed fault description and a SOAP fault
                // built against the confirmation namespace. Other system events and all non-system
                // responses use the base handling.
                case "004":
                    serviceResponse.WithHttpCode (500).WithFaultDescription("Внутренняя ошибка");
                    return Soap.WrapIntoSoap (null, GetFaultResponse(serviceResponse, "http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0"));
                default:
                    return base.GetResponseContent (serviceResponse);
            }
        }
    }
}
