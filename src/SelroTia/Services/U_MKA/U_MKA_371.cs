/*
 * Turns an incoming decision request into a CDATA payload for the U_MKA_In base pipeline, and
 * reads the question number back out of a mkaDocument wrapper that holds that CDATA. Both methods
 * parse the same decision namespace. GetDocumentNumber falls back to the base logic when no CDATA
 * is found.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;
using RawRabbit;

using Microsoft.Extensions.Caching.Memory;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using SelroTia.Apps.Interfaces;
using Common;

namespace SelroTia.Services.U_MKA
{
    public class U_MKA_371: U_MKA_In
    {
        private readonly ServiceConfig<U_MKA_371, U_MKA_Config> U_MKA_371_Config;

        /// <summary>
        /// The base class reads its settings through Config, and this service answers with the
        /// Custom part of its injected ServiceConfig.
        /// </summary>
        protected override U_MKA_Config Config { get { return U_MKA_371_Config.Custom; } }

        private XNamespace _inNamespace = "http://oasi.mos.ru/decision";

        public U_MKA_371(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage,
            ServiceXmlUrlResolver<U_MKA_371> xmlResolver, IMkaApp mkaApp, ServiceConfig<U_MKA_371, U_MKA_Config> serviceConfig)
            : base(bus, dal, configCache, logger, storage, xmlResolver, mkaApp) 
        {

            U_MKA_371_Config = serviceConfig;
        }

        protected override object GetDocument(string request)
        {
            // XDocument.Element matches only the root, so the request's root must be document in
            // the decision namespace. Any other root yields null and the ArgumentException below.
            XElement doc = XDocument.Parse(request).Element(_inNamespace + "document");
            if (doc == null)
            {
                throw new ArgumentException("Не задан документ");
            }

            // The whole element, with its namespace declarations, is serialized and wrapped as
            // CDATA, so it travels as text rather than as nested markup.
            var cdata = new XCData(doc.ToString(SaveOptions.None));
            return cdata;
        }

        protected override string GetDocumentNumber(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            // Only a CDATA first child counts. A missing path or an element child gives null and
            // sends the call to the base implementation.
            var element = xDoc.XPathSelectElement("/mkaDocument/document")?.FirstNode as XCData;
            if (element != null)
            {
                var innerDoc = XDocument.Parse(element.Value);
                // Inside the CDATA, document and decision must exist. Only a missing questionID
                // returns null instead of throwing.
                return innerDoc.Element(_inNamespace + "document").Element(_inNamespace + "decision").Element(_inNamespace + "questionID")?.Value;
            }
            return base.GetDocumentNumber(xml);
        }

        
    }
}
