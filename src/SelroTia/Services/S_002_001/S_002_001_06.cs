/*
 * Fills the Document for an incoming ConclusionOfExpertiseControlIn package by reading its
 * documentID. It also cleans the stored content through CorrectMessage.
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
    public class S_002_001_06 : StandardInService
    {
        public S_002_001_06 (IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_002_001_06> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);

            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s", "http://issk.ugd.mos.ru/MGE/ConclusionOfExpertiseControlIn/v1.0");

            var doc = XDocument.Parse(content);
            document.OuterDocumentID = doc.XPathSelectElement("/s:ConclusionOfExpertiseControlIn/s:documentID", nsm)?.Value;

            return document;
        }

        protected override void CorrectMessage(ServiceRequest msg)
        {
            var doc = XDocument.Parse(msg.Content);

            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("a", "http://issk.ugd.mos.ru/MGE/ConclusionOfExpertiseControlIn/v1.0");

            var root = doc.XPathSelectElement("/a:ConclusionOfExpertiseControlIn", nsm);
            // Content whose root is not ConclusionOfExpertiseControlIn in this namespace is left
            // as it is.
            if (root != null)
            {
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
                // The attribute is removed only if it exists. The content is then serialized
                // again, which reindents it and drops any XML declaration.
                root.Attribute(xsi + "schemaLocation")?.Remove();

                msg.Content = doc.ToString();
            }
        }
    }
}
