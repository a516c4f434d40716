/*
 * Inbound adapter for ObjectNGIn notifications that publishes under urn:publishData. It adds the
 * outer document ID and update time to the base Document. The s1 prefix covers the package wrapper
 * and s2 the MSG_RC_ObjectNG body, which is nested as an Object inside an s1 Object element.
 */
#region Using Directives
using System;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System.Xml;
using System.Globalization;

#endregion

namespace SelroTia.Services.S_006_006
{
    /// <summary>
    /// Обработка Уведомления СВТ - НГ об изменении свойств УО (служебное)
    /// </summary>
    public class S_006_006_01 : StandardInService
    {
        #region Overrides of Service

        protected override string PublishRequestType
        {
            get => "urn:publishData";
        }

        #endregion

        public S_006_006_01(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_006_006_01> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        /// <inheritdoc />
        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s1", "http://integration.example/MSG_RC/ObjectNGIn/v1.0");
            namespaceManager.AddNamespace("s2", "http://xmlns.oracle.com/MSG_RC_ObjectNG");
            var xDoc = XDocument.Parse(content);
            // documentID sits directly under the package root, and a missing element leaves the ID
            // null.
            document.OuterDocumentID = xDoc.XPathSelectElement("/s1:ObjectNGIn/s1:documentID", namespaceManager)?.Value;
            var updateDateTime = xDoc.XPathSelectElement("/s1:ObjectNGIn/s1:Object/s2:Object/s2:UpdateDateTime", namespaceManager)?.Value;
            // Only a missing element is skipped. A present value is parsed with the invariant
            // culture and converted to UTC when it carries an offset.
            if (updateDateTime != null) document.OuterDateTime = DateTime.Parse(updateDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            return document;
        }
    }
}
