/*
 * Builds the outgoing construction-registry package by editing the incoming XML in place instead
 * of rebuilding it. It also chooses the SOAP replies for codes 003 and 004.
 */
namespace SelroTia.Services.S_006_003
{
    using System.Collections.Generic;
    using System.Xml.Linq;
    using Common;
    using SelroTia.Services.StandardInOut;
    using Dal.PostgreSQL;
    using Dal.PostgreSQL.Entity;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;

    public class S_006_003_02 : StandardOutService
    {
        public override string SupplierServiceName => "S_006_003_01";
        public S_006_003_02(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_006_003_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            XNamespace nsOut = "http://registry.example/BRANOLIO/ReestrOfConstructionsPackageOut/v1.0";

            XElement bodyElement = XElement.Parse(content);
            // requestID is inserted as the first child; it is already in the out namespace, so the
            // rename loop leaves it as it is.
            bodyElement.AddFirst(new XElement(nsOut + "requestID", document.ConfirmUID));

            // The unprefixed default-namespace declaration is removed so that it cannot clash with
            // the root's new namespace when the XML is serialized.
            bodyElement.Attribute("xmlns")?.Remove();
            bodyElement.Name = nsOut + "ReestrOfConstructionsPackageOut";
            // Only direct children are renamed; grandchildren keep their original namespace.
            foreach (XElement e in bodyElement.Elements())
            {
                e.Name = nsOut + e.Name.LocalName;
            }
            return bodyElement.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent == false)
            {
                base.GetResponseContent(serviceResponse);
            }

            // Same mapping as the ObjectAip out-service: 003 becomes a notification and 004 a
            // fault with HTTP 500, regardless of IsSystemEvent, and other codes use the base
            // content.
            switch (serviceResponse.ResultCode)
            {
                case "003":
                    return Soap.WrapIntoSoap(null,
                        GetSystemEventNotificationResponse(serviceResponse, @"http://registry.example/ISSK/Confirmation/v1.0"));
                case "004":
                    serviceResponse.WithFaultDescription("Внутренняя ошибка").WithHttpCode(500);
                    return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, @"http://registry.example/ISSK/Confirmation/v1.0"));
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
