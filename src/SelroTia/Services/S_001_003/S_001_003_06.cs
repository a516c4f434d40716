/*
 * Handles incoming equivalence-control packages. The document record gains the package's
 * documentID. Before authentication, the raw message loses its schemaLocation hint, so XSD
 * validation and everything published afterwards see the reduced XML.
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

namespace SelroTia.Services.S_001_003 {
    public class S_001_003_06 : StandardInService {
        public S_001_003_06 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_001_003_06> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument (string content) {
            var document = base.GetDocument (content);
            var docNamespaceManager = new XmlNamespaceManager (new NameTable ());
            docNamespaceManager.AddNamespace("s", "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalentControlIn/v1.0");

            var doc = XDocument.Parse(content);
            document.OuterDocumentID = doc.XPathSelectElement ("/s:ConclusionOfEquivalentControlIn/s:documentID", docNamespaceManager)?.Value;

            return document;
        }

        /// <summary>
        /// Runs first in the synchronous path, ahead of authentication. Only a root named
        /// ConclusionOfEquivalentControlIn in the control namespace is rewritten; any other root
        /// leaves the content unchanged.
        /// </summary>
        protected override void CorrectMessage (ServiceRequest msg) {
            var ns = (XNamespace) "http://issk.ugd.mos.ru/MGSN/ConclusionOfEquivalentControlIn/v1.0";
            var xsi = (XNamespace) "http://www.w3.org/2001/XMLSchema-instance";
            var docRoot = XDocument.Parse (msg.Content);
            var conclusionOfEquivalentControlInRoot = docRoot.Element (ns + "ConclusionOfEquivalentControlIn");
            if (conclusionOfEquivalentControlInRoot != null) {
                conclusionOfEquivalentControlInRoot.Attribute (xsi + "schemaLocation")?.Remove ();
                // Serializing the root element rather than the document drops the XML declaration
                // and any nodes outside the root.
                msg.Content = conclusionOfEquivalentControlInRoot.ToString ();
            }
        }

    }
}
