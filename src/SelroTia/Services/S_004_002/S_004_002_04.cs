/*
 * Builds the outgoing ObjectAip reply from the incoming XML and chooses the SOAP envelope for each
 * result code. GetDocumentResponse renames the root, drops the inbound document ID and moves
 * payload elements from the inbound namespace into the ObjectAip namespace. GetResponseContent
 * maps codes 003 and 004 to confirmation-namespace replies.
 */
namespace SelroTia.Services.S_004_002
{
    using System.Linq;
    using System.Xml.Linq;
    using Common;
    using SelroTia.Services.StandardInOut;
    using Dal.PostgreSQL;
    using Dal.PostgreSQL.Entity;
    using RawRabbit;
    using Microsoft.Extensions.Logging;
    using Storage.Mongo;

    public class S_004_002_04 : StandardOutService
    {
        /// <summary>
        /// Matches the class name of the in-service S_004_002_03.
        /// </summary>
        public override string SupplierServiceName => "S_004_002_03";

        protected override string GetDataRequestType => "http://registry.example/MGZ/ObjectAipOut/v2.0/getData";
        protected override string ConfirmRequestType => "http://registry.example/MGZ/ObjectAipOut/v2.0/confirm";

        public S_004_002_04(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_004_002_04> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            XNamespace nsOut = @"http://registry.example/MGZ/ObjectAipOut/v2.0";
            XElement element = GetReplacedRootElement(content, nsOut, "ObjectAipServiceOut", document.ConfirmUID, true);

            XElement documentElement = element.Element(nsOut + "documentID");
            if (documentElement != null)
                documentElement.Remove();

            XNamespace nsIn = @"http://tempuri.org/";
            XNamespace nsOutAttr = @"http://registry.example/MGZ/ObjectAip/v2.0";
            element.Add(new XAttribute(XNamespace.Xmlns + "aip", nsOutAttr));

            // The elements are collected into a list first, because removing elements while
            // enumerating the live Descendants sequence would disturb the iteration.
            var elementsFromNsIn = element.Descendants().Where(x => x.Name.Namespace == nsIn).ToList();
            foreach (XElement item in elementsFromNsIn)
            {
                // Value includes descendant text, so a container with no text anywhere inside it
                // counts as empty and is removed with its subtree.
                if (item.Name.LocalName == "ParentObjectAipId" || item.Name.LocalName == "Aip" || string.IsNullOrEmpty(item.Value))
                    item.Remove();
                else
                {
                    // Removing the old declarations lets the renamed element pick up the aip
                    // prefix declared on the root when it is serialized.
                    item.Attributes().Where(e => e.IsNamespaceDeclaration).Remove();
                    item.Name = nsOutAttr + item.Name.LocalName;
                }
            }

            return element.ToString();
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent == false)
            {
                base.GetResponseContent(serviceResponse);
            }

            // Code 003 becomes a notification and 004 a fault with a fixed description and HTTP
            // 500, whether or not the response is a system event; any other code falls back to the
            // base content.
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
