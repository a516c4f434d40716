/*
 * Incoming ObjectsPlannedToStartup service. On top of the standard incoming handling it publishes
 * as urn:publishData and tags each stored document with the external document id and the card's
 * map id from the payload.
 */
using System.Xml.XPath;

namespace SelroTia.Services.S_015_001
{
    public class S_015_001_01 : Services.StandardInOut.StandardInService
    {
        public S_015_001_01(
            RawRabbit.IBusClient bus, 
            Dal.PostgreSQL.IDal dal,
            Microsoft.Extensions.Logging.ILoggerFactory logger,
            Storage.Mongo.StorageMongo storage, 
            ServiceXmlUrlResolver<S_015_001_01> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string PublishRequestType { get { return "urn:publishData"; } }

        protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var nsmgr = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
            nsmgr.AddNamespace("s1", "http://issk.quaranex.mos.ru/ISSK/ObjectsPlannedToStartupIn/v1.0");
            nsmgr.AddNamespace("s2", "");
            var xdoc = System.Xml.Linq.XDocument.Parse(content);
            // s1 is the versioned ObjectsPlannedToStartupIn namespace and s2 is bound to the empty
            // namespace, so xml, card and mapid match unqualified elements. Any missing step
            // leaves its field null.
            document.OuterDocumentID = xdoc.XPathSelectElement("/s1:ObjectsPlannedToStartupIn/s1:documentID", nsmgr)?.Value;
            document.OuterDocumentNumber = xdoc.XPathSelectElement("/s1:ObjectsPlannedToStartupIn/s2:xml/s2:card/s2:mapid", nsmgr)?.Value;
            return document;
        }
    }
}
