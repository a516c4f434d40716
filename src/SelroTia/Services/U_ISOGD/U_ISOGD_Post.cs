/*
 * Shared request parsing for load services built on U_MKA_In. GetDocument returns the binaryData
 * text of a resolvePackage request. It then writes the request's systemID to Config, first
 * translating it through the SystemIDs table of U_ISOGD_Config. Subclasses supply Config.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_ISOGD
{
    public abstract class U_ISOGD_Post : U_MKA.U_MKA_In
    {
        public U_ISOGD_Post(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver xmlResolver, IMkaApp mkaApp) 
            : base(bus, dal, configCache, logger, storage, xmlResolver, mkaApp)
        {
        }

        protected override object GetDocument(string request)
        {
            var xDocument = XDocument.Parse(request);
            var namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("ns1", "http://gateway.citydocs.example/ISOGD/COMMON_ISOGD_Load/v1.0");

            var document = xDocument.XPathSelectElement("/ns1:resolvePackage/ns1:binaryData", namespaces)?.Value;
            // A request lacking binaryData throws ArgumentException before Config is touched.
            if (document == null)
                throw new ArgumentException("Не задан документ");

            Config.SystemID = xDocument.XPathSelectElement("/ns1:resolvePackage/ns1:systemID", namespaces)?.Value;
            // The as cast gives null unless the subclass's Config is a U_ISOGD_Config. Both sides
            // are upper-cased, so From=abc matches ABC, and the first match's To replaces the
            // value.
            if (!string.IsNullOrEmpty(Config.SystemID) && (Config as U_ISOGD_Config).SystemIDs.Any(s => s.From.ToUpper() == Config.SystemID.ToUpper()))
            {
                Config.SystemID = (Config as U_ISOGD_Config).SystemIDs.First(s => s.From.ToUpper() == Config.SystemID.ToUpper()).To;
            }

            return document;
        }
    }
}
