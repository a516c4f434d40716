/*
 * Handles incoming collector packages as a standard inbound service that publishes with the
 * urn:publishData request type. It copies the package identifier, request number and request date
 * into the Document record that the base class builds. It can also strip xsi:schemaLocation from
 * the package root. Each override parses the XML on its own, so neither depends on the other.
 */
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelroTia.Services.S_016_005
{
    public class S_016_005_01 : StandardInService
    {
        protected override string PublishRequestType => "urn:publishData";

        public S_016_005_01(IBusClient bus,
            IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_016_005_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            // Only the outer fields are added. A missing identifier or number element leaves that
            // field null, and a missing date leaves the date untouched.
            var document = base.GetDocument(content);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s1", "http://integration-bus.example/DEPTECH/CollectorPackageIn/v1.0");
            nsManager.AddNamespace("s2", "http://integration-bus.example/DEPTECH/Collector/v1.0");

            var x = XDocument.Parse(content);

            document.OuterDocumentID = x.XPathSelectElement("/s1:CollectorPackageIn/s1:documentID", nsManager)?.Value;
            document.OuterDocumentNumber = x.XPathSelectElement("/s1:CollectorPackageIn/s1:Collector/s2:Collector/s2:RequestNumber", nsManager)?.Value;

            var rawDocumentDate = x.XPathSelectElement("/s1:CollectorPackageIn/s1:Collector/s2:Collector/s2:RequestDate", nsManager)?.Value;
            if (rawDocumentDate != null)
            {
                // The date is parsed with invariant culture, and a value carrying an offset is
                // converted to UTC. Text that can't be parsed throws FormatException out of this
                // method.
                document.OuterDateTime = DateTime.Parse(rawDocumentDate,
                      DateTimeFormatInfo.InvariantInfo,
                      DateTimeStyles.AdjustToUniversal);
            }

            return document;
        }

        protected override void CorrectMessage(ServiceRequest msg)
        {
            var document = XDocument.Parse(msg.Content);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("a", "http://integration-bus.example/DEPTECH/CollectorPackageIn/v1.0");
            // The lookup is namespace-aware, so a CollectorPackageIn root in another namespace
            // matches nothing and the content stays as received.
            var root = document.XPathSelectElement("/a:CollectorPackageIn", nsManager);

            if (root != null)
            {
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
                root.Attribute(xsi + "schemaLocation")?.Remove();
                // The content is re-serialized whenever the root is found, even if it had no
                // schemaLocation attribute.
                msg.Content = document.ToString();
            }
        }
    }
}
