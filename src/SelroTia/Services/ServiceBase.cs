/*
 * Defines the shared base for bus-driven services that answer SOAP-style requests. Initialize
 * registers a synchronous responder on a fixed topic exchange and an asynchronous subscriber for
 * each exchange a subclass lists. Each registration wraps the subclass's ProcessRequestSync or
 * ProcessRequestAsync in a profiler step. Subclasses publish onward through PublishToOutbound or
 * PublishToProcess, store and load bodies through Mongo storage, and validate XML against the
 * schema for a SOAP action. GetResponseContent turns a ServiceResponse into a SOAP body: a plain
 * response's content, a notification, or a fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Configuration.Exchange;
using StackExchange.Profiling;
using Storage.Mongo;
using System.Xml.Linq;
using System.Xml.Schema;
using RawRabbit.Configuration.Publish;

namespace SelroTia.Services
{
    public abstract class ServiceBase : IService
    {
        protected IBusClient _bus;
        protected IDal _dal;
        protected ILogger _logger;
        protected StorageMongo _storage;
        protected ServiceXmlUrlResolver _xmlResolver;

        /// <summary>
        /// Resolved on first read of Id, not in the constructor, because the lookup uses the
        /// abstract Name. The result is cached for later reads.
        /// </summary>
        private readonly Lazy<short> _id;

        /// <summary>
        /// Built anew on each read. Its numeric id is StableHash.GetStableHashCode(Name), so equal
        /// names give equal ids.
        /// </summary>
        public EventId EventId => new EventId(StableHash.GetStableHashCode(Name), Name);
        public short Id => _id.Value;
        public abstract string SupplierServiceName { get; }
        public abstract string Name { get; }

        /// <summary>
        /// Empty by default, so a service that does not override this gets no asynchronous
        /// subscription.
        /// </summary>
        protected virtual IEnumerable<string> ListenToExchanges => Enumerable.Empty<string>();

        protected ServiceBase(IBusClient bus, IDal dal, ILoggerFactory loggerFactory, StorageMongo storage, ServiceXmlUrlResolver xmlResolver)
        {
            _bus = bus;
            _dal = dal;
            _logger = loggerFactory.CreateLogger(GetType());
            _id = new Lazy<short>(() => _dal.GetServiceIdByCode(Name));
            _storage = storage;
            _xmlResolver = xmlResolver;
        }

        /// <summary>
        /// Call once after construction; ServiceContainer does this before it registers the
        /// service.
        /// </summary>
        public void Initialize()
        {
            // The synchronous path: a queue and routing key both named "{Name}.inbound.sync" are
            // bound to the fixed topic exchange, and the handler's ServiceResponse is returned to
            // the caller.
            _bus.RespondAsync<ServiceRequest, ServiceResponse>(async (request, context) =>
                {
                    using (MiniProfiler.Current.Step($"{Name}.ProcessRequestSync RequestType: \"{request.RequestType}\" RequestId: \"{request.RequestId}\""))
                    {
                        var sr = await ProcessRequestSync(request, context)
                            .ConfigureAwait(false);

                        return sr;
                    }
                },
                cfg => cfg
                    .WithExchange(e => e.WithName("BRANOLIO.ROOT.SOAP").WithDurability().WithType(ExchangeType.Topic))
                    .WithQueue(q => q.WithName($"{Name}.inbound.sync").WithNameSuffix(null).WithDurability())
                    .WithRoutingKey($"{Name}.inbound.sync")
            );

            //queue from other services
            foreach (var exchangeName in ListenToExchanges)
            {
                // Every listed exchange binds the same "{Name}.inbound.async" queue, with the
                // exchange name as its routing key. For example, Name "X" with exchanges "A" and
                // "B" gives one queue, "X.inbound.async", bound twice.
                _bus.SubscribeAsync<ServiceRequest>(async (request, context) =>
                    {
                        using (MiniProfiler.Current.Step($"{Name}.ProcessRequestAsync RequestType: \"{request.RequestType}\" RequestId: \"{request.RequestId}\""))
                        {
                            await ProcessRequestAsync(request, context)
                                .ConfigureAwait(false);
                        }
                    },
                    cfg => cfg
                        .WithExchange(e => e.WithName(exchangeName).WithDurability().WithType(ExchangeType.Topic))
                        .WithQueue(q => q.WithName($"{Name}.inbound.async").WithNameSuffix(null).WithDurability())
                        .WithRoutingKey(exchangeName)
                        .WithSubscriberId(Name));
            }
        }

        protected abstract Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, RawRabbit.Context.MessageContext ctx);

        protected abstract Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, RawRabbit.Context.MessageContext ctx);

        /// <summary>
        /// Publishes to this service's own "{Name}.outbound" exchange with routing key
        /// "{Name}.outbound.async".
        /// </summary>
        protected async Task PublishToOutbound(ServiceRequest request)
        {
            await _bus.PublishAsync(request, cfg => cfg
                .WithExchange(e => e.WithName($"{Name}.outbound").WithDurability().WithType(ExchangeType.Topic))
                .WithRoutingKey($"{Name}.outbound.async")
            );
        }

        /// <summary>
        /// Same pattern as PublishToOutbound, but on "{Name}.process" with routing key
        /// "{Name}.process.async".
        /// </summary>
        protected async Task PublishToProcess(ServiceRequest request)
        {
            await _bus.PublishAsync(request, cfg => cfg
                .WithExchange(e => e.WithName($"{Name}.process").WithDurability().WithType(ExchangeType.Topic))
                .WithRoutingKey($"{Name}.process.async")
            );
        }

        /// <summary>
        /// The profiler label gives the size as two bytes per UTF-16 char, so 100 chars shows as
        /// "200[B]". Content must not be null, because its Length is read for that label.
        /// </summary>
        protected async Task SaveContent(Guid storageId, string content)
        {
            using (MiniProfiler.Current.Step($"SaveContentAsync {storageId} {2 * content.Length}[B]"))
            {
                await _storage.SaveContentAsync(Name, storageId, content);
            }
        }

        /// <summary>
        /// Loads by storageId alone, while SaveContent also passes Name.
        /// </summary>
        protected async Task<string> GetContent(Guid storageId)
        {
            using (MiniProfiler.Current.Step($"GetContentAsync {storageId}"))
            {
                var content = await _storage.GetContentAsync(storageId);
                return content;
            }
        }

        /// <summary>
        /// Looks up one schema namespace for the SOAP action and validates the body against only
        /// that schema. Severity is passed through to Xsd.
        /// </summary>
        public void ValidateXsdForService(string body, string soapAction,
            XmlSeverityType severity = XmlSeverityType.Warning)
        {
            using (MiniProfiler.Current.Step($"ValidateXsdForService"))
            {
                var namespaces = _xmlResolver.GetXsdNamespaceForOperation(soapAction);
                Xsd.ValidateXsdSchemas(body, new[] {namespaces}, _xmlResolver, severity);
            }
        }

        /// <summary>
        /// The base version returns HttpCode as is, which may be null. Overrides can also use msg.
        /// </summary>
        public virtual int? GetResponseCode(ServiceRequest msg, ServiceResponse serviceResponse)
        {
            return serviceResponse.HttpCode;
        }

        /// <summary>
        /// A plain response's Content is parsed as XML, and null or empty content gives a null
        /// body. A system event with code "000" or "002" gets a notification, and any other code
        /// gets a fault. For example, Unauthorized ("002") yields a notification, while SystemError
        /// ("003") yields a fault. The body is wrapped with a null header.
        /// </summary>
        public virtual string GetResponseContent(ServiceResponse serviceResponse)
        {
            XElement body;

            if (!serviceResponse.IsSystemEvent)
                body = string.IsNullOrEmpty(serviceResponse.Content) ? null : XElement.Parse(serviceResponse.Content);
            else
                switch (serviceResponse.ResultCode)
                {
                    case "000":
                    case "002":
                        body = GetSystemEventNotificationResponse(serviceResponse,
                            "http://octopus.ocean/ISSK/Confirmation/v1.0");
                        break;

                    default:
                        body = GetFaultResponse(serviceResponse, "http://octopus.ocean/000/Confirmation/v1.0");
                        break;
                }

            return Soap.WrapIntoSoap(null, body);
        }

        /// <summary>
        /// Declares the namespace under prefix "NS1". A null RequestId, ResultCode or
        /// ResultDescription gives an empty element.
        /// </summary>
        protected XElement GetSystemEventNotificationResponse(ServiceResponse serviceResponse, XNamespace notification)
        {
            return new XElement(notification + "systemEventNotification",
                new XAttribute(XNamespace.Xmlns + "NS1", notification),
                new XElement(notification + "requestID", serviceResponse.RequestId),
                new XElement(notification + "resultCode", serviceResponse.ResultCode),
                new XElement(notification + "resultDescription", serviceResponse.ResultDescription));
        }

        /// <summary>
        /// Fault is qualified with the SOAP 1.1 envelope namespace, but its children are
        /// unqualified. faultcode falls back to "Server", and faultstring falls back to
        /// ResultDescription. detail carries the same notification element that
        /// GetSystemEventNotificationResponse builds.
        /// </summary>
        protected XElement GetFaultResponse(ServiceResponse serviceResponse, XNamespace notification)
        {
            var ns = (XNamespace) "http://schemas.xmlsoap.org/soap/envelope/";
            var fault = new XElement(ns + "Fault",
                new XElement("faultcode", serviceResponse.FaultCode ?? "Server"),
                new XElement("faultstring", serviceResponse.FaultDescription ?? serviceResponse.ResultDescription),
                new XElement("detail",
                    GetSystemEventNotificationResponse(serviceResponse, notification)
                )
            );
            return fault;
        }
    }
}
