/*
 * Accepts incoming question packages through the standard inbound pipeline. GetDocument lets the
 * base class build the document first and then fills its outer ID, number and date from the
 * infoWrapperIn envelope. GetResponseContent handles only system events with result code 000 or
 * 002, answering them with a SOAP-wrapped confirmation, and leaves every other response to the
 * base class.
 */
using RawRabbit;
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SelroTia.Services.StandardInOut;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using Microsoft.Extensions.Logging;
using Storage.Mongo;

namespace SelroTia.Services.U_MKA
{
    public class U_MKA_379_In : StandardInService
    {
        private XNamespace _inNamespace = "http://bus.ugd.mos.ru/MKA/QuestionPackageIn/v1.0";

        public U_MKA_379_In(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage,
            ServiceXmlUrlResolver<U_MKA_379_In> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument(string content)
        {
            // The ns1 prefix is bound because XPath cannot match namespaced elements without a
            // prefix mapped to their namespace.
            var namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("ns1", "http://bus.ugd.mos.ru/MKA/QuestionPackageIn/v1.0");

            var document = XDocument.Parse(content);
            
            // The base builds the document from the same content, and only the three outer fields
            // are overwritten afterwards.
            var doc = base.GetDocument(content);
            doc.OuterDocumentID = document.XPathSelectElement("/ns1:infoWrapperIn/ns1:documentID", namespaces)?.Value;
            doc.OuterDocumentNumber = document.XPathSelectElement("/ns1:infoWrapperIn/ns1:documentNumber", namespaces)?.Value;

            // If the date element is absent, OuterDateTime keeps whatever the base set. If it is
            // present but unparsable, DateTime.Parse throws FormatException. With
            // AdjustToUniversal, 12:00 at offset +03:00 is stored as 09:00 UTC.
            string docDate = document.XPathSelectElement("/ns1:infoWrapperIn/ns1:documentDate", namespaces)?.Value;
            if (docDate != null)
            {
                doc.OuterDateTime = DateTime.Parse(docDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }

            return doc;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                // A system event with any other code, and every non-system response, falls through
                // to the base formatting.
                if (serviceResponse.ResultCode == "000" || serviceResponse.ResultCode == "002")
                {
                    return Common.Soap.WrapIntoSoap(null,
                        GetSystemEventNotificationResponse(serviceResponse, "http://bus.ugd.mos.ru/000/Confirmation/v1.0"));
                }
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
