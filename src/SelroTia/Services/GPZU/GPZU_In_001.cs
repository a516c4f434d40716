/*
 * Builds the stored document record for incoming GPZU data messages. It starts from the standard
 * inbound service's record, then fills the outer document ID, number and date from the message's
 * infoWrapperIn XML. GPZU_Out_001 names this service as its supplier and later reads these fields
 * back.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using System.Globalization;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.GPZU
{
    public class GPZU_In_001 : StandardInService
    {
        /// <summary>
        /// Request type that the base service uses for publishing this inbound service's data.
        /// </summary>
        protected override string PublishRequestType { get { return "urn:publishData"; } }
        public GPZU_In_001(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage
            , ServiceXmlUrlResolver<GPZU_In_001> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            // The base class builds the common record first, and only the outer-document fields
            // are added on top of it.
            Document res = base.GetDocument(content);
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(new NameTable());
            xmlnsManager.AddNamespace("s", "http://octopus.ocean/007/U_007_360_IN/v1.0");
            XDocument doc = XDocument.Parse(content);
            // The ?.Value leaves a field null when its element is absent, so a message without an
            // ID or number still produces a record.
            res.OuterDocumentID = doc.XPathSelectElement("/s:infoWrapperIn/s:documentID", xmlnsManager)?.Value;
            res.OuterDocumentNumber = doc.XPathSelectElement("/s:infoWrapperIn/s:documentNumber", xmlnsManager)?.Value;
            string dateText = doc.XPathSelectElement("/s:infoWrapperIn/s:documentDate", xmlnsManager)?.Value;
            // A missing date leaves OuterDateTime unset, but a present date that cannot be parsed
            // throws FormatException. A value with an offset is converted to UTC.
            if (dateText != null)
                res.OuterDateTime = DateTime.Parse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            return res;
        }
    }
}
