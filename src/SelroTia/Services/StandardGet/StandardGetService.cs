/*
 * Base class for services that return a document directly to the caller. The sync handler
 * authenticates the caller, lets a subclass reject the request through CheckService and obtains
 * the content from the subclass's GetDocumentContent. It then publishes the request to the
 * service's own process exchange and returns the content as a file. The async handler consumes
 * that exchange and records a document row for the authenticated user. GetResponseContent turns
 * responses into the text sent back, and it maps certain system events to an error XML.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using SelroTia.Exceptions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Exceptions;
using RawRabbit;
using RawRabbit.Context;
using RestSharp;
using Storage.Mongo;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;

namespace SelroTia.Services.StandardGet
{
    public abstract class StandardGetService : ServiceBase
    {
        /// <summary>
        /// Taken from the runtime type, so each subclass gets its own name and, through
        /// ListenToExchanges, its own {Name}.process exchange.
        /// </summary>
        public override string Name
        {
            get { return GetType().Name; }
        }
        /// <summary>
        /// Subclasses have no supplier name; reading this property throws NotSupportedException.
        /// </summary>
        public override string SupplierServiceName
        {
            get { throw new NotSupportedException(); }
        }

        protected abstract StandardGetConfig Config { get; }

        /// <summary>
        /// A memory cache injected for subclasses; this class only stores it.
        /// </summary>
        protected readonly IMemoryCache _configCache;

        protected override IEnumerable<string> ListenToExchanges
        {
            get { return new[] { $"{Name}.process" }; }
        }

        public StandardGetService(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. Exceptions are logged and
        /// then thrown directly to the caller, not returned as a faulted task.
        /// </summary>
        protected override Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
            {
                using (_logger.BeginScope(new Dictionary<string, object>
                {
                    ["service_id"] = Name
                }))
                {
                    try
                    {
                        // ProcessRequestSync sets UserId after authentication. A message without
                        // it gets Unauthorized, and no row is written.
                        if (!msg.UserId.HasValue)
                        {
                            return Task.FromResult(ServiceResponse.Unauthorized.WithDescription("Для документа не задан UserID")
                                                                   .WithRequestId(msg.RequestId)
                                                                   .WithLogContext(msg.LogContext));
                        }

                        // GetDocument builds the row. Subclasses may override it to add fields
                        // such as a storage key, which the default leaves unset.
                        msg.DocumentId = _dal.AddDocument(msg.RequestId, GetDocument(msg));
                                                
                        return Task.FromResult(ServiceResponse.Ok.WithRequestId(msg.RequestId)
                                               .WithLogContext(msg.LogContext));
                    }
                    catch (Exception e)
                    {
                        using (_logger.BeginScope(msg.LogContext))
                        {
                            _logger.LogError(EventId, e, $"{Name} async exception");
                        }

                        throw;
                    }
                }
            }
        }

        protected virtual Document GetDocument(ServiceRequest msg)
        {
            // The default row holds only the service id and the user id narrowed to short.
            return new Document { ServiceID = Id, cUserID = (short)msg.UserId };
        }

        /// <summary>
        /// Produces the body that the sync handler returns; throwing DocumentNotFoundException here
        /// leads to a DocumentNotFound response.
        /// </summary>
        protected abstract Task<string> GetDocumentContent(ServiceRequest request);

        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
            {
                try
                {
                    // The MD5 hash of the password is passed as returned, together with the login
                    // and service id. A null result means no matching account and is answered with
                    // 401.
                    var user = _dal.AuthorizeByLoginAndPasswordHash((int)Id, msg.UserName, Hasher.GetMD5(msg.Password));

                    if (user == null)
                    {
                        return ServiceResponse.Unauthorized.WithDescription(
                                   $"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}")
                               .WithRequestId(msg.RequestId)
                               .WithLogContext(msg.LogContext)
                               .WithHttpCode(401);
                    }
                    msg.UserId = user.ID;
                    msg.UserName = user.Name;
                    using (_logger.BeginScope(new Dictionary<string, object>
                    {
                        ["user_name"] = user.Name,
                        ["user_id"] = user.ID
                    }))
                    {
                        // A subclass hook that runs after authentication and before any content is
                        // produced; the default accepts every request.
                        if (!CheckService(msg))
                        {
                            return ServiceResponse.InvalidRequest.WithDescription("Некорректный запрос")
                                   .WithRequestId(msg.RequestId)
                                   .WithHttpCode(500)
                                   .WithLogContext(msg.LogContext);
                        }
                        // Content is fetched before publishing. If the subclass throws, nothing
                        // reaches the process exchange and no document row is recorded.
                        var content = await GetDocumentContent(msg);

                        await PublishToProcess(msg);

                        // The subclass content is returned unchanged as the response body, and
                        // AsFile flags the response.
                        return ServiceResponse.Ok.AsFile().WithRequestId(msg.RequestId)
                               .WithLogContext(msg.LogContext)
                               .WithContent(content);
                    }
                }
                catch (DocumentNotFoundException e)
                {
                    // A missing document is logged as a warning rather than an error. Its message
                    // becomes the response description, sent with HTTP 500.
                    _logger.LogWarning(EventId, e, $"Document not found");

                    return ServiceResponse.DocumentNotFound.WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .WithDescription(e.Message)
                                .WithHttpCode(500);
                }
                catch (Exception e)
                {
                    _logger.LogError(EventId, e, $"{Name} sync exception");
                    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId)
                               .WithLogContext(msg.LogContext)
                               .WithDescription($"FAIL:{e.Message}")
                               .WithHttpCode(500);
                }
            }
        }
        protected virtual bool CheckService(ServiceRequest request)
        {
            return true;
        }

        /// <summary>
        /// Content of responses that are not system events passes through unchanged. System events
        /// with result code 003 or 004 become an error element with an empty UnknownParserName
        /// child and a BLOB child holding the description passed through Common.Http.ToHex. Every
        /// other system event yields null.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent)
                return serviceResponse.Content;

            if (serviceResponse.ResultCode == "003" || serviceResponse.ResultCode == "004")
                return new XElement("error", new XElement("UnknownParserName"), new XElement("BLOB", Common.Http.ToHex(serviceResponse.ResultDescription))).ToString();

            return null;
        }
    }
}
