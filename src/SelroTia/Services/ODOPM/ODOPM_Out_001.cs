/*
 * Serves an outbound document queue to external systems. Asynchronous bus messages enqueue a
 * document for the message's user. Synchronous requests first authenticate the caller by login and
 * password hash. A getData request then peeks at a queued document, loads its stored content and
 * wraps it in an outbound XML envelope whose requestID is the document's ConfirmUID. A confirm
 * request dequeues using the requestID read from a confirmation notification. The queue lives in
 * the data layer, keyed by user and this service's Id; getData only peeks, so it never removes
 * anything itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Dal.PostgreSQL;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL.Entity;
using SelroTia.Exceptions;

namespace SelroTia.Services.ODOPM
{
    public class ODOPM_Out_001 : ServiceBase
    {
        public ODOPM_Out_001(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<ODOPM_Out_001> xmlResolver) 
            : base(bus, dal, logger, storage, xmlResolver) { }

        public override string Name => "ODOPM_Out_001";

        public override string SupplierServiceName => "ODOPM_In_001";

        /// <summary>
        /// Subscribes to the outbound exchange of the supplier service named above, so enqueue
        /// messages come from there.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges => new[] { "ODOPM_In_001.outbound" };

        /// <summary>
        /// Exceptions are logged and rethrown rather than turned into a response, so the bus
        /// handler sees the failure.
        /// </summary>
        protected override Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                msg.LogContext["service_id"] = Name;

                _dal.EnqueueDocument(msg.DocumentId, Id, msg.UserId);

                return Task.FromResult(ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext));
            }
            catch (Exception ex)
            {
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} async exception");
                }

                throw;
            }
        }

        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                // The password is hashed with MD5 and upper-cased before the lookup, so the stored
                // hash is compared in upper-case hex form.
                var user = _dal.AuthorizeByLoginAndPasswordHash(Id, msg.UserName, Hasher.GetMD5(msg.Password)?.ToUpper());

                if (user == null)
                {
                    return ServiceResponse.Unauthorized
                        .WithDescription($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}")
                        .AsSystemEvent();
                }

                // Replaces the caller-supplied identity with the database values, so the log
                // context and queue calls below use the authenticated user.
                msg.UserId = user.ID;
                msg.UserName = user.Name;

                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;

                // Normalizes the request type by substring: a value such as "xgetDataRequest"
                // becomes "getData". getData is tested first, so a value containing both words
                // maps to getData. Any other value passes through unchanged to XSD validation and
                // then reaches the default branch.
                if (msg.RequestType.Contains("getData"))
                {
                    msg.RequestType = "getData";
                }
                else if (msg.RequestType.Contains("confirm"))
                {
                    msg.RequestType = "confirm";
                }

                ValidateXsdForService(msg.Content, msg.RequestType);

                switch (msg.RequestType)
                {
                    case "confirm":
                        {
                            var nsmgr = new XmlNamespaceManager(new NameTable());
                            nsmgr.AddNamespace("s", "http://bus.gateway.example/000/Confirmation/v1.0");
                            var doc = XDocument.Parse(msg.Content);
                            var requestId = doc.XPathSelectElement("/s:systemEventNotification/s:requestID", nsmgr)?.Value;

                            // Concatenates the child nodes' string forms, so any nested markup is
                            // kept, unlike Value, which returns only the text.
                            var resultCode = doc.XPathSelectElement("/s:systemEventNotification/s:resultCode", nsmgr)
                                ?.Nodes().Aggregate(string.Empty, (str, node) => str + node.ToString());

                            var resultDescription = doc.XPathSelectElement("/s:systemEventNotification/s:resultDescription", nsmgr)?.Value;

                            // A missing requestID element reaches this call as null. A null result
                            // means no queued document matched.
                            var dequeued = _dal.DequeueDocument((int)user.ID, Id, requestId);
                            
                            if (dequeued != null)
                            {
                                return ServiceResponse.Ok
                                    .WithRequestId(msg.RequestId)
                                    .WithDescription("Подтверждение получения зафиксировано")
                                    .WithLogContext(msg.LogContext).AsSystemEvent();
                            }

                            return ServiceResponse.InvalidRequest
                                .WithDescription("Неверный requestID полученного сообщения")
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .AsSystemEvent();

                        }
                    case "getData":
                        {
                            // Peeking leaves the document queued, so it stays there after this
                            // response is returned.
                            var document = _dal.PeekDocument((int)user.ID, Id);

                            if (document == null)
                            {
                                throw new DocumentNotFoundInQueueException(user.ID);
                            }

                            var content = await GetContent(document.StorageId);

                            if (content == null)
                            {
                                throw new DocumentNotFoundInStorageException(user.ID, document.StorageId);
                            }

                            return ServiceResponse.Ok
                                    .WithRequestId(msg.RequestId)
                                    .WithContent(GetDocumentResponse(document, content))
                                    .WithLogContext(msg.LogContext);
                        }
                    default:
                        return ServiceResponse.InvalidRequest
                                .WithDescription("Неизвестная команда")
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .AsSystemEvent();
                }
            }
            catch (DocumentNotFoundException ex)
            {
                // The two not-found cases in getData are logged as warnings and reported with a
                // DocumentNotFound status, not as server errors.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogWarning(EventId, ex, "Document not found");
                }

                return ServiceResponse.DocumentNotFound
                    .WithDescription($"Документы не найдены")
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext).AsSystemEvent();
            }
            catch (Exception ex)
            {
                // Any other failure, including XSD validation or XML parsing errors, becomes an
                // InvalidRequest response with HTTP code 500 and the exception message.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} sync exception");
                }

                return ServiceResponse.InvalidRequest
                    .WithHttpCode(500)
                    .WithDescription($"FAIL:{ex.Message}")
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext).AsSystemEvent();
            }
        }

        /// <summary>
        /// The stored content is a ChangeElement whose "in" element holds further XML as text. That
        /// text is parsed into an element and placed inside an infoWrapperOut envelope in the
        /// outbound namespace. If "in" is missing, XElement.Parse receives null and throws, which
        /// the sync handler reports as a 500.
        /// </summary>
        private string GetDocumentResponse(Document document, string content)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("s", "http://changes.example/receive_changes");
            var doc = XDocument.Parse(content);
            var inContent = doc.XPathSelectElement("/s:ChangeElement/s:in", nsmgr)?.Value;
            var inType = doc.XPathSelectElement("/s:ChangeElement/s:intype", nsmgr);

            // The comparison ignores case. An intype of "s" or "S" gives catalog "0". Any other
            // value, or a missing intype element, gives catalog "1".
            var isLoading = inType?.Value.ToUpper() == "S";

            XNamespace ns = "http://bus.gateway.example/ODOPM/U_ODOPM_359_OUT/v1.0";
            XElement element = XElement.Parse(inContent);
            
            element.SetDefaultXmlNamespace(ns);

            // The requestID is the document's ConfirmUID, the value the confirm branch passes to
            // DequeueDocument.
            var request = new XElement(ns + "infoWrapperOut",
                new XElement(ns + "requestID", document.ConfirmUID),
                new XElement(ns + "catalog", isLoading ? "0" : "1"),
                new XElement(ns + "document", element)
            );

            return request.ToString();
        }
    }
}
