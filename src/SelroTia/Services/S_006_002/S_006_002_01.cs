/*
 * Reads an incoming construction-registry package into a new Document instead of extending the
 * base one. It sets only the service ID, the object ID and the update time.
 */
namespace SelroTia.Services.S_006_002
{
    using System;
    using System.Globalization;
    using Dal.PostgreSQL;
    using Dal.PostgreSQL.Entity;
    using SelroTia.Services.StandardInOut;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;
    using System.Xml.Linq;

    public class S_006_002_01 : StandardInService
    {
        XNamespace _inPackage = @"http://registry.example/BRANOLIO/ReestrOfConstructionsPackageIn/v1.0";
        XNamespace _reestr = @"http://registry.example/BRANOLIO/ReestrOfConstructions/v1.0";

        public S_006_002_01(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_006_002_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            XNamespace nsIn = _inPackage;
            XNamespace nsReestr = _reestr;

            XElement document = XElement.Parse(content);
            // If ReestrOfConstructionsObject is missing, objectNode is null and the initializer
            // below throws.
            XElement objectNode = document.Element(nsIn + "ReestrOfConstructionsObject");

            // ObjectID and UpdateDateTime are both required; if either is missing, Value throws a
            // NullReferenceException. With AdjustToUniversal, a time that carries a +03:00 offset
            // is stored as UTC three hours earlier.
            return new Document
            {
                ServiceID = Id,
                OuterDocumentID = objectNode.Element(nsReestr + "ObjectID").Value,
                OuterDateTime = DateTime.Parse(objectNode.Element(nsReestr + "UpdateDateTime").Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
            };
        }
    }
}
