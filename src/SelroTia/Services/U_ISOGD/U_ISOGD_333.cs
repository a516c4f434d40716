/*
 * Replaces the U_ISOGD_Post parsing for a request whose resolvePackage root is in a
 * document-collector namespace but whose binaryData and systemID children are unprefixed. The
 * XPath therefore looks for those children in no namespace. The binaryData text is returned, and
 * systemID is written to Config, translated through SystemIDs when an entry matches.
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
using System.Linq;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_ISOGD
{
    public class U_ISOGD_333 : U_ISOGD_Post
    {
        private readonly ServiceConfig<U_ISOGD_333, U_ISOGD_Config> U_ISOGD_333_Config;

        /// <summary>
        /// The injected settings are typed U_ISOGD_Config, which lets GetDocument cast Config back
        /// to reach SystemIDs.
        /// </summary>
        protected override U_MKA.U_MKA_Config Config => U_ISOGD_333_Config.Custom;

        public U_ISOGD_333(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage,
            ServiceXmlUrlResolver<U_ISOGD_333> xmlResolver, IMkaApp mkaApp, ServiceConfig<U_ISOGD_333, U_ISOGD_Config> serviceConfig) 
            : base(bus, dal, configCache, logger, storage, xmlResolver, mkaApp)
        {
            U_ISOGD_333_Config = serviceConfig;
        }

        protected override object GetDocument(string request)
        {
            var xDocument = XDocument.Parse(request);
            var namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("ns1", "http://IsogdDocumentLoadingModule/IDocumentCollector");

            var document = xDocument.XPathSelectElement("/ns1:resolvePackage/binaryData", namespaces)?.Value;
            if (document == null)
                throw new ArgumentException("Не задан документ");

            Config.SystemID = xDocument.XPathSelectElement("/ns1:resolvePackage/systemID", namespaces)?.Value;
            // The lookup ignores case, and the first matching From wins. With an entry From=abc
            // To=X, a systemID of ABC becomes X, while an unmatched or empty value is kept as
            // received.
            if (!string.IsNullOrEmpty(Config.SystemID) && (Config as U_ISOGD_Config).SystemIDs.Any(s => s.From.ToUpper() == Config.SystemID.ToUpper()))
            {
                Config.SystemID = (Config as U_ISOGD_Config).SystemIDs.First(s => s.From.ToUpper() == Config.SystemID.ToUpper()).To;
            }

            return document;
        }
    }
}
