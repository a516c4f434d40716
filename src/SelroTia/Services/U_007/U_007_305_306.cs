/*
 * Turns an incoming PKR XML message into one transform document per pkr record.
 * GetOdopmRequestDocuments parses the request content and selects every pkr element under the
 * pkrList root in the PKR namespace. It hands each one to WrapPkr, which copies the record's child
 * values into a Catalog of Items and DicItems. The keys and dictionary ids for those entries come
 * from U_007_305_306Config. The results are collected eagerly, so one record with a missing
 * required tag or an unknown action fails the whole request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using RawRabbit;
using Dal.PostgreSQL;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Storage.Mongo;

namespace SelroTia.Services.U_007
{   
    public class U_007_305_306 : U_ODOPM_In
    {
        /// <summary>
        /// Supplies the base class with the element name for this service, given as the Cyrillic
        /// string.
        /// </summary>
        protected override string OdopmRequestDocumentElementName
        {
            get
            {
                return @"ПКР";
            }
        }

        /// <summary>
        /// Both XPath queries bind their ns1 prefix to this namespace, so pkr elements in any other
        /// namespace or in no namespace are never matched.
        /// </summary>
        XNamespace _pkr = @"http://bus.registry.example/007/PKR/v1.1";

        /// <summary>
        /// Source of every Key, DicId and CatalogId written into the output, all read through its
        /// Custom object.
        /// </summary>
        private readonly ServiceConfig<U_007_305_306, U_007_305_306Config> U_007_305_306Config;

        public U_007_305_306(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_007_305_306> xmlResolver, ServiceConfig<U_007_305_306, U_007_305_306Config> serviceConfig) : base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            U_007_305_306Config = serviceConfig;
        }

        #region IServiceClientMessageDispatch Members

        /// <summary>
        /// XDocument.Parse throws on malformed content. If the root is not ns1:pkrList, or it has
        /// no pkr children, the result is an empty array. ToArray runs WrapPkr on every record
        /// immediately, so the first bad record's exception escapes here and no documents are
        /// returned.
        /// </summary>
        protected override IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
        {
            var xdoc = XDocument.Parse(request.Content);
            // XPath 1.0 cannot match namespaced elements without a prefix, so the PKR namespace is
            // bound to ns1 for the query below.
            XmlNamespaceManager nm = new XmlNamespaceManager(new NameTable());
            nm.AddNamespace("ns1", _pkr.NamespaceName);
            // В ПКР выделяем полезную нагрузку

            return xdoc.XPathSelectElements("/ns1:pkrList/ns1:pkr", nm).Select(WrapPkr).ToArray();
        }

        
        /// <summary>
        /// Builds one Transform document from a single pkr element. The closures below read only
        /// its direct children in the PKR namespace.
        /// </summary>
        private XDocument WrapPkr(XElement pkr)
        {
            // A fresh manager is built for each record because the queries in the closures need
            // the ns1 binding too.
            XmlNamespaceManager nm = new XmlNamespaceManager(new NameTable());
            nm.AddNamespace("ns1", _pkr.NamespaceName);

            // Collapses the source action into the two catalog actions. "added" and "modified"
            // both become "added", and "deleted" stays "deleted". Matching is case-sensitive, so
            // "Added" or an empty string throws.
            Func<string, string> formatActionForOdopm = action =>
            {
                switch (action)
                {
                    case "added": case "modified": return "added";
                    case "deleted": return "deleted";
                }

                throw new ArgumentException($"Action {action} не поддерживается");
            };

            // True only when the child exists and has non-empty text. This decides whether the
            // optional ZAYAVITEL Item and FUNK_NAZ DicItem are emitted at all.
            Func<string, bool> isXelementSet = tagname => !string.IsNullOrEmpty(pkr.XPathSelectElement($"ns1:{tagname}", nm)?.Value);

            // Throws only when the child element is absent. A present but empty element returns ""
            // and produces an empty Value rather than an error.
            Func<string, string> xelementGetValue = tagname =>
            {
                var val = pkr.XPathSelectElement($"ns1:{tagname}", nm)?.Value;
                // The message names the missing tag, which identifies the failing field of the
                // record.
                if (val == null)  throw new ArgumentException($"{tagname} не задан в ПКР");
                return val;
            };

            

            // Constructor arguments are evaluated left to right, so the first missing required
            // tag, starting with DOC_NUM, decides which exception is raised. The conditional
            // entries below yield null when their tag is unset, and LINQ to XML ignores null
            // content, so those elements are simply omitted. A null config key produces an empty
            // Key element. In each record UIDNFTN is written twice: once under the
            // system_object_id key with Pk set to true, serialized as "true", and once under its
            // own UIDNFTN key.
            return new XDocument(
                new XElement("Transform",
                    new XElement("ServiceId", Id),
                    new XElement("Data",
                        new XElement("OdopmMessage",

                            // /ns1:pkrList/ns1:pkr/ns1:DOC_NUM


                            new XElement("DOC_NUM", xelementGetValue("DOC_NUM")),



                            new XElement("Catalog",
                                new XElement("CatalogId", U_007_305_306Config.Custom.OdopmCatalogId),
                                new XElement("ItemAction", formatActionForOdopm(xelementGetValue("Action"))),


                                new XElement("Items",

                                    // ЭОД 4158 (Одна сделка по ВНЖ - «ПКР_305_Окна входа в МФЦ, окна экстерриториального приема»):
                                    // Добавлять новую запись в ОДОПМ только если записи с таким же «уидСистемыОбъекта» нет в ОДОПМ.
                                    new XElement("Item",
                                        new XElement("Comment", @"system_object_id"),
                                        new XElement("Key", U_007_305_306Config.Custom.system_object_id),
                                        new XElement("Value", xelementGetValue("UIDNFTN")),
                                        new XElement("Pk", true)),
                                    
                                    new XElement("Item",
                                        new XElement("Comment", @"UIDNFTN"),
                                        new XElement("Key", U_007_305_306Config.Custom.UIDNFTN),
                                        new XElement("Value", xelementGetValue("UIDNFTN"))),

                                    new XElement("Item",
                                        new XElement("Comment", @"DOC_NUM"),
                                        new XElement("Key", U_007_305_306Config.Custom.DOC_NUM),
                                        new XElement("Value", xelementGetValue("DOC_NUM"))),

                                    new XElement("Item",
                                        new XElement("Comment", @"DOC_DATE"),
                                        new XElement("Key", U_007_305_306Config.Custom.DOC_DATE),
                                        new XElement("Value", xelementGetValue("DOC_DATE"))),

                                    new XElement("Item",
                                        new XElement("Comment", @"NAME"),
                                        new XElement("Key", U_007_305_306Config.Custom.NAME),
                                        new XElement("Value", xelementGetValue("NAME"))),

                                    new XElement("Item",
                                        new XElement("Comment", @"Location"),
                                        new XElement("Key", U_007_305_306Config.Custom.Location),
                                        new XElement("Value", xelementGetValue("Location"))),

                                    new XElement("Item",
                                        new XElement("Comment", @"Address"),
                                        new XElement("Key", U_007_305_306Config.Custom.Address),
                                        new XElement("Value", xelementGetValue("Address"))),

                                    /* метод не запретит - это заявитель - он должен быть у послуги */

                                    // /ns1:pkrList/ns1:pkr/ns1:ZAYAVITEL Item (string)Заявитель
                                    isXelementSet("ZAYAVITEL")
                                      ? new XElement("Item",
                                        new XElement("Comment", @"ZAYAVITEL"),
                                        new XElement("Key", U_007_305_306Config.Custom.ZAYAVITEL),
                                        new XElement("Value", xelementGetValue("ZAYAVITEL")))
                                      : null),



                                new XElement("DicItems",

                                    new XElement("DicItem",
                                        new XElement("Comment", @"AdmArea"),
                                        new XElement("Key", U_007_305_306Config.Custom.AdmArea),
                                        new XElement("Value", xelementGetValue("AdmArea")),
                                        new XElement("DicId", U_007_305_306Config.Custom.AdmArea_DicId)),

                                    new XElement("DicItem",
                                        new XElement("Comment", @"District"),
                                        new XElement("Key", U_007_305_306Config.Custom.District),
                                        new XElement("Value", xelementGetValue("District")),
                                        new XElement("DicId", U_007_305_306Config.Custom.District_DicId)),

                                    /* метод не запретит - не все экземпляры содержат соотвествующие теги */

                                    // /ns1:pkrList/ns1:pkr/ns1:FUNK_NAZ FUNK_NAZ
                                    isXelementSet("FUNK_NAZ")
                                      ? new XElement("DicItem",
                                        new XElement("Comment", @"FUNK_NAZ"),
                                        new XElement("Key", U_007_305_306Config.Custom.FUNK_NAZ),
                                        new XElement("Value", xelementGetValue("FUNK_NAZ")),
                                        new XElement("DicId", U_007_305_306Config.Custom.FUNK_NAZ_DicId))
                                      : null)

                                )
                            )
                        )
                    )
                );
        }
        #endregion
    }
    
    /// <summary>
    /// Deserialized settings for this service. The string properties are attribute keys placed in
    /// Key elements. The int properties identify the catalog and the dictionaries, and default to 0
    /// when unset.
    /// </summary>
    public class U_007_305_306Config
    {
        /// <summary>
        /// Written as the DicId of the AdmArea DicItem. The other DicId properties work the same
        /// way for District and FUNK_NAZ.
        /// </summary>
        public int AdmArea_DicId { get; set; }

        public int District_DicId { get; set; }

        /* ключ Id справочника ФУНК_НАЗ */
        public int FUNK_NAZ_DicId { get; set; }

        /// <summary>
        /// Written once per document as CatalogId, identical for every record of the request.
        /// </summary>
        public int OdopmCatalogId { get; set; }



        /* ключ Атрибута system_object_id */
        public string system_object_id { get; set; }

        /* ключ Атрибута UIDNFTN */
        public string UIDNFTN { get; set; }
        /* ключ Атрибута DOC_NUM */
        public string DOC_NUM { get; set; }
        /* ключ Атрибута DOC_DATE */
        public string DOC_DATE { get; set; }
        /* ключ Атрибута NAME */
        public string NAME { get; set; }
        /* ключ Атрибута Location */
        public string Location { get; set; }
        /* ключ Атрибута Address */
        public string Address { get; set; }
        /* ключ Атрибута AdmArea */
        public string AdmArea { get; set; }
        /* ключ Атрибута District */
        public string District { get; set; }
        /* ключ Атрибута FUNK_NAZ */
        public string FUNK_NAZ { get; set; }
        /* ключ Атрибута ZAYAVITEL */
        public string ZAYAVITEL { get; set; }
    }
}
