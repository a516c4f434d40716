/*
 * Reads an incoming title package the same way U_014_308_IN does. After the base builds a
 * Document, the package's documentID, the title's Number and its CreateDate are copied onto it
 * from fixed XPath paths. System events are answered with a SOAP-wrapped confirmation rather than
 * the base response.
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
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_014
{
    public class U_014_310_IN : StandardInService
    {
        protected override string PublishRequestType => "urn:publishData";

        public U_014_310_IN(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_014_310_IN> xmlResolver) : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);

            // Two prefixes are needed because documentID sits in the wrapper namespace, while
            // Number and CreateDate belong to the nested title namespace.
            var namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("s1", "http://gateway.citydocs.example/014/TitleStoPackageIn/v2.0");
            namespaces.AddNamespace("s2", "http://gateway.citydocs.example/014/TitleStoPackage/v2.0");
            var xDocument = XDocument.Parse(content);
            // An absent element yields null here rather than an exception.
            document.OuterDocumentID = xDocument.XPathSelectElement("/s1:TitleStoPackageIn/s1:documentID", namespaces)?.Value;
            document.OuterDocumentNumber = xDocument.XPathSelectElement("/s1:TitleStoPackageIn/s1:TitleSto/s2:Number", namespaces)?.Value;
            var outerDateTimeStr = xDocument.XPathSelectElement("/s1:TitleStoPackageIn/s1:TitleSto/s2:CreateDate", namespaces)?.Value;
            // CreateDate is parsed only when present. A value with an offset becomes UTC, and
            // malformed text throws FormatException out of GetDocument.
            if (outerDateTimeStr != null)
                document.OuterDateTime = DateTime.Parse(outerDateTimeStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            return document;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Any system event returns here regardless of its result code.
            if (serviceResponse.IsSystemEvent)
            {
                return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://gateway.citydocs.example/000/Confirmation/v1.0"));
            }

            return base.GetResponseContent(serviceResponse);
        }
    }
}
