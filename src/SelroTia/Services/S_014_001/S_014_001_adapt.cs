/*
 * Pulls queued documents from an external SOAP queue service and forwards them into the bus. A
 * synchronous call is checked against the database by login and MD5 password hash. It is then
 * republished to processing as a getData request. The asynchronous getData handler calls GetData
 * through _dazuApp and extracts the queue id and payload. It can optionally confirm the item and
 * requeue the same request, then publishes the rewrapped payload outbound as publishDoc. The
 * endpoint, credentials, timeout and confirm switch all come from Config.Custom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Common;
using SelroTia.Apps.Interfaces;
using Dal.PostgreSQL.Entity;
using RawRabbit;
using RawRabbit.Context;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using Dal.PostgreSQL;
using ServiceResponse = SelroTia.Services.ServiceResponse;
using ServiceRequest = SelroTia.Services.ServiceRequest;

namespace SelroTia.Services.S_014_001
{
    public class S_014_001_03_Adapt : ServiceBase
    {
        private readonly IMemoryCache _configCache;

        private readonly IDazuApp _dazuApp;

        /// <summary>
        /// Only the Custom part (S_014_001_03_Config) is read, and each request reads it anew. The
        /// endpoint, credentials and switches in effect are whatever it holds at call time.
        /// </summary>
        private readonly ServiceConfig<S_014_001_03_Adapt, S_014_001_03_Config> Config;

        public override string Name => GetType().Name;
        public override string SupplierServiceName => throw new NotImplementedException();
        /// <summary>
        /// The exchange this service consumes. Name is the runtime class name, so this reads
        /// S_014_001_03_Adapt.process.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges => new string[] { $"{Name}.process" };

        private readonly XNamespace _ws = "http://ws.aisubp.melbelor.com";

        public S_014_001_03_Adapt(
            IBusClient bus, 
            IDal dal,
            IMemoryCache configCache,
            ILoggerFactory logger, 
            StorageMongo storage,
            ServiceXmlUrlResolver<S_014_001_03_Adapt> xmlResolver,
            IDazuApp dazuApp,
            ServiceConfig<S_014_001_03_Adapt, S_014_001_03_Config> serviceConfig) : base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
            Config = serviceConfig;
            _dazuApp = dazuApp;
        }

        /// <summary>
        /// Handles messages from processing. Only getData is understood; any other RequestType gets
        /// InvalidRequest, marked as a system event, with a description meaning unknown command.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
            using (_logger.BeginScope(new Dictionary<string, object> { { "service_id", Name } }))
                try
                {
                    // A message without UserId is refused as Unauthorized before any remote call.
                    // ProcessRequestSync sets UserId after authorization, so requests from that
                    // path pass this check.
                    if (!msg.UserId.HasValue)
                        return ServiceResponse.Unauthorized
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext)
                            .WithDescription("Для документа не задан UserID");

                    if (msg.RequestType == "getData")
                    {
                        // GetData and Confirm use the same endpoint, timeout and anonymous
                        // credentials. The SOAP body names the configured ServiceLogin, not the
                        // requesting user.
                        var getDataResponseContent = await _dazuApp.GetData(Config.Custom.EndpointAddress, Config.Custom.ServiceTimeout, Config.Custom.AnonymousLogin, Config.Custom.AnonymousPassword, GetRequest("GetData"), msg.LogContext);
                        var getDataContent = CorrectGetDataResponse(getDataResponseContent);
                        // Without a queue id nothing is confirmed or forwarded, for example when
                        // the body lacks ObjectQueueId. InvalidRequest is returned and nothing is
                        // published.
                        if (string.IsNullOrEmpty(getDataContent.objectQueueId))
                            return ServiceResponse.InvalidRequest
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext);

                        // With ConfirmDisable false, the item is confirmed by id and the original
                        // getData message is published back to processing, so each such round
                        // leads to another GetData call. With ConfirmDisable true neither step
                        // runs, and this message ends the cycle.
                        if (!Config.Custom.ConfirmDisable)
                        {
                            var confirmResponse = await _dazuApp.Confirm(Config.Custom.EndpointAddress, Config.Custom.ServiceTimeout, Config.Custom.AnonymousLogin, Config.Custom.AnonymousPassword, GetRequest("Confirm", getDataContent.objectQueueId), msg.LogContext);
                            await PublishToProcess(msg);
                        }

                        // The receiveMessage XML travels on as publishDoc, keeping the incoming
                        // request id, user id and log context.
                        var m = new ServiceRequest { Content = getDataContent.content, RequestId = msg.RequestId, RequestType = "publishDoc", UserId = msg.UserId, LogContext = msg.LogContext };
                        await PublishToOutbound(m);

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
                catch (Exception ex)
                {
                    // Errors are logged and rethrown, leaving failure handling to whatever invoked
                    // ProcessRequestAsync. The sync path instead turns errors into a 500 reply.
                    using (_logger.BeginScope(msg.LogContext))
                        _logger.LogError(EventId, ex, $"{Name} async exception");
                    throw;
                }
        }

        /// <summary>
        /// Entry point for direct calls. It authenticates, hands off to the asynchronous path, and
        /// answers Ok at once without waiting for the remote queue.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
                try
                {
                    // The password is compared as an MD5 hash, and the lookup is scoped by this
                    // service's Id. A miss gives null, and the reply is Unauthorized with a
                    // description naming the login.
                    var user = _dal.AuthorizeByLoginAndPasswordHash(Id, msg.UserName, Hasher.GetMD5(msg.Password));
                    if (user == null)
                        return ServiceResponse.Unauthorized
                                .WithDescription($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}");
                    msg.UserId = user.ID;
                    msg.UserName = user.Name;

                    using (_logger.BeginScope(new Dictionary<string, object> { { "user_name", user.Name }, { "user_id", user.ID } }))
                    {
                        // A new getData request carries the original content and SOAP message with
                        // the resolved user id. RequestType is forced to getData whatever the
                        // caller sent.
                        var m = new ServiceRequest { FullSoapMessage = msg.FullSoapMessage, Content = msg.Content, RequestId = msg.RequestId, RequestType = "getData", UserId = msg.UserId, LogContext = msg.LogContext };

                        await PublishToProcess(m);

                        return ServiceResponse.Ok
                            .AsSystemEvent()
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here, including in authorization or publishing, becomes
                    // InvalidRequest with HTTP code 500 and the exception message prefixed by
                    // FAIL:.
                    _logger.LogError(EventId, ex, $"{Name} sync exception");
                    return ServiceResponse.InvalidRequest
                        .WithRequestId(msg.RequestId)
                        .WithLogContext(msg.LogContext)
                        .WithDescription($"FAIL:{ex.Message}")
                        .WithHttpCode(500);
                }
        }

        /// <summary>
        /// Builds a SOAP envelope using prefix NS1 for the envelope and NS2 for the tempuri
        /// namespace, with the operation element named after requestType. For ("Confirm", "42") the
        /// body holds Confirm with userName set to ServiceLogin and objectQueueId 42. For GetData
        /// the null child is skipped by XElement, so no objectQueueId appears.
        /// </summary>
        private string GetRequest(string requestType, string objectQueueId = null)
        {
            var ns1 = (XNamespace)"http://schemas.xmlsoap.org/soap/envelope/";
            var ns2 = (XNamespace)"http://tempuri.org/";
            var xdoc = new XDocument(
                new XElement(ns1 + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "NS1", ns1),
                    new XElement(ns1 + "Body",
                        new XElement(ns2 + requestType,
                            new XAttribute(XNamespace.Xmlns + "NS2", ns2),
                            new XElement(ns2 + "userName", Config.Custom.ServiceLogin),
                            string.IsNullOrEmpty(objectQueueId) ? null : new XElement(ns2 + "objectQueueId", objectQueueId)
                        )
                    )
                )
            );
            return xdoc.ToString();
        }

        /// <summary>
        /// Reads ObjectQueueId and XmlData from GetDataResult in the SOAP body and rewraps the data
        /// as a receiveMessage element. An empty body gives two empty strings. A missing XmlData
        /// still returns the id, with empty content, and a missing ObjectQueueId element gives
        /// null.
        /// </summary>
        private (string objectQueueId, string content) CorrectGetDataResponse(string content)
        {
            var objectQueueId = string.Empty;
            var xdocRe = string.Empty;
            var nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("s1", "http://tempuri.org/");
            nsmgr.AddNamespace("s2", "http://schemas.datacontract.org/2004/07/XMLQueueService");
            var m = Soap.ExtractBody(content);
            if (!string.IsNullOrEmpty(m))
            {
                // XDocument.Parse throws on a body that is not well-formed XML. The exception
                // reaches the catch in ProcessRequestAsync.
                var xdoc = XDocument.Parse(m);
                objectQueueId = xdoc.XPathSelectElement("/s1:GetDataResponse/s1:GetDataResult/s2:ObjectQueueId", nsmgr)?.Value;
                // Value returns the element's text, so XML carried there as escaped text comes out
                // unescaped.
                var xmlData = xdoc.XPathSelectElement("/s1:GetDataResponse/s1:GetDataResult/s2:XmlData", nsmgr)?.Value;

                if (!string.IsNullOrEmpty(xmlData))
                {
                    var ns = (XNamespace)"http://MessagingSystemLibrary/MessageListenerInterface";
                    // Only the receiveMessage root is in the mes namespace; documentType, document
                    // and messageID have none. Because xmlData is added as a string, document
                    // holds it as escaped text, not as child elements.
                    xdocRe = new XDocument(
                        new XElement(ns + "receiveMessage",
                            new XAttribute(XNamespace.Xmlns + "mes", ns),
                            new XElement("documentType", 1),
                            new XElement("document", xmlData),
                            new XElement("messageID", objectQueueId)
                        )
                    ).ToString();
                }
            }

            return (objectQueueId, xdocRe);
        }
    }

    public class S_014_001_03_Config
    {
        public string EndpointAddress { get; set; }

        [XmlIgnore]
        public TimeSpan ServiceTimeout { get; set; }

        /// <summary>
        /// Hidden from property grids. XmlElement gives it the element name ServiceTimeout, so
        /// stored configs use that name while the TimeSpan property itself is skipped.
        /// </summary>
        [Browsable(false)]
        [XmlElement("ServiceTimeout")]
        public string ServiceTimeoutString
        {
            // XmlConvert uses the xs:duration form, e.g. PT30S is 30 seconds and PT1M30S is 90
            // seconds. The setter throws FormatException on text it cannot read.
            get { return XmlConvert.ToString(ServiceTimeout); }
            set { ServiceTimeout = XmlConvert.ToTimeSpan(value); }
        }

        public string AnonymousLogin { get; set; }
        public string AnonymousPassword { get; set; }
        /// <summary>
        /// When true, items are neither confirmed nor requeued after GetData.
        /// </summary>
        public bool ConfirmDisable { get; set; }
        /// <summary>
        /// Sent as userName in each GetData and Confirm body. AnonymousLogin is passed to _dazuApp
        /// separately.
        /// </summary>
        public string ServiceLogin { get; set; }
    }
}
