/*
 * Load service built on U_MKA_In that takes its settings from its own ServiceConfig. GetDocument
 * returns the binaryData text of a resolvePackage request. It writes the request's systemID,
 * lower-cased, onto the Config object instead of returning it.
 */
using Dal.PostgreSQL;
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SelroTia.Services.U_MKA;

namespace SelroTia.Services.U_ISOGD.Post
{
    public class U_ISOGD_307 : U_MKA_In
    {
        private readonly ServiceConfig<U_ISOGD_307, U_MKA_Config> U_ISOGD_307_Config;

        /// <summary>
        /// Config is read from the Custom settings of the injected ServiceConfig on each access.
        /// </summary>
        protected override U_MKA_Config Config => U_ISOGD_307_Config.Custom;

        public U_ISOGD_307(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage,
            ServiceXmlUrlResolver<U_ISOGD_307> xmlResolver, IMkaApp mkaApp, ServiceConfig<U_ISOGD_307, U_MKA_Config> serviceConfig) 
            : base(bus, dal, configCache, logger, storage, xmlResolver, mkaApp)
        {
            U_ISOGD_307_Config = serviceConfig;
        }

        protected override object GetDocument(string request)
        {
            var xDocument = XDocument.Parse(request);
            var namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("ns1", "http://gateway.citydocs.example/005/PD_ISOGD_Load/v1.0");

            var document = xDocument.XPathSelectElement("/ns1:resolvePackage/ns1:binaryData", namespaces)?.Value;
            // A request without binaryData throws ArgumentException, so no SystemID is written for
            // it.
            if (document == null)
                throw new ArgumentException("Не задан документ");

            Config.SystemID = xDocument.XPathSelectElement("/ns1:resolvePackage/ns1:systemID", namespaces)?.Value;
            // A missing systemID leaves SystemID null. A value of ABC12, for example, is written
            // as abc12.
            if (Config.SystemID != null) Config.SystemID = Config.SystemID.ToLower();

            return document;
        }
    }
}
