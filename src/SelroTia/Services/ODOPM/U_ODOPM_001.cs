/*
 * Handles asynchronous requests that turn a catalog message into a signed SOAP call to the ODOPM
 * service and pass its reply on. A "transform" request deserializes the OdopmMessage found under
 * /Transform/Data. It builds the catalog XML with WrapOdopmMessage, embeds that as CDATA in a
 * setDataIn envelope with WrapmCdataMessage, and republishes it to this service's own process
 * queue as a "signSendRecieve" request. That second request signs the envelope body and sends it
 * with IOdopmApp.SendCatalog. It then checks the returned statuses and either records the response
 * body as the async request's error or publishes a "publishDoc" request outbound. Dictionary
 * values are turned into ODOPM ids through a memory cache keyed per dictionary id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using Dal.PostgreSQL.Entity;


namespace SelroTia.Services.ODOPM
{
    public class U_ODOPM_001 : ServiceBase
    {
        /// <summary>
        /// Supplies the signing service URL, the ODOPM endpoint, credentials, call timeout and
        /// dictionary cache lifetime read through Custom.
        /// </summary>
        public readonly ServiceConfig<U_ODOPM_001, OdopmConfig> OdopmConfig;
        private readonly ISigningApp _signingApp;
        /// <summary>
        /// Holds raw dictionary responses from GetOdopmIdFromDictionaryByName, one entry per
        /// dictionary id.
        /// </summary>
        private readonly IMemoryCache _cache;
        private readonly IOdopmApp _odopmApp;

        public override string Name => "U_ODOPM_001";

        /// <summary>
        /// Exchanges this service subscribes to; "U_ODOPM_001.process" is where the transform step
        /// republishes its signSendRecieve request, so removing it would stop the second step from
        /// being received.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges
        {
            get
            {
                return new[]
                {
                    "U_007_301_302.outbound",
                    "U_007_303_304.outbound",
                    "U_007_305_306.outbound",
                    "U_007_313_314.outbound",
                    "U_007_315_316.outbound",
                    "U_003_322_323.outbound",
                    "U_ODOPM_383.outbound",
                    "U_MKA_391.outbound",
                    "U_MKA_392.outbound",
                    "U_ODOPM_001.process",
                };
            }
        }

        public override string SupplierServiceName => "U_ODOPM_001";

        public U_ODOPM_001(IBusClient bus, Dal.PostgreSQL.IDal dal, IMemoryCache cache, ISigningApp signingApp, ILoggerFactory logger, Storage.Mongo.StorageMongo storage, ServiceXmlUrlResolver<U_ODOPM_001> xmlResolver, IOdopmApp odopmApp, ServiceConfig<U_ODOPM_001, OdopmConfig> serviceConfig) : base(bus, dal, logger, storage, xmlResolver)
        {
            OdopmConfig = serviceConfig;
            _cache = cache;
            _signingApp = signingApp;
            _odopmApp = odopmApp;
        }

        /// <summary>
        /// Dispatches on RequestType: "transform" and "signSendRecieve" are the two steps of one
        /// send, and any other type yields InvalidRequest. Exceptions are logged and rethrown;
        /// failures inside the transform wrapping step and a non-success ODOPM status are instead
        /// written to the async request's ErrorText with an Ok response.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                msg.LogContext["service_id"] = Name;

                // Prefixes used by the XPath queries below: "s" for the SOAP envelope and "a" for
                // the ODOPM response elements.
                var ns = new XmlNamespaceManager(new NameTable());
                ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                ns.AddNamespace("a", "http://ehd.mos.com/");

                switch (msg.RequestType)
                {
                    case "transform":
                        {
                            // A missing user id is answered with Unauthorized as a system event
                            // rather than an exception, so no error is logged for it.
                            if (!msg.UserId.HasValue)
                            {
                                return ServiceResponse.Unauthorized.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithDescription("Для документа не задан UserID").AsSystemEvent();
                            }

                            if (!msg.AsyncRequestId.HasValue)
                            {
                                throw new ArgumentException("AsyncRequestId не задан");
                            }

                            var asyncRequestId = msg.AsyncRequestId.Value;

                            // The stored async request is needed before any work starts, because
                            // errors from the send are written back to it through AddError.
                            var asyncRequest = _dal.GetAsyncRequest(asyncRequestId);
                            if (asyncRequest == null)
                            {
                                throw new ArgumentException($"Не найден асинхронный запрос c ID {asyncRequestId}");
                            }

                            // получение документа в запросе
                            var requestDocument = XDocument.Parse(msg.Content);

                            //Получение контента документа
                            var documentNode = requestDocument.XPathSelectElement("/Transform/Data", ns);
                            var odopmRequestContent = documentNode?.Nodes()
                                .Aggregate("", ((b, node) => node.ToString())
                                );

                            // A missing /Transform/Data element leaves the content null and stops
                            // the request here.
                            if (odopmRequestContent == null)
                            {
                                throw new ArgumentException("Не задан документ для ОДОПМ");
                            }

                            OdopmMessage message;

                            // The content is read into the nested OdopmMessage classes, whose
                            // XmlRoot, XmlArray and XmlElement attributes fix the expected input
                            // layout.
                            var serializer = new XmlSerializer(typeof(OdopmMessage));
                            using (var sr = new System.IO.StringReader(odopmRequestContent))
                            {
                                message = (OdopmMessage)serializer.Deserialize(sr);
                            }

                            // Errors from this block, such as a dictionary name with no ODOPM id,
                            // are stored on the async request and the method still returns Ok, so
                            // the outer handler does not log or rethrow them.
                            try
                            {
                                // Builds the catalog XML, resolving dictionary values through
                                // ODOPM lookups on the way.
                                var soapOutMessageXml = await WrapOdopmMessage(message, msg.LogContext);
                                // Wraps the catalog XML in a SOAP envelope whose Body carries the
                                // "body" id that the signing step later targets.
                                var wrappedSoapOutMessageXml = WrapmCdataMessage(soapOutMessageXml);

                                // Carries DocumentId and DocumentNumber from the transform request
                                // so the signing step can copy them into the outbound document; a
                                // missing source element gives an empty element.
                                var documentDetailContent = new XDocument(
                                    new XElement("SignSendRecieve",
                                        new XElement("DocumentId", requestDocument.XPathSelectElement("/Transform/DocumentId", ns)?.Value),
                                        new XElement("DocumentNumber", requestDocument.XPathSelectElement("/Transform/DocumentNumber", ns)?.Value),
                                        new XElement("SOAPAction", ""),
                                        new XElement("Data", wrappedSoapOutMessageXml.Root)
                                    )
                                );

                                // The same RequestId, AsyncRequestId, UserId and LogContext are
                                // passed on so both steps report against one async request.
                                var signRequest = new ServiceRequest
                                {
                                    RequestId = msg.RequestId,
                                    AsyncRequestId = msg.AsyncRequestId,
                                    Content = documentDetailContent.ToString(),
                                    UserId = msg.UserId,
                                    RequestType = "signSendRecieve",
                                    LogContext = msg.LogContext,
                                };

                                // Queues the signing step instead of running it inline; it arrives
                                // back in this method as "signSendRecieve".
                                await PublishToProcess(signRequest);
                            }
                            catch (Exception e)
                            {
                                AddError(asyncRequest, e.Message);
                            }
                            return ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                        }

                    // Second step: sign the wrapped envelope, send it to ODOPM and route the
                    // answer.
                    case "signSendRecieve":
                        {
                            var requestDocument = XDocument.Parse(msg.Content);

                            var xmlToSign = requestDocument.XPathSelectElement("/SignSendRecieve/Data", ns)
                                ?.Nodes()
                                .Aggregate("", (b, node) => node.ToString());

                            if (xmlToSign == null)
                            {
                                throw new ArgumentException("Не задан документ для подписи");
                            }

                            // Unlike the transform step, no UserId check is made here; only the
                            // async request id is required.
                            if (!msg.AsyncRequestId.HasValue)
                            {
                                throw new ArgumentException("AsyncRequestId не задан");
                            }

                            var asyncRequestId = msg.AsyncRequestId.Value;

                            var asyncRequest = _dal.GetAsyncRequest(asyncRequestId);
                            if (asyncRequest == null)
                            {
                                throw new ArgumentException($"Не найден асинхронный запрос c ID {asyncRequestId}");
                            }

                            // Signs only the part marked with the "body" id, which
                            // WrapmCdataMessage places on the SOAP Body.
                            var signedMessage = await _signingApp.SignXml(msg.RequestId, OdopmConfig.Custom.SigningServiceUrl,
                                xmlToSign, new[] { "body" }, msg.LogContext);

                            // Sends the signed envelope with the configured endpoint, credentials
                            // and timeout and returns the reply as a string, which is parsed as
                            // XML next.
                            var odopmResult = await _odopmApp.SendCatalog(OdopmConfig.Custom.OdopmEndpointAddress, OdopmConfig.Custom.Username, OdopmConfig.Custom.Password, OdopmConfig.Custom.OdopmServiceTimeout, signedMessage, msg.LogContext);

                            var result = XDocument.Parse(odopmResult);

                            // Concatenates every child of the SOAP Body into one string, used
                            // either as the error text or as the outbound Content; it is null when
                            // the reply has no Body.
                            var odopmResponseContent = result.XPathSelectElement("/s:Envelope/s:Body", ns)
                                ?.Nodes()
                                .Aggregate("", (b, node) => b + node.ToString());

                            //Получение детальной информации о документе
                            var detailInfoDocument = new XDocument(
                                new XElement("OdopmDocument",
                                    new XElement("ServiceId", asyncRequest.ServiceId),
                                    new XElement("DocumentId", requestDocument.XPathSelectElement("/SignSendRecieve/DocumentId", ns)?.Value),
                                    new XElement("DocumentNumber", requestDocument.XPathSelectElement("/SignSendRecieve/DocumentNumber", ns)?.Value),
                                    new XElement("SystemObjectId", result.XPathSelectElement("/s:Envelope/s:Body/a:setDataInResponse/a:setDataResponse/a:system_object_id", ns)?.Value),
                                    new XElement("Data", result.Root)
                                 )
                             );

                            // Collects every status value returned for the setData response.
                            var statuses = result.XPathSelectElements("/s:Envelope/s:Body/a:setDataInResponse/a:setDataResponse/a:status", ns).Select(t => t.Value).ToArray();
                            // Success needs at least one status and all of them equal to "1":
                            // ["1","1"] publishes, ["1","0"] records an error, and a reply with no
                            // status element also records an error.
                            if (statuses.Length == 0 || statuses.Any(s => s != "1"))
                            {
                                // The error text is the raw response body content, so callers see
                                // ODOPM's own reply.
                                AddError(asyncRequest, odopmResponseContent);
                                return ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                            }

                            // FullSoapMessage carries the detail document with identifiers, while
                            // Content carries only the Body content.
                            var publishToOutboundRequest = new ServiceRequest
                            {
                                FullSoapMessage = detailInfoDocument.ToString(),
                                Content = odopmResponseContent,
                                RequestId = msg.RequestId,
                                AsyncRequestId = msg.AsyncRequestId,
                                RequestType = "publishDoc",
                                UserId = msg.UserId,
                                LogContext = msg.LogContext,
                            };

                            await PublishToOutbound(publishToOutboundRequest);

                            return ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                        }

                    default:
                        // Unknown request types are reported as a system event rather than thrown.
                        ServiceResponse response = ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithDescription("Неизвестная команда").AsSystemEvent();
                        return response;
                }
            }
            catch (Exception ex)
            {
                // Logs under the request's log scope, then uses a bare throw so the original stack
                // trace reaches the caller.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} async exception");
                }
                throw;
            }
        }

        /// <summary>
        /// Overwrites any earlier ErrorText and saves the async request at once.
        /// </summary>
        private void AddError(AsyncRequest asyncRequest, string error)
        {
            asyncRequest.ErrorText = error;
            _dal.UpdateAsyncRequest(asyncRequest);
        }

        /// <summary>
        /// Only the asynchronous path is implemented; a sync call throws NotImplementedException.
        /// </summary>
        protected override Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the ODOPM id for a dictionary entry name, throwing ArgumentException when the
        /// name is not found, which in the transform step becomes the async request's error.
        /// </summary>
        private async Task<string> GetOdopmIdFromDictionaryByName(int dictionaryId, string name, IDictionary<string, object> logContext)
        {
            // The whole dictionary reply is cached under "{dictionaryId}.Odopm", so several names
            // from dictionary 5 cost one GetDictionary call until the entry expires, and each name
            // lookup runs against the cached string.
            var odopmResult =
                await _cache.GetOrCreateAsync($"{dictionaryId}.Odopm", async entry =>
                {
                    // Sets the expiry before the fetch, so a cached dictionary is refetched once
                    // DictionaryCacheTimeout has passed.
                    entry.AbsoluteExpirationRelativeToNow = OdopmConfig.Custom.DictionaryCacheTimeout;
                    var result = await _odopmApp.GetDictionary(OdopmConfig.Custom.OdopmEndpointAddress, OdopmConfig.Custom.Username, OdopmConfig.Custom.Password, OdopmConfig.Custom.OdopmServiceTimeout, GetDictionaryRequest(dictionaryId).ToString(), logContext);
                    return result;
                });

            // The lookup by name is delegated to IOdopmApp, which receives the cached reply text;
            // a null result means no match.
            var odopmId = await _odopmApp.GetIdByNameFromDictionary(odopmResult, name);

            if (odopmId == null)
            {
                throw new ArgumentException($"В словаре {dictionaryId} ОДОПМ не найден id для значения {name}");
            }

            return odopmId;
        }

        /// <summary>
        /// Builds the getDictItem SOAP request for one dictionary, asking with showDeleted 0 to
        /// leave out deleted entries.
        /// </summary>
        private XDocument GetDictionaryRequest(int dictionaryId)
        {
            XNamespace soapenv = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace ehd = "http://ehd.mos.com/";

            // The envelope and ODOPM namespaces are declared with the explicit prefixes NS1 and
            // NS2; dictionaryId and showDeleted are written without a namespace.
            var soapOutMessageXml = new XDocument(
                 new XElement(soapenv + "Envelope",
                     new XAttribute(XNamespace.Xmlns + "NS1", soapenv.ToString()),
                     new XElement(soapenv + "Body",
                        new XElement(ehd + "getDictItem",
                            new XAttribute(XNamespace.Xmlns + "NS2", ehd.ToString()),
                            new XElement("dictionaryId", dictionaryId),
                            new XElement("showDeleted", 0)
                        )
                    )
                )
            );

            return soapOutMessageXml;
        }

        /// <summary>
        /// Puts an already built catalog message inside a setDataIn SOAP call, so the catalog
        /// travels as text rather than as nested XML.
        /// </summary>
        private XDocument WrapmCdataMessage(XDocument message)
        {
            XNamespace soapenv = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
            XNamespace ehd = "http://ehd.mos.com/";

            // The Body gets a wsu Id of "body", which is the reference SignXml is given in the
            // signing step; changing one without the other breaks signing. The message is written
            // unformatted into a CDATA "xml" element.
            var wrappedSoapOutMessageXml = new XDocument(
                 new XElement(soapenv + "Envelope",
                     new XAttribute(XNamespace.Xmlns + "NS1", soapenv.ToString()),
                     new XAttribute(XNamespace.Xmlns + "u", wsu.ToString()),
                     new XElement(soapenv + "Body",
                         new XAttribute(wsu + "Id", "body"),
                            new XElement(ehd + "setDataIn",
                            new XAttribute(XNamespace.Xmlns + "NS3", ehd.ToString()),
                            new XElement("xml", new XCData(message.ToString(SaveOptions.DisableFormatting)))
                       )
                  ))
                );

            return wrappedSoapOutMessageXml;
        }

        /// <summary>
        /// Builds the catalog XML body synchronously and returns it as a completed task; dictionary
        /// lookups inside it are awaited per value.
        /// </summary>
        private Task<XDocument> WrapOdopmMessage(OdopmMessage message, IDictionary<string, object> logContext)
        {
            // The message id is fixed at 1 and each Catalog becomes one catalog element with a
            // single item. A root catalog gets name="catalog", a child gets parent_catalog_id
            // instead. LINQ to XML skips null content, so a null Items, DicItems, LinkItems or
            // FileInfo adds no attribute elements.
            var soapOutMessageXml = new XDocument(
                new XElement("message",
                    new XElement("id", 1),
                    message.Catalogs.Select(catalog => new XElement("catalog",
                            catalog.ParentCatalogId == null ? new XAttribute("name", "catalog") : null,
                            catalog.ParentCatalogId == null ? null : new XAttribute("parent_catalog_id", catalog.ParentCatalogId.Value),
                            new XElement("item",
                                new XAttribute("action", catalog.ItemAction),
                                new XElement("categories",
                                    new XElement("category",
                                        new XAttribute("nameHier", "nameHierarchy"),
                                        // id каталога указываем так как запись в этот каталог добавляется первый раз
                                        catalog.CatalogId
                                     )
                                ),
                                new XElement("data",
                                    catalog.Items?.Select(attribute => new XElement("attribute",
                                        new XAttribute("field_id", attribute.Key),
                                        new XAttribute("type", attribute.Type),
                                        new XAttribute("pk", attribute.Pk),
                                        new XElement("values",
                                                new XElement("value",
                                                    attribute.Value
                                                )
                                        )
                                    )
                                    ),
                                    catalog.DicItems?.Select(async attribute => new XElement("attribute",
                                        new XAttribute("field_id", attribute.Key),
                                        new XAttribute("type", attribute.Type),
                                        new XAttribute("pk", attribute.Pk),
                                        new XElement("values",
                                            (await Task.WhenAll(attribute.Value.Select(async v => new XElement("value", await GetOdopmIdFromDictionaryByName(attribute.DicId, v, logContext)))))
                                        )
                                    )
                                    ).Select(a => a.GetAwaiter().GetResult()),
                                    catalog.LinkItems?.Select(attribute => new XElement("attribute",
                                        new XAttribute("field_id", attribute.Key),
                                        new XAttribute("type", attribute.Type),
                                        new XAttribute("pk", attribute.Pk),
                                        new XElement("values",
                                            attribute.Value.Select(v => new XElement("value", v))
                                        )
                                    )
                                    ),
                                    catalog.FileInfo == null ? null :
                                    new XElement("attribute",
                                        new XAttribute("field_id", catalog.FileInfo.Key),
                                        new XAttribute("type", "FILE"),
                                        new XAttribute("pk", false),
                                        new XElement("values",
                                            new XElement("value",
                                                catalog.FileInfo.Files?.Select(file =>
                                                    new XElement("file", 
                                                        new XElement("name", file.FileName),
                                                        file.Extension == null ? null : new XElement("extension", file.Extension),
                                                        file.Content == null ? null : new XElement("content", file.Content)
                                                     )
                                                )
                                            )
                                        )
                                    )
                                )
                            )
                        )
                    )
                )
            );

            // All content is already built at this point, so the task is returned as completed.
            return Task.FromResult(soapOutMessageXml);
        }

        /// <summary>
        /// Fields shared by every attribute kind: Key becomes field_id, Type the type attribute and
        /// Pk the pk flag in the outgoing XML.
        /// </summary>
        public class OdopmMessageBase
        {
            public bool Pk { get; set; }
            public string Type { get; set; }
            public string Key { get; set; }
            public string Comment { get; set; }
        }

        /// <summary>
        /// Single-valued attribute whose Type defaults to "STRING"; a Type given in the input
        /// overrides it, because the serializer sets properties after the constructor.
        /// </summary>
        public class Item : OdopmMessageBase
        {
            public Item()
            {
                Type = "STRING";
            }

            public string Value { get; set; }
        }

        /// <summary>
        /// Attribute whose values are names in ODOPM dictionary DicId; each name is replaced by its
        /// ODOPM id when the catalog XML is built.
        /// </summary>
        public class DicItem : OdopmMessageBase
        {
            public DicItem()
            {
                Type = "DICT";
            }

            /// <summary>
            /// Without an array wrapper, each value appears as its own repeated Value element
            /// directly inside the item.
            /// </summary>
            [XmlElement()]
            public string[] Value { get; set; }

            public int DicId { get; set; }
        }

        /// <summary>
        /// Attribute whose values are copied unchanged into the catalog XML, one value element
        /// each, with Type defaulting to "LINK".
        /// </summary>
        public class LinkItem : OdopmMessageBase
        {
            public LinkItem()
            {
                Type = "LINK";
            }
            [XmlElement()]
            public string[] Value { get; set; }
        }

        /// <summary>
        /// Describes one FILE attribute: Key becomes field_id and every listed file goes into a
        /// single value element.
        /// </summary>
        public class OdopmMessageFile
        {
            public string Key { get; set; }
            /// <summary>
            /// Files are read from repeated File elements placed directly inside the file info
            /// element.
            /// </summary>
            [XmlElement("File")]
            public OdopmMessageFileDetail[] Files { get; set; }
        }

        /// <summary>
        /// FileName is always written; Extension and Content are left out of the output when null.
        /// </summary>
        public class OdopmMessageFileDetail
        {
            public string FileName { get; set; }
            public string Extension { get; set; }
            public string Content { get; set; }
        }

        /// <summary>
        /// One catalog entry to send: CatalogId fills the category element, ParentCatalogId decides
        /// between a root and a child catalog, and ItemAction becomes the item's action attribute.
        /// </summary>
        public class Catalog
        {
            public int CatalogId { get; set; }
            public int? ParentCatalogId { get; set; }
            public string ItemAction { get; set; }

            /// <summary>
            /// Items are read from an Items wrapper element holding one child element per
            /// attribute.
            /// </summary>
            [XmlArray("Items")]
            public Item[] Items { get; set; }

            [XmlArray("DicItems")]
            public DicItem[] DicItems { get; set; }


            [XmlArray("LinkItems")]
            public LinkItem[] LinkItems { get; set; }

            /// <summary>
            /// Optional; when null no FILE attribute is produced.
            /// </summary>
            public OdopmMessageFile FileInfo { get; set; }
        }

        /// <summary>
        /// Shape of the document expected under /Transform/Data in a transform request.
        /// </summary>
        [XmlRoot("OdopmMessage")]
        public class OdopmMessage
        {
            public string DOC_NUM { get; set; }

            /// <summary>
            /// Catalogs come from repeated Catalog elements directly under the root, each sent as a
            /// separate catalog element.
            /// </summary>
            [XmlElement("Catalog")]
            public Catalog[] Catalogs { get; set; }
        }

    }
}
