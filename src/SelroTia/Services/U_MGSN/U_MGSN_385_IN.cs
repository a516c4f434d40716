/*
 * Accepts the inbound U_MGSN_385 message, which U_MGSN_386_OUT names as its supplier. GetDocument
 * lets the base class build the record and then overwrites the outer ID, number and date with
 * values from the infoWrapperIn envelope. System events are answered in the bus confirmation
 * namespace: code 000 gets a notification and any other code gets a fault.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using System.Xml.XPath;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using Newtonsoft.Json;
using RawRabbit;
using Storage.Mongo;
using System.Xml;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_MGSN{
    public class U_MGSN_385_IN : StandardInService
    {
        /// <summary>
        /// Namespace for both the notification and the fault reply; it must match what the
        /// receiving side expects.
        /// </summary>
        private XNamespace _notif = "http://bus.registry.example/000/Confirmation/v1.0";
        public U_MGSN_385_IN(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MGSN_385_IN> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("s", "http://bus.registry.example/U_MGSN/U_MGSN_385_IN/v1.0");

            var xDoc = XDocument.Parse(content);

            // A missing element yields null, which overwrites whatever base.GetDocument put into
            // these properties.
            document.OuterDocumentID     = xDoc.XPathSelectElement("/s:infoWrapperIn/s:documentID"    , ns)?.Value;
            document.OuterDocumentNumber = xDoc.XPathSelectElement("/s:infoWrapperIn/s:documentNumber", ns)?.Value;
            var date                     = xDoc.XPathSelectElement("/s:infoWrapperIn/s:documentDate"  , ns)?.Value;
            if (date != null)
            {
                // The text is parsed with the invariant culture and converted to UTC; unreadable
                // text throws FormatException.
                document.OuterDateTime = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            return document;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Only system events are answered here; ordinary responses keep the base class format.
            if(serviceResponse.IsSystemEvent){
                if(serviceResponse.ResultCode == "000"){
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notif));
                }
                else{
                    return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _notif));
                }
            }
            return base.GetResponseContent(serviceResponse);
        }
    }
}
