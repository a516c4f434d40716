/*
 * Turns an incoming AGR list into one transform document for each agr entry.
 * GetOdopmRequestDocuments parses the request content, selects each agr element and passes it to
 * WrapAgrList. WrapAgrList reads child values through local helpers and builds a
 * Transform/Data/OdopmMessage/Catalog tree. The keys, dictionary ids and catalog id in that tree
 * come from the injected config's Custom object. Both methods share the namespace field and the
 * config field set by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Common;
using RawRabbit;
using NLog;
using Dal.PostgreSQL;
using Storage.Mongo;

namespace SelroTia.Services.U_007
{
    public class U_007_301_302 : U_ODOPM_In
    {
        /// <summary>
        /// Namespace of the incoming document. Both methods bind it to the ns1 prefix, so the XPath
        /// expressions match only elements in this namespace.
        /// </summary>
        XNamespace _agr = "http://bus.ugd.mos.ru/007/AGR/v1.1";
        protected override string OdopmRequestDocumentElementName => "АГР";
        /// <summary>
        /// Injected config. WrapAgrList reads every Key, every DicId and the CatalogId from its
        /// Custom object.
        /// </summary>
        private ServiceConfig<U_007_301_302, U_007_301_302Config> U_007_301_302Config;

        public U_007_301_302(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_007_301_302> xmlResolver, ServiceConfig<U_007_301_302, U_007_301_302Config> serviceConfig) : base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            U_007_301_302Config = serviceConfig;
        }

        /// <summary>
        /// Returns one transform document for each agr child of the root agrList.
        /// </summary>
        protected override IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("ns1", _agr.NamespaceName);
            // The path is absolute, so a root other than ns1:agrList gives an empty list instead
            // of an error. ToArray runs WrapAgrList over every entry right away, so one bad entry
            // makes this call throw and no documents are returned. Malformed XML in Content makes
            // Parse throw.
            return XDocument.Parse(request.Content).XPathSelectElements("/ns1:agrList/ns1:agr", nsm)
                .Select(WrapAgrList)
                .ToArray();
        }

        /// <summary>
        /// Builds the transform for one agr element and throws ArgumentException naming the first
        /// missing tag. C# evaluates constructor arguments left to right, so DOC_NUM is checked
        /// first, then Action, then UIDNFTN.
        /// </summary>
        private XDocument WrapAgrList(XElement agr)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("ns1", _agr.NamespaceName);
            // Reduces the source action to the two catalog actions by sending modified as added;
            // for example, Action=modified gives ItemAction=added. Matching is case-sensitive, so
            // Modified, an empty value or any other text throws.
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

            // Treats an empty element the same as an absent one, unlike element below. It is used
            // only for the optional ZAYAVITEL item.
            Func<string, bool> exists = tagname =>
            {
                return !string.IsNullOrEmpty(agr.XPathSelectElement($"ns1:{tagname}", nsm)?.Value);
            };

            // Throws only when the child is absent. An empty child passes and returns an empty
            // string, so a required field can be sent blank. Value joins all descendant text of
            // the first matching child.
            Func<string, string> element = tagname =>
            {
                var value = agr.XPathSelectElement($"ns1:{tagname}", nsm)?.Value;
                if (value == null)
                    throw new ArgumentException($"{tagname} не задан в АГР");
                return value;
            };

            // UIDNFTN is written twice: once as the system_object_id item marked Pk and once as
            // its own item. When ZAYAVITEL is empty or missing, the conditional gives null, which
            // XElement skips, so Items has six entries instead of seven. Each of the three
            // DicItems carries its config DicId next to the key.
            var xml = new XDocument(
                new XElement("Transform",
                    new XElement("ServiceId", Id),
                    new XElement("Data",
                        new XElement("OdopmMessage",
                            new XElement("DOC_NUM", element("DOC_NUM")),
                            new XElement("Catalog",
                                new XElement("CatalogId", U_007_301_302Config.Custom.OdopmCatalogId),
                                new XElement("ItemAction", mapAction(element("Action"))),
                                new XElement("Items",
                                      new XElement("Item",
                                        new XElement("Comment", "system_object_id"),
                                        new XElement("Key", U_007_301_302Config.Custom.system_object_id),
                                        new XElement("Value", element("UIDNFTN")),
                                        new XElement("Pk", true)),

                                    new XElement("Item",
                                        new XElement("Comment", "UIDNFTN"),
                                        new XElement("Key", U_007_301_302Config.Custom.UIDNFTN),
                                        new XElement("Value", element("UIDNFTN"))),

                                         new XElement("Item",
                                        new XElement("Comment", "NAME"),
                                        new XElement("Key", U_007_301_302Config.Custom.NAME),
                                        new XElement("Value", element("NAME"))),

                                      new XElement("Item",
                                        new XElement("Comment", "ADRESS"),
                                        new XElement("Key", U_007_301_302Config.Custom.ADRESS),
                                        new XElement("Value", element("ADRESS"))),

                                      new XElement("Item",
                                        new XElement("Comment", "DOC_NUM"),
                                        new XElement("Key", U_007_301_302Config.Custom.DOC_NUM),
                                        new XElement("Value", element("DOC_NUM"))),

                                           new XElement("Item",
                                        new XElement("Comment", "DOC_DATE"),
                                        new XElement("Key", U_007_301_302Config.Custom.DOC_DATE),
                                        new XElement("Value", element("DOC_DATE"))),

                                      exists("ZAYAVITEL") ? new XElement("Item",
                                        new XElement("Comment", "ZAYAVITEL"),
                                        new XElement("Key", U_007_301_302Config.Custom.ZAYAVITEL),
                                        new XElement("Value", element("ZAYAVITEL"))) : null


                                     ),  
                                new XElement("DicItems",
                                       new XElement("DicItem",
                                        new XElement("Comment", "FUNK_NAZ"),
                                        new XElement("Key", U_007_301_302Config.Custom.FUNK_NAZ),
                                        new XElement("Value", element("FUNK_NAZ")),
                                       new XElement("DicId", U_007_301_302Config.Custom.FUNK_NAZ_DicId)),

                                     new XElement("DicItem",
                                        new XElement("Comment", "AdmArea"),
                                        new XElement("Key", U_007_301_302Config.Custom.AdmArea),
                                        new XElement("Value", element("AdmArea")),
                                       new XElement("DicId", U_007_301_302Config.Custom.AdmArea_DicId)),

                                       new XElement("DicItem",
                                        new XElement("Comment", "District"),
                                        new XElement("Key", U_007_301_302Config.Custom.District),
                                        new XElement("Value", element("District")),
                                       new XElement("DicId", U_007_301_302Config.Custom.District_DicId))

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
    /// Settings read through Custom by WrapAgrList. Each string property is the Key written for the
    /// source tag of the same name, the _DicId integers are the DicIds of the three dictionary
    /// items, and OdopmCatalogId is the CatalogId.
    /// </summary>
    public class U_007_301_302Config
    {
        public int FUNK_NAZ_DicId { get; set; }
        public int AdmArea_DicId { get; set; }
        public int District_DicId { get; set; }
        public int OdopmCatalogId { get; set; }

        public string system_object_id { get; set; }
        public string UIDNFTN { get; set; }
        public string NAME { get; set; }
        public string FUNK_NAZ { get; set; }
        public string ADRESS { get; set; }
        public string AdmArea { get; set; }
        public string District { get; set; }
        public string DOC_NUM { get; set; }
        public string DOC_DATE { get; set; }
        public string ZAYAVITEL { get; set; }
    }
}
