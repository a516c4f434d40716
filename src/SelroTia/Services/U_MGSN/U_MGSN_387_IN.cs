/*
 * Accepts the inbound MGSN inspection act package and fills the document's outer fields from it.
 * The outer ID comes from the package envelope, while the number and date come from the ActCheck
 * section nested inside the act. Responses are not overridden, so the base class formats every
 * reply.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using MongoDB.Bson;
using Newtonsoft.Json;
using RawRabbit;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_MGSN{
    public class U_MGSN_387_IN : StandardInService
    {
        public U_MGSN_387_IN(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MGSN_387_IN> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var ns = new XmlNamespaceManager(new NameTable());
            // s1 is the package envelope and s2 the act content nested in it; paths below switch
            // prefix at InspectionOfAct.
            ns.AddNamespace("s1", $"http://issk.registry.example/MGSN/InspectionOfActPackageIn/v1.0");
            ns.AddNamespace("s2", $"http://issk.registry.example/MGSN/InspectionOfAct/v1.0");

            var xDoc = XDocument.Parse(content);

            document.OuterDocumentID     = xDoc.XPathSelectElement("/s1:InspectionOfActPackageIn/s1:documentID"                    , ns)?.Value;
            // Missing number or date elements leave null here; the number overwrites any value set
            // by the base class.
            document.OuterDocumentNumber = xDoc.XPathSelectElement("/s1:InspectionOfActPackageIn/s1:InspectionOfAct/s2:DocContent/s2:ActCheck/s2:EvAktNum" , ns)?.Value;
            var date                     = xDoc.XPathSelectElement("/s1:InspectionOfActPackageIn/s1:InspectionOfAct/s2:DocContent/s2:ActCheck/s2:EvAktDate" , ns)?.Value;
            if (date != null)
            {
                // Invariant culture, converted to UTC; unreadable text throws FormatException.
                document.OuterDateTime = DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            }

            return document;
        }

        
    }
}
