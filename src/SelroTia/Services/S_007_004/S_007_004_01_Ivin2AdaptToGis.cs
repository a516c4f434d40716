/*
 * Inbound adapter for RGIKDecisions packages that publishes under urn:publishData. It sets the
 * package documentID and the session date on the base Document. The body uses the same
 * GZKDecisions namespace as the S_007_003 decisions, so only the s1 package namespace and the ID
 * path differ.
 */
#region Using Directives

using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System;
using System.Globalization;

#endregion

namespace SelroTia.Services.S_007_004
{
    /// <summary>
    /// Прием ИВов и проекта РТ из АИСУП в ВИС "План ГПЗУ"
    /// </summary>
    public class S_007_004_01 : StandardInService
    {
        #region Overrides of Service

        protected override string PublishRequestType
        {
            get => "urn:publishData";
        }

        #endregion

        public S_007_004_01(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_007_004_01> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        /// <inheritdoc />
        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s1", "http://integration.example/MCSI/RGIKDecisionsPackageIn/v1.0");
            namespaceManager.AddNamespace("s2", "http://integration.example/MCSI/GZKDecisions");
            var xDoc = XDocument.Parse(content);
            // Unlike S_007_003_01, the ID comes from documentID directly under the package root,
            // not from the body. A missing element gives null.
            document.OuterDocumentID = xDoc.XPathSelectElement("/s1:RGIKDecisionsPackageIn/s1:documentID", namespaceManager)?.Value;
            var xmlDecisionDate = xDoc.XPathSelectElement("/s1:RGIKDecisionsPackageIn/s1:document/s2:SessionRG/s2:SessionDate", namespaceManager)?.Value;
            // A missing session date leaves OuterDateTime untouched. A present one is parsed
            // invariantly, with offset values converted to UTC.
            if (xmlDecisionDate != null) document.OuterDateTime = DateTime.Parse(xmlDecisionDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            return document;
        }
    }
}
