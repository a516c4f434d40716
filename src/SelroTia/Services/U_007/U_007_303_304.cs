/*
 * Turns an incoming GPZU list into one transform document for each gpzu entry.
 * GetOdopmRequestDocuments parses the request content, selects each gpzu element and passes it to
 * WrapGpzu. WrapGpzu reads child values through local helpers and builds a
 * Transform/Data/OdopmMessage/Catalog tree. The keys, dictionary ids and catalog id in that tree
 * come from the config given to the constructor. The catalog tree has the same shape as the AGR
 * service beside it, but with Location and a typed DOC_DATE item in place of NAME and ADRESS, and
 * with STATUS as a dictionary item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Common;
using Dal.PostgreSQL;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NLog;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_007
{
    public class U_007_303_304 : U_ODOPM_In
    {
        /// <summary>
        /// Set once in the constructor. WrapGpzu reads every Key, every DicId and the CatalogId
        /// from its Custom object.
        /// </summary>
        private readonly ServiceConfig<U_007_303_304, U_007_303_304Config> U_007_303_304Config;
        /// <summary>
        /// Bound to the ns1 prefix in both methods, so the XPath expressions match only elements in
        /// this namespace.
        /// </summary>
        private XNamespace _gpzu = "http://bus.ugd.mos.ru/007/GPZU/v1.1";
        /// <summary>
        /// Override of the base property. The same text appears in the ArgumentException messages
        /// raised by WrapGpzu.
        /// </summary>
        protected override string OdopmRequestDocumentElementName => "ГПЗУ";


        public U_007_303_304(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger,
           StorageMongo storage, ServiceXmlUrlResolver<U_007_303_304> xmlResolver,
           ServiceConfig<U_007_303_304, U_007_303_304Config> serviceConfig) : base(bus, dal, configCache, logger,
           storage, xmlResolver)
        {
            this.U_007_303_304Config = serviceConfig;
        }

        /// <summary>
        /// Returns one transform document for each gpzu child of the root gpzuList.
        /// </summary>
        protected override IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("ns1", _gpzu.NamespaceName);
            // A root other than ns1:gpzuList gives an empty list. Because ToArray converts every
            // entry before returning, one entry with a missing tag or an unknown Action makes the
            // whole call throw. Malformed Content makes Parse throw.
            return XDocument.Parse(request.Content).XPathSelectElements("/ns1:gpzuList/ns1:gpzu", nsm)
                 .Select(WrapGpzu)
                 .ToArray();
        }

        /// <summary>
        /// Builds the transform for one gpzu element. Arguments are evaluated left to right, so
        /// when several tags are missing, the exception names the first one in output order,
        /// starting with DOC_NUM.
        /// </summary>
        private XDocument WrapGpzu(XElement gpzu)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("ns1", _gpzu.NamespaceName);
            // modified and added both become added, and deleted stays deleted. The match is
            // case-sensitive, so any other value, including an empty Action, throws.
            Func<string, string> mapAction = action =>
            {
                switch (action)
                {
                    case "added":
                    case "modified":
                        return "added";
                    case "deleted":
                        return "deleted";
                    default:
                        throw new ArgumentException($"Action {action} не поддерживается");
                }
            };

            // An empty element counts as absent here, but not in element below. The only use is
            // deciding whether the ZAYAVITEL item is emitted.
            Func<string, bool> exists = tagname =>
            {
                return !string.IsNullOrEmpty(gpzu.XPathSelectElement($"ns1:{tagname}", nsm)?.Value);
            };

            // Throws only when no matching child exists. An empty child returns an empty string,
            // and Value joins the text of all descendants of the first match.
            Func<string, string> element = tagname =>
            {
                var value = gpzu.XPathSelectElement($"ns1:{tagname}", nsm)?.Value;
                if (value == null)
                    throw new ArgumentException($"{tagname} не задан в ГПЗУ");
                return value;
            };

            // The system_object_id item marked Pk reuses the UIDNFTN value. DOC_DATE is the only
            // item that carries Type DATE. When ZAYAVITEL is empty or missing, the conditional
            // gives null, which XElement ignores, leaving five items instead of six. Each of the
            // three DicItems pairs its key with its config DicId.
            var xml = new XDocument(
                new XElement("Transform",
                    new XElement("ServiceId", Id),
                    new XElement("Data",
                        new XElement("OdopmMessage",
                            new XElement("DOC_NUM", element("DOC_NUM")),
                            new XElement("Catalog",
                                new XElement("CatalogId", U_007_303_304Config.Custom.OdopmCatalogId),
                                new XElement("ItemAction", mapAction(element("Action"))),
                                new XElement("Items",
                                      new XElement("Item",
                                        new XElement("Comment", "system_object_id"),
                                        new XElement("Key", U_007_303_304Config.Custom.system_object_id),
                                        new XElement("Value", element("UIDNFTN")),
                                        new XElement("Pk", true)),

                                    new XElement("Item",
                                        new XElement("Comment", "UIDNFTN"),
                                        new XElement("Key", U_007_303_304Config.Custom.UIDNFTN),
                                        new XElement("Value", element("UIDNFTN"))),

                                      new XElement("Item",
                                        new XElement("Comment", "DOC_NUM"),
                                        new XElement("Key", U_007_303_304Config.Custom.DOC_NUM),
                                        new XElement("Value", element("DOC_NUM"))),

                                           new XElement("Item",
                                        new XElement("Comment", "DOC_DATE"),
                                        new XElement("Key", U_007_303_304Config.Custom.DOC_DATE),
                                        new XElement("Value", element("DOC_DATE")),
                                        new XElement("Type", "DATE")),

                                     new XElement("Item",
                                        new XElement("Comment", "Location"),
                                        new XElement("Key", U_007_303_304Config.Custom.Location),
                                        new XElement("Value", element("Location"))),

                                      exists("ZAYAVITEL") ? new XElement("Item",
                                        new XElement("Comment", "ZAYAVITEL"),
                                        new XElement("Key", U_007_303_304Config.Custom.ZAYAVITEL),
                                        new XElement("Value", element("ZAYAVITEL"))) : null


                                     ),
                                     new XElement("DicItems",
                                       new XElement("DicItem",
                                        new XElement("Comment", "AdmArea"),
                                        new XElement("Key", U_007_303_304Config.Custom.AdmArea),
                                        new XElement("Value", element("AdmArea")),
                                       new XElement("DicId", U_007_303_304Config.Custom.AdmArea_DicId)),

                                       new XElement("DicItem",
                                        new XElement("Comment", "District"),
                                        new XElement("Key", U_007_303_304Config.Custom.District),
                                        new XElement("Value", element("District")),
                                       new XElement("DicId", U_007_303_304Config.Custom.District_DicId)),

                                       new XElement("DicItem",
                                        new XElement("Comment", "STATUS"),
                                        new XElement("Key", U_007_303_304Config.Custom.STATUS),
                                        new XElement("Value", element("STATUS")),
                                       new XElement("DicId", U_007_303_304Config.Custom.STATUS_DicId))

                                     )

                                 )
                            )
                         )
                     )
                );
            return xml;
        }
    }

    /// <summary>
    /// Settings read through Custom by WrapGpzu. Each string property is the Key for the source tag
    /// of the same name, each _DicId is the DicId for the AdmArea, District and STATUS items, and
    /// OdopmCatalogId fills CatalogId.
    /// </summary>
    public class U_007_303_304Config
    {
        public int AdmArea_DicId { get; set; }
        public int District_DicId { get; set; }
        public int STATUS_DicId { get; set; }
        public int OdopmCatalogId { get; set; }

        public string system_object_id { get; set; }
        public string UIDNFTN { get; set; }
        public string DOC_NUM { get; set; }
        public string DOC_DATE { get; set; }
        public string Location { get; set; }
        public string AdmArea { get; set; }
        public string District { get; set; }
        public string STATUS { get; set; }
        public string ZAYAVITEL { get; set; }
    }
}
