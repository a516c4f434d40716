/*
 * Variant of S_018_001_02 whose CheckService returns true only for packages with documentAction 1
 * or type_doc draft. All other behaviour is inherited.
 */
using Common;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelroTia.Services.S_018_001
{
    /// <summary>
    /// Черновики
    /// Регистрационный код сервиса – S_018_001_01_draft
    /// </summary>
    public class S_018_001_02_draft : S_018_001_02
    {
        /// <summary>
        /// It takes the resolver typed for S_018_001_02, as the base constructor requires.
        /// </summary>
        public S_018_001_02_draft(IBusClient bus,
            IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_018_001_02> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected override bool CheckService(string content)
        {
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s1", docIn.NamespaceName);
            nsManager.AddNamespace("s2", doc.NamespaceName);

            var x = XDocument.Parse(content);

            var mode = x.XPathSelectElement("/s1:ConclusionsInformationIn/s1:documentAction", nsManager)?.Value;
            // documentAction 1 passes regardless of type_doc, so such a package also passes the
            // exdrawing check.
            if (mode != null && mode == "1")
            {
                return true;
            }

            var docType = x.XPathSelectElement("/s1:ConclusionsInformationIn/s1:documentData/s2:document/s2:type_doc", nsManager)?.Value;
            // Lowercasing makes Draft and DRAFT pass too. A missing type_doc or any other value
            // gives false, and malformed XML throws.
            if (docType != null && docType.ToLower() == "draft")
            {
                return true;
            }

            return false;
        }
    }
}
