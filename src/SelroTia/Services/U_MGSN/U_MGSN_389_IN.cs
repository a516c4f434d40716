/*
 * Accepts the inbound MGSN violation package and fills the document's outer ID, number and UTC
 * date from the EvViolatePackageIn root. It publishes with request type urn:publishData. System
 * events are answered in the ISSK confirmation namespace: code 000 gets a notification and any
 * other code gets a fault. All other responses go to the base class.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using MongoDB.Bson;
using Newtonsoft.Json;
using RawRabbit;
using System.Xml.XPath;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_MGSN
{
    public class U_MGSN_389_IN : StandardInService
    {
        /// <summary>
        /// Used for both the notification and the fault reply. U_MGSN_390_OUT uses the bus
        /// confirmation namespace instead.
        /// </summary>
        private XNamespace _notif = "http://issk.registry.example/ISSK/Confirmation/v1.0";
        /// <summary>
        /// A getter-only auto-property is initialized once per instance, so this value cannot
        /// change later.
        /// </summary>
        protected override string PublishRequestType { get; } = "urn:publishData";
        public U_MGSN_389_IN(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MGSN_389_IN> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("s", "http://issk.registry.example/MGSN/EvViolatePackageIn/v1.0");

            var xDoc = XDocument.Parse(content);

            // Missing elements yield null and overwrite what base.GetDocument set.
            document.OuterDocumentID = xDoc.XPathSelectElement("/s:EvViolatePackageIn/s:documentID", ns)?.Value;
            document.OuterDocumentNumber = xDoc.XPathSelectElement("/s:EvViolatePackageIn/s:documentNumber", ns)?.Value;
            var date = xDoc.XPathSelectElement("/s:EvViolatePackageIn/s:documentDate", ns)?.Value;
            if (date != null)
            {
                // Invariant culture, converted to UTC; unreadable text throws FormatException.
                document.OuterDateTime = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            return document;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Non-system responses bypass both branches and keep the base format.
            if (serviceResponse.IsSystemEvent)
            {
                if (serviceResponse.ResultCode == "000")
                {
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notif));
                }
                else
                {
                    return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _notif));
                }
            }
            return base.GetResponseContent(serviceResponse);
        }
    }
}
