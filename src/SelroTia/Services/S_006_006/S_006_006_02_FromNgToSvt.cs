/*
 * Outbound side for documents received by S_006_006_01. GetDocumentResponse first gives every
 * GEOMETRY element in the MSG_RC_ObjectNG namespace an xlink:type of simple when it lacks one. It
 * then renames the root to ObjectNGOut with the ConfirmUID. GetResponseContent wraps every
 * system-event response as a SOAP notification, adjusting one description first.
 */
#region Using Directives

using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using Common;

#endregion

namespace SelroTia.Services.S_006_006
{
    /// <summary>
    /// Предоставление уведомления о получении измененных документов для СВТ - НГ (служебное)
    /// </summary>
    public class S_006_006_02 : StandardOutService
    {
        public override string SupplierServiceName => "S_006_006_01";
        protected override string ConfirmRequestType { get => "http://integration.example/MSG_RC/ObjectNGOut/v1.0/confirm"; }


        public S_006_006_02(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_006_006_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }
        #region Overrides of StandardOutService

        /// <inheritdoc />
        protected override string GetDocumentResponse(Document document, string content)
        {
            //MSG_RC tag messed here
            XNamespace namespaceToTranslate = "http://xmlns.oracle.com/MSG_RC_ObjectNG";
            XNamespace xlinkNamespace = "http://www.w3.org/1999/xlink";
            var doc = XDocument.Parse(content);
            // Matches GEOMETRY at any depth. Adding attributes while the loop walks this lazy
            // query neither adds nor removes nodes from the walk.
            var nodesToTransform = from x in doc.DescendantNodes().OfType<XElement>()
                                   where x.Name == namespaceToTranslate + "GEOMETRY"
                                   select x;
            foreach (var node in nodesToTransform)
            {

                // An existing xlink:type keeps its value, so running this twice on the same
                // content changes nothing more.
                if (node.Attribute(xlinkNamespace + "type") == null)
                {
                    node.Add(new XAttribute(xlinkNamespace + "type", "simple"));
                }
            }
            // The modified tree is serialised again so the added attributes reach
            // ReplaceRootElement. If no xlink prefix is declared, LINQ to XML writes a generated
            // one.
            return ReplaceRootElement(doc.ToString(), "http://integration.example/MSG_RC/ObjectNGOut/v1.0", "ObjectNGOut", document.ConfirmUID);
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);  // Для документов - пока что все плохо, см. далее
            // A 003 event whose description mentions an invalid requestID gets an English text
            // reporting zero matches instead.
            if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
            {
                serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
            }
            // Every system event ends here as a notification, 004 included.
            return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://integration.example/ISSK/Confirmation/v1.0"));
        }

        #endregion
    }
}
