/*
 * Turns an inbound ISOGD confirmation message into a document record and decides how to answer it.
 * GetDocument first requires a CaseType in the registration protocol, then lets the base class
 * build the document and fills in the outer ID, number and UTC date from the XML.
 * GetResponseContent answers system events with result code 000 or 002 with a SOAP-wrapped
 * notification in the bus confirmation namespace, and passes every other response to the base
 * class.
 */
using System;
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.ISOGD
{
    public class U_ISOGD_CONF_In : StandardInService
    {
        protected override string PublishRequestType => "urn:publishData";
        public U_ISOGD_CONF_In(IBusClient bus, IDal dal, ILoggerFactory loggerFactory, StorageMongo storage, ServiceXmlUrlResolver<U_ISOGD_CONF_In> xmlResolver) : base(bus, dal, loggerFactory, storage, xmlResolver) { }

        protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
        {
            // ns1 addresses the outer infoWrapperIn envelope and ns2 the registrationProtocol
            // content nested inside it.
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("ns1", "http://gateway.citydocs.example/ISOGD/COMMON_CONF_IN/v1.0");
            ns.AddNamespace("ns2", "http://gateway.citydocs.example/ISOGD/COMMON_CONF/v1.0");
            var xDoc = XDocument.Parse(content);
            // The check runs before base.GetDocument, so a message without CaseType is rejected
            // before the base builds anything. An element that is present but empty yields an
            // empty string and passes.
            var caseType = xDoc.XPathSelectElement("/ns1:infoWrapperIn/ns1:document/ns2:registrationProtocol/ns2:CaseType", ns)?.Value;
            if (caseType == null)
                throw new ArgumentException("Неизвестный тип документа");
            var document = base.GetDocument(content);
            document.OuterDocumentID = xDoc.XPathSelectElement("/ns1:infoWrapperIn/ns1:documentID", ns)?.Value;
            document.OuterDocumentNumber = xDoc.XPathSelectElement("/ns1:infoWrapperIn/ns1:document/ns2:registrationProtocol/ns2:CaseNumber", ns)?.Value;
            var date = xDoc.XPathSelectElement("/ns1:infoWrapperIn/ns1:document/ns2:registrationProtocol/ns2:CaseDate", ns)?.Value;
            if (date != null)
            {
                // DateTime.Parse throws FormatException on unreadable text. AdjustToUniversal
                // moves a value carrying an offset such as +03:00 back three hours to UTC.
                document.OuterDateTime = DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            }
            return document;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // The nested if has no else, so system events with any other code drop through to the
            // base class.
            if (serviceResponse.IsSystemEvent)
                if(serviceResponse.ResultCode == "000" || serviceResponse.ResultCode == "002")
                     return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://bus.registry.example/000/Confirmation/v1.0"));
            return base.GetResponseContent(serviceResponse);
        }
    }
}
