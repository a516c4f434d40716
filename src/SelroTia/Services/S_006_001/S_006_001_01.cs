/*
 * Handles incoming construction-registry packages. GetDocument adds the object's ID to the base
 * document. GetResponseContent answers system events with a confirmation-namespace notification
 * and leaves every other response to the base class.
 */
namespace SelroTia.Services.S_006_001
{
    using System.Xml.Linq;
    using Common;
    using Dal.PostgreSQL;
    using SelroTia.Services.StandardInOut;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;
    using Dal.PostgreSQL.Entity;

    public class S_006_001_01 : StandardInService
    {
        /// <summary>
        /// Namespace of the package wrapper; the object's own fields sit beneath it in
        /// _objectNamespace.
        /// </summary>
        XNamespace _inNamespace = @"http://registry.example/BRANOLIO/ReestrOfConstructionsPackageIn/v1.0";
        XNamespace _objectNamespace = @"http://registry.example/BRANOLIO/ReestrOfConstructions/v1.0";
        XNamespace _confirmationNamespace = @"http://registry.example/ISSK/Confirmation/v1.0";

        public S_006_001_01(IBusClient bus, IDal dal, ILoggerFactory loggerFactory, StorageMongo storage, ServiceXmlUrlResolver<S_006_001_01> xmlResolver)
            : base(bus, dal, loggerFactory, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            Document document = base.GetDocument(content);

            XElement element = XElement.Parse(content);

            // Reads ReestrOfConstructionsObject/ObjectID across two namespaces; if either element
            // is missing, Value is called on null and a NullReferenceException ends the parse.
            document.OuterDocumentID = element.Element(_inNamespace + "ReestrOfConstructionsObject").Element(_objectNamespace + "ObjectID").Value;

            return document;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // System events skip the base response entirely, whatever their result code.
            if (serviceResponse.IsSystemEvent)
            {
                return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _confirmationNamespace));
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
