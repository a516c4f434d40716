/*
 * Incoming HeatPackage service that publishes as urn:publishData. It fills the stored document's
 * external id, request number and request date from the HeatPackageIn payload. Before the message
 * moves on, it strips xsi:schemaLocation from the root. GetDocument only reads content, while
 * CorrectMessage rewrites msg.Content in place.
 */
using System.Xml.XPath;

namespace SelroTia.Services.S_016_002
{
    public class S_016_002_01 : Services.StandardInOut.StandardInService
    {
        public S_016_002_01(
            RawRabbit.IBusClient bus, 
            Dal.PostgreSQL.IDal dal,
            Microsoft.Extensions.Logging.ILoggerFactory logger,
            Storage.Mongo.StorageMongo storage, 
            ServiceXmlUrlResolver<S_016_002_01> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string PublishRequestType { get { return "urn:publishData"; } }

        protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var nsmgr = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
            nsmgr.AddNamespace("s1", "http://issk.quaranex.mos.ru/DEPTECH/HeatPackageIn/v1.0");
            nsmgr.AddNamespace("s2", "http://issk.quaranex.mos.ru/DEPTECH/Heat/v1.0");
            var xdoc = System.Xml.Linq.XDocument.Parse(content);
            document.OuterDocumentID = xdoc.XPathSelectElement("/s1:HeatPackageIn/s1:documentID", nsmgr)?.Value;
            // Number and date sit in a Heat element of the Heat namespace, nested in a Heat
            // wrapper of the package namespace.
            document.OuterDocumentNumber = xdoc.XPathSelectElement("/s1:HeatPackageIn/s1:Heat/s2:Heat/s2:RequestNumber", nsmgr)?.Value;
            var outerDateTimeString = xdoc.XPathSelectElement("/s1:HeatPackageIn/s1:Heat/s2:Heat/s2:RequestDate", nsmgr)?.Value;
            // An absent RequestDate leaves OuterDateTime as the base set it. A present value is
            // parsed invariantly and shifted to UTC, e.g. 10:00 at offset +03:00 becomes 07:00,
            // and text Parse cannot read throws FormatException.
            if (outerDateTimeString != null)
                document.OuterDateTime = System.DateTime.Parse(outerDateTimeString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            return document;
        }

        protected override void CorrectMessage(Services.ServiceRequest msg)
        {
            var xdoc = System.Xml.Linq.XDocument.Parse(msg.Content);
            var nsmgr = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
            nsmgr.AddNamespace("a", "http://issk.quaranex.mos.ru/DEPTECH/HeatPackageIn/v1.0");
            var root = xdoc.XPathSelectElement("/a:HeatPackageIn", nsmgr);
            // Only a HeatPackageIn root in this namespace is touched, and other content stays byte
            // for byte as received. When it matches, ToString rewrites the whole document indented
            // and without any XML declaration.
            if (root != null)
            {
                System.Xml.Linq.XNamespace ns = "http://www.w3.org/2001/XMLSchema-instance";
                root.Attribute(ns + "schemaLocation")?.Remove();
                msg.Content = xdoc.ToString();
            }
        }
    }
}
