/*
 * Turns an incoming construction-registry package into the reduced RDR out-package.
 * GetDocumentResponse builds a new document from scratch instead of editing the input. Its root
 * carries the confirmation UID, the delete flag and a filtered copy of the object, and Copy
 * recreates each kept field in the RDR namespace. GetResponseContent handles system events with
 * codes 003 and 004 and passes everything else to the base class.
 */
namespace SelroTia.Services.S_006_002
{
    using System.Linq;
    using Common;
    using SelroTia.Services.StandardInOut;
    using Dal.PostgreSQL;
    using Dal.PostgreSQL.Entity;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;
    using System.Xml.Linq;

    public class S_006_002_02 : StandardOutService
    {
        /// <summary>
        /// Matches the class name of the in-service S_006_002_01.
        /// </summary>
        public override string SupplierServiceName { get; } = "S_006_002_01";

        XNamespace _out = @"http://registry.example/BRANOLIO/ReestrOfConstructionsPackageRDROut/v1.0";
        XNamespace _reestrRdr = @"http://registry.example/BRANOLIO/ReestrOfConstructionsRDR/v1.0";
        XNamespace _in = @"http://registry.example/BRANOLIO/ReestrOfConstructionsPackageIn/v1.0";
        XNamespace _reestr = @"http://registry.example/BRANOLIO/ReestrOfConstructions/v1.0";
        XNamespace _notification = @"http://registry.example/ISSK/Confirmation/v1.0";

        public S_006_002_02(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_006_002_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        /// <summary>
        /// An Organizations entry is kept only when its OrganizationRole exactly equals one of
        /// these strings; a missing role, or any difference in case or spacing, excludes it.
        /// </summary>
        string[] _organizationRolesFilter = new[] { "Застройщик", "Генеральный подрядчик" };
        /// <summary>
        /// In the same way, a Powers entry passes only when its PowerName exactly matches one of
        /// these six labels.
        /// </summary>
        string[] _powerNamesFilter = new[] { "Жилая площадь, кв.м.", "Площадь нежилых помещений, кв.м.", "Количество квартир", "Количество м/мест", "Этажность", "Площадь застройки, кв.м." };

        protected override string GetDocumentResponse(Document document, string content)
        {
            XNamespace nsOut = _out;
            XNamespace nsReestrRDR = _reestrRdr;
            XNamespace nsIN = _in;
            XNamespace nsReestr = _reestr;

            XElement inElement = XElement.Parse(content);
            // If ReestrOfConstructionsObject is missing, objectNode is null and the first
            // objectNode.Element call below throws.
            XElement objectNode = inElement.Element(nsIN + "ReestrOfConstructionsObject");

            // Children appear in a fixed order: requestID, then delete if present, then the
            // object. Copy returns null for absent sources and XElement skips null content, so
            // missing optional fields simply vanish. The reestrRdr prefix is declared on the
            // object element, so nested RDR elements serialize with it. Each Lands entry gets a
            // Cadastral element, empty if the source has none, plus one DAZU per source DAZU.
            // Example: if an object has three Powers and two of their names are in the filter, two
            // Powers reach the output.
            XElement element = new XElement(nsOut + "ReestrOfConstructionsPackageOut",
                    new XElement(nsOut + "requestID", document.ConfirmUID),
                    Copy(inElement.Element(nsIN + "delete"), nsOut),
                    new XElement(nsOut + "ReestrOfConstructionsObject",
                        new XAttribute(XNamespace.Xmlns + "reestrRdr", nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "ObjectID"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "ObjectAddress"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "ObjectArea"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "ObjectDistrict"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "ConstructionWorkType"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "ConstructionStage"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "SourceOfFinance"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "ProjectSer"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "MainFunctional"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "BeginFactDate"), nsReestrRDR),
                        Copy(objectNode.Element(nsReestr + "StartUpPlanYear"), nsReestrRDR),
                        objectNode.Elements(nsReestr + "Powers")
                            .Where(node => _powerNamesFilter.Contains(node.Element(nsReestr + "PowerName")?.Value))
                            .Select(node => new XElement(nsReestrRDR + "Powers",
                                Copy(node.Element(nsReestr + "PowerName"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "PowerValue"), nsReestrRDR))),
                        objectNode.Elements(nsReestr + "Lands")
                            .Select(node => new XElement(nsReestrRDR + "Lands",
                                new XElement(nsReestrRDR + "Cadastral", Copy(node.Element(nsReestr + "Cadastral")?.Element(nsReestr + "CadastralNumber"), nsReestrRDR)),
                                node.Elements(nsReestr + "DAZU")
                                    .Select(dazu => new XElement(nsReestrRDR + "DAZU",
                                        Copy(dazu.Element(nsReestr + "DAZUType"), nsReestrRDR),
                                        Copy(dazu.Element(nsReestr + "DAZUNumber"), nsReestrRDR),
                                        Copy(dazu.Element(nsReestr + "DAZUDateStart"), nsReestrRDR),
                                        Copy(dazu.Element(nsReestr + "DAZUDateEnd"), nsReestrRDR),
                                        Copy(dazu.Element(nsReestr + "DAZUStatus"), nsReestrRDR),
                                        Copy(dazu.Element(nsReestr + "ContrName"), nsReestrRDR),
                                        Copy(dazu.Element(nsReestr + "LandUse"), nsReestrRDR))))),
                        objectNode.Elements(nsReestr + "Organizations")
                            .Where(node => _organizationRolesFilter.Contains(node.Element(nsReestr + "OrganizationRole")?.Value))
                            .Select(node => new XElement(nsReestrRDR + "Organizations",
                                Copy(node.Element(nsReestr + "OrganizationRole"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "OrganizationName"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "OrganizationShortName"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "LegalAddress"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "PostAddress"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "ORGN"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "INN"), nsReestrRDR),
                                Copy(node.Element(nsReestr + "KPP"), nsReestrRDR)))));

            // XElement.ToString writes indented XML with no XML declaration.
            return element.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                // Only system events with code 003 or 004 are handled here; a system event with
                // any other code also reaches the base response.
                if (serviceResponse.ResultCode == "003")
                {
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _notification));
                }

                if (serviceResponse.ResultCode == "004")
                {
                    // Sets the same fixed description and HTTP 500 as the other out-services, but
                    // through the properties instead of the With methods.
                    serviceResponse.FaultDescription = "Внутренняя ошибка";
                    serviceResponse.HttpCode = 500;
                    return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _notification));
                }
            }
            return base.GetResponseContent(serviceResponse);
        }

        /// <summary>
        /// Flattens a source element into a same-named element in targetNamespace that holds only
        /// its text. Attributes are dropped, and nested elements collapse into their concatenated
        /// Value, so structured input loses its shape.
        /// </summary>
        static XElement Copy(XElement node, XNamespace targetNamespace)
        {
            // Null in gives null out, which lets callers pass optional lookups straight into an
            // XElement constructor.
            if (node is null) return null;
            return new XElement(targetNamespace + node.Name.LocalName, node.Value);
        }
    }
}
