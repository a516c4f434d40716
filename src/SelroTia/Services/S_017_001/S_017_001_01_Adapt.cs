/*
 * Pulls paid-work data from an external SOAP service and splits it into separate documents. A
 * synchronous request is authorized by login and password hash, then turned into a
 * requestPaidWorkData envelope with a request date. That envelope is sent through IPaidWorkDataApp
 * using the endpoint, timeout and attempt count from the service configuration. The SOAP body of
 * the answer is passed on with PublishToProcess as an extractDocuments request, which
 * ProcessRequestAsync handles. That method rewraps every TITUL element as its own
 * PaidWorkDataPackageIn message and publishes each one as publishDoc with PublishToOutbound.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using SelroTia.Apps.Interfaces;

namespace SelroTia.Services.S_017_001
{
    /// <summary>
    /// Адаптер-сервис предоставления информации об условиях комплексного благоустройства (бывшее ВОЗАВИТ, ОВРИ, БПУ)
    /// </summary>
    public class S_017_001_01_Adapt: ServiceBase
    {
        private readonly IMemoryCache _configCache;

        /// <summary>
        /// The runtime class name also forms the process exchange listed in ListenToExchanges.
        /// </summary>
        public override string Name => this.GetType().Name;

        public override string SupplierServiceName => null;

        protected override IEnumerable<string> ListenToExchanges => new[] { String.Format("{0}.process", Name) };

        private readonly ServiceConfig<S_017_001_01_Adapt, S_017_001_01_Config> Config;

        /// <summary>
        /// This is the namespace of the external service. It qualifies the request element built in
        /// GetRequest and the response root searched in GetDocuments.
        /// </summary>
        private XNamespace _ws = "http://ws.paidwork.example";

        private readonly IPaidWorkDataApp _paidWorkDataApp;

        public S_017_001_01_Adapt(IBusClient bus,
            IDal dal,
            IMemoryCache configCache,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_017_001_01_Adapt> xmlResolver,
            IPaidWorkDataApp paidWorkDataApp,
            ServiceConfig<S_017_001_01_Adapt, S_017_001_01_Config> serviceConfig)
            : base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
            Config = serviceConfig;
            _paidWorkDataApp = paidWorkDataApp;
        }

        /// <summary>
        /// The date comes from the first value of the query key date, used as given without
        /// checking its format. With no query, no date key or an empty value list, it falls back to
        /// the day before the current local date in yyyy-MM-dd form.
        /// </summary>
        private XDocument GetRequest(ServiceRequest request)
        {
            var beginDate = request.Query != null && request.Query.ContainsKey("date") ? request.Query["date"].FirstOrDefault() : null;
            XNamespace soapenv = "http://schemas.xmlsoap.org/soap/envelope/";
            return new XDocument(
                new XElement(soapenv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", soapenv),
                new XAttribute(XNamespace.Xmlns + "ws", _ws),
                new XElement(soapenv + "Body",
                    new XElement(_ws + "requestPaidWorkData",
                        new XElement("REQUEST_DATE", beginDate ?? DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"))
                        ))));
        }

        /// <summary>
        /// Only the response root is namespace-qualified here. LIST_HEADER, LIST_SECTION and TITUL
        /// are matched in no namespace, so a response that qualifies them yields no elements. Both
        /// the sync and async paths call this on the same body.
        /// </summary>
        private IEnumerable<XElement> GetDocuments(string content)
        {

            var nsMgr = new XmlNamespaceManager(new NameTable());
            // XNamespace.ToString returns the namespace URI, so the prefix maps to the same
            // namespace as _ws.
            nsMgr.AddNamespace("s", _ws.ToString());
            return XDocument.Parse(content).XPathSelectElements("/s:responsePaidWorkData/LIST_HEADER/LIST_SECTION/TITUL", nsMgr);
        }

        /// <summary>
        /// Rebuilds one TITUL element into a PaidWorkDataPackageIn document. Every element of the
        /// subtree moves into the PaidWorkData namespace with its local name kept, and only the
        /// first TITUL_KBK survives. A GKS/GK pair goes after any NAME not followed by GKS, and the
        /// NUMBER_TIT value becomes documentID.
        /// </summary>
        private string CorrectDocument(XElement document)
        {
            XNamespace docIn = "http://integration-bus.example/DEPFIN/PaidWorkDataPackageIn/v1.0";
            XNamespace doc = "http://integration-bus.example/DEPFIN/PaidWorkData/v1.0";

            // This stays empty when the subtree has no NUMBER_TIT, which gives an empty
            // documentID. With several, the last one in document order wins.
            var number = String.Empty;
            bool kbkExists = false;

            // The loop runs over a snapshot list, so removing or inserting elements doesn't
            // disturb iteration. Inserted GKS/GK elements are not visited and are created in the
            // target namespace already.
            foreach (var el in document.DescendantsAndSelf().ToList())
            {
                switch (el.Name.LocalName)
                {
                    //проверка на дубли тегов TITUL_KBK
                    case "NUMBER_TIT":
                        number = el.Value;
                        break;
                    // Second and later TITUL_KBK elements are detached, and continue skips
                    // renaming them because they leave the output. Their descendants remain in the
                    // snapshot and are still visited.
                    case "TITUL_KBK" when kbkExists:
                        el.Remove();
                        continue;
                    case "TITUL_KBK":
                        kbkExists = true;
                        break;
                    // This applies to a NAME at any depth. For example, NAME followed by TITUL_KBK
                    // gets GKS/GK inserted between them. NAME followed by GKS, or NAME as the last
                    // child, is left as is.
                    case "NAME":
                        var nextSibling = el.ElementsAfterSelf().FirstOrDefault();
                        if (nextSibling != null && nextSibling.Name.LocalName != "GKS")
                        {
                            el.AddAfterSelf(new XElement(doc + "GKS", new XElement(doc + "GK")));
                        }
                        break;
                }

                // Dropping the declarations leaves the namespaces to be declared by the NS3 and
                // NS4 prefixes on the wrapper.
                el.Attributes()
                    .Where(e => e.IsNamespaceDeclaration)
                    .Remove();
                // Every element, TITUL included, is renamed, so S_017_001_01 can find the subtree
                // under its s2 prefix.
                el.Name = doc + el.Name.LocalName;
            }

            // delete is set to 0 here, and the corrected TITUL becomes the only child of
            // responsePaidWorkData.
            return new XDocument(new XElement(docIn + "PaidWorkDataPackageIn",
                new XAttribute(XNamespace.Xmlns + "NS3", docIn),
                new XElement(docIn + "documentID", number),
                new XElement(docIn + "delete", "0"),
                new XElement(docIn + "responsePaidWorkData",
                    new XAttribute(XNamespace.Xmlns + "NS4", doc),
                    document))).ToString();
        }

        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
            using (_logger.BeginScope(new Dictionary<string, object> { ["service_id"] = Name }))
                try
                {
                    if (!msg.UserId.HasValue)
                        return ServiceResponse.Unauthorized
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext)
                            .WithDescription("Для документа не задан UserID");

                    // Only extractDocuments, as sent by ProcessRequestSync, is handled. Any other
                    // type gets an invalid-request system event.
                    switch (msg.RequestType)
                    {
                        case "extractDocuments":

                            var documents = GetDocuments(msg.Content);
                            // Each TITUL is published and awaited in turn. If an exception is
                            // thrown part way, the earlier ones remain published and the exception
                            // is rethrown after logging.
                            foreach (var document in documents)
                            {
                                // Every publishDoc request keeps the incoming request id, user and
                                // log context, so documents split from one response share a
                                // request id.
                                var publishRequest = new ServiceRequest()
                                {
                                    Content = CorrectDocument(document),
                                    RequestId = msg.RequestId,
                                    RequestType = "publishDoc",
                                    UserId = msg.UserId,
                                    LogContext = msg.LogContext
                                };
                                await PublishToOutbound(publishRequest);
                            }

                            return ServiceResponse.Ok
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext);
                    }

                    return ServiceResponse.InvalidRequest
                        .WithRequestId(msg.RequestId)
                        .WithLogContext(msg.LogContext)
                        .WithDescription("Неизвестная команда")
                        .AsSystemEvent();
                }
                catch (Exception e)
                {
                    using (_logger.BeginScope(msg.LogContext))
                        _logger.LogError(EventId, e, $"{Name} async exception");

                    throw;
                }
        }

        /// <summary>
        /// This is the external entry point. An exception here is not thrown on: it becomes an
        /// invalid-request response with HTTP code 500 and the exception message.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
                try
                {
                    // Authorization is checked against this service's Id with the login and the
                    // Hasher.GetMD5 value of the password. A null user means no access.
                    var user = _dal.AuthorizeByLoginAndPasswordHash(Id, msg.UserName, Hasher.GetMD5(msg.Password));
                    if (user == null)
                        return ServiceResponse.Unauthorized
                            .WithDescription($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}");

                    // The authenticated id and name replace the message's values, and the async
                    // path later requires UserId.
                    msg.UserId = user.ID;
                    msg.UserName = user.Name;

                    using (_logger.BeginScope(new Dictionary<string, object>
                    {
                        ["user_name"] = user.Name,
                        ["user_id"] = user.ID,
                    }))
                    {
                        var request = GetRequest(msg);
                        // The request travels as serialized XML text, with endpoint, timeout and
                        // attempt count taken from the typed configuration.
                        var response = await _paidWorkDataApp.GetDocuments(Config.Custom.EndpointAddress,
                            Config.Custom.ServiceTimeout,
                            Config.Custom.TryCount,
                            request.ToString(),
                            msg.LogContext);

                        // A null or empty answer ends here as invalid, and nothing is published.
                        if (String.IsNullOrEmpty(response))
                        {
                            return ServiceResponse.InvalidRequest
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext);
                        }

                        // Only the SOAP body goes into Content, and the full answer is kept in
                        // FullSoapMessage.
                        var content = Soap.ExtractBody(response);
                        var extractRequest = new ServiceRequest()
                        {
                            FullSoapMessage = response,
                            Content = content,
                            RequestId = msg.RequestId,
                            RequestType = "extractDocuments",
                            UserId = msg.UserId,
                            LogContext = msg.LogContext
                        };

                        await PublishToProcess(extractRequest);

                        return ServiceResponse.Ok
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext)
                            .WithDescription($"Document count = {GetDocuments(content).Count()}")
                            .AsSystemEvent();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(EventId, e, $"{Name} sync exception");
                    return ServiceResponse.InvalidRequest
                        .WithRequestId(msg.RequestId)
                        .WithLogContext(msg.LogContext)
                        .WithHttpCode(500)
                        .WithDescription($"FAIL:{e.Message}");
                }
        }
    }
}
