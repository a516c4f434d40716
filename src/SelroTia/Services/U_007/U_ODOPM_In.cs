/*
 * Base for services that take catalogue records in a synchronous call, send each record on as its
 * own asynchronous transform request, and later store and serve the answer. publishData
 * authenticates the caller, validates the content and has the subclass split it into Transform
 * documents. It then records one AsyncRequest per document under its lowercased DOC_NUM and
 * publishes each as a transform message. A publishDoc message arriving asynchronously stores the
 * answer as a Document linked to the AsyncRequest named by AsyncRequestId, then passes it through
 * the document queue. getDoc finds the AsyncRequest by document number and returns the stored
 * content, the recorded error or a processing status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using RawRabbit;
using RawRabbit.Context;
using Dal.PostgreSQL.Entity;
using Microsoft.Extensions.Logging;
using Common;
using Dal.PostgreSQL;
using Storage.Mongo;
using SelroTia.Exceptions;
using Microsoft.Extensions.Caching.Memory;

namespace SelroTia.Services.U_007
{
    /// <summary>
    /// Публикация записей каталога в ОДОПМ: publishData делит запрос на записи (transform для U_ODOPM_001),
    /// publishDoc сохраняет ответ ОДОПМ, getDoc его возвращает
    /// </summary>
    public abstract class U_ODOPM_In : ServiceBase
    {
        /// <summary>
        /// Название записи в сообщениях об ошибках
        /// </summary>
        protected abstract string OdopmRequestDocumentElementName { get; }

        /// <summary>
        /// Each concrete subclass is named after its own runtime type, and the supplier service
        /// name reuses that value.
        /// </summary>
        public override string Name => GetType().Name;

        public override string SupplierServiceName => Name;

        /// <summary>
        /// The exchange name is fixed, not derived from Name, so every subclass listens to this
        /// same exchange.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges =>
            new[] { $"U_ODOPM_001.outbound" };

        protected U_ODOPM_In(IBusClient bus,
          IDal dal,
          IMemoryCache configCache,
          ILoggerFactory logger,
          StorageMongo storage, ServiceXmlUrlResolver xmlResolver)
          : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        /// <summary>
        /// Документы Transform (по одному на запись) из запроса publishData
        /// </summary>
        protected abstract IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request);

        /// <summary>
        /// Документ для ответа ОДОПМ (odopmRequest - OdopmDocument от U_ODOPM_001)
        /// </summary>
        protected virtual Document GetDocument(AsyncRequest asyncRequest, XDocument odopmRequest)
        {
            // Default record for a stored answer. StorageId is a fresh GUID that publishDoc uses
            // as the key to save the content and getDoc uses to load it. OuterDocumentNumber
            // copies the AsyncRequest's OuterRequestID, which is the lowercased DOC_NUM set by
            // publishData.
            return new Document
            {
                ServiceID = Id,
                StorageId = Guid.NewGuid(),
                OuterDocumentNumber = asyncRequest.OuterRequestID
            };
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                // Only system events with result code "000" or "002" get a SOAP-wrapped
                // confirmation notification. Every other code, and every response that is not a
                // system event, is formatted by the base class.
                if (serviceResponse.ResultCode == "000" || serviceResponse.ResultCode == "002")
                {
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, $"http://bus.ugd.mos.ru/000/Confirmation/v1.0"));
                }
            }

            return base.GetResponseContent(serviceResponse);
        }

        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                msg.LogContext["service_id"] = Name;
                switch (msg.RequestType)
                {
                    case "publishDoc":
                        {
                            // The service check reads FullSoapMessage, while the content saved
                            // below comes from msg.Content. A missing ServiceId yields null, which
                            // never equals Id.ToString(), so it is rejected too; with Id 7, only
                            // the exact text "7" passes.
                            var xd = XDocument.Parse(msg.FullSoapMessage);
                            string serviceId = xd.XPathSelectElement("/OdopmDocument/ServiceId")?.Value;
                            if (serviceId != Id.ToString())
                            {
                                return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                                  .WithRequestId(msg.RequestId)
                                  .WithLogContext(msg.LogContext)
                                  .WithDescription($"ServiceId не соответсвует {Id}"));
                            }

                            // These two checks answer with a system-event response instead of
                            // throwing, so the catch below does not log them.
                            if (!msg.UserId.HasValue)
                            {
                                return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.Unauthorized
                                  .WithRequestId(msg.RequestId)
                                  .WithLogContext(msg.LogContext)
                                  .WithDescription("Для документа не задан UserID"));
                            }

                            // A missing AsyncRequestId or an unknown async request throws instead;
                            // the catch below logs it and rethrows to the caller.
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

                            // The steps run in a fixed order: the document row gets its id, the
                            // content is saved under StorageId, and the AsyncRequest is linked so
                            // getDoc can find it. Only then is the document queued, peeked back
                            // and dequeued. A failure partway leaves the earlier steps in place.
                            var document = GetDocument(asyncRequest, xd);
                            var messageUuid = Guid.NewGuid().ToString();
                            msg.DocumentId = _dal.AddDocument(messageUuid, document);

                            await SaveContent(document.StorageId, msg.Content);
                            asyncRequest.DocumentID = msg.DocumentId;
                            _dal.UpdateAsyncRequest(asyncRequest);
                            _dal.EnqueueDocument(msg.DocumentId, Id, msg.UserId);

                            var sentMessage = _dal.PeekDocument(msg.UserId.Value, Id, msg.DocumentId, true);
                            if (sentMessage == null)
                            {
                                // Thrown when the just-enqueued document cannot be peeked back for
                                // this user; the user id is narrowed to short for the exception.
                                throw new DocumentNotFoundInQueueException((short)msg.UserId.Value);
                            }

                            // Dequeued by messageUuid, the value the document was added under,
                            // rather than by DocumentId.
                            _dal.DequeueDocument(msg.UserId.Value, Id, messageUuid);

                            return ServiceResponse.Ok
                              .WithRequestId(msg.RequestId)
                              .WithLogContext(msg.LogContext);
                        }
                    default:
                        return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                          .WithRequestId(msg.RequestId)
                          .WithLogContext(msg.LogContext)
                          .WithDescription("Неизвестная команда"));
                }
            }
            catch (Exception ex)
            {
                // The async path logs with the message's log context and rethrows. The sync path,
                // by contrast, turns exceptions into responses.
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
                // Authentication checks the MD5 hash of the supplied password for this service id.
                // A null result yields an Unauthorized system event before anything else runs.
                var user = _dal.AuthorizeByLoginAndPasswordHash((int)Id, msg.UserName,
                  Hasher.GetMD5(msg.Password));
                if (user == null)
                {
                    return ServiceResponse.Unauthorized.WithDescription($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}")
                      .AsSystemEvent();
                }

                // User data is copied onto the message and log context here, so later branches and
                // log entries carry the authenticated identity.
                msg.UserId = (int)user.ID;
                msg.UserName = user.Name;
                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;

                // Any request type containing "publishData" is normalized; for example,
                // "publishDataRequest" becomes "publishData". The match is case-sensitive, so
                // "PublishData" is not normalized and is rejected below.
                if (msg.RequestType.Contains("publishData"))
                    msg.RequestType = "publishData";

                // Only the two normalized types pass; anything else returns InvalidRequest. The
                // switch default below is reached only if this list and the switch cases disagree.
                if (!new[] { "publishData", "getDoc" }.Contains(msg.RequestType))
                    return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                      .WithRequestId(msg.RequestId)
                      .WithLogContext(msg.LogContext)
                      .WithDescription("Неизвестная команда"));

                // Schema validation is keyed by the normalized request type and runs before any
                // AsyncRequest is written.
                ValidateXsdForService(msg.Content, msg.RequestType, System.Xml.Schema.XmlSeverityType.Warning);
                switch (msg.RequestType)
                {
                    case "publishData":
                        {
                            // An empty result throws ArgumentException, which the general catch
                            // turns into InvalidRequest with "FAIL:" and HTTP 500.
                            var xtransformed = GetOdopmRequestDocuments(msg);
                            if (xtransformed.Count == 0)
                            {
                                throw new ArgumentException($"Не задано ни одного {OdopmRequestDocumentElementName}");
                            }

                            foreach (var xdocument in xtransformed)
                            {
                                // All AsyncRequests from one call share MessageID, parsed from the
                                // request id, which must therefore be a GUID. OuterRequestID is
                                // DOC_NUM lowercased, so "AB-12" is stored as "ab-12". A Transform
                                // without DOC_NUM throws here, after earlier records were already
                                // stored and published.
                                var asyncRequest = new AsyncRequest
                                {
                                    MessageID = Guid.Parse(msg.RequestId),
                                    ServiceId = Id,
                                    UserID = (short)msg.UserId.Value,
                                    OuterRequestID = xdocument.XPathSelectElement("/Transform/Data/OdopmMessage/DOC_NUM")
                                        .Value.ToLowerInvariant()
                                };

                                // The id must exist before publishing because it travels as
                                // AsyncRequestId, and publishDoc throws for a message without it.
                                asyncRequest.ID = _dal.AddAsyncRequest(asyncRequest);

                                // Content and FullSoapMessage both carry the same serialized
                                // Transform document.
                                var newMsg = new ServiceRequest
                                {
                                    RequestId = msg.RequestId,
                                    AsyncRequestId = asyncRequest.ID,
                                    Content = xdocument.ToString(),
                                    FullSoapMessage = xdocument.ToString(),
                                    UserId = (int)user.ID,
                                    UserName = user.Name,
                                    RequestType = "transform",
                                    LogContext = msg.LogContext
                                };

                                // Records are published one at a time, in order; each await
                                // completes before the next AsyncRequest is created.
                                await PublishToOutbound(newMsg);
                            }

                            // Ok here means the records were handed on, not that they were
                            // transformed; the caller learns the outcome later through getDoc.
                            return ServiceResponse.Ok
                              .WithRequestId(msg.RequestId)
                              .WithLogContext(msg.LogContext)
                              .AsSystemEvent();
                        }
                    case "getDoc":
                        {
                            // docNum is read from the namespaced GetResponse element; if that
                            // element is absent, null is passed on to the lookup.
                            var nsm = new XmlNamespaceManager(new NameTable());
                            nsm.AddNamespace("s", "http://bus.ugd.mos.ru/000/GetResponse/v1.0");

                            var xd = XDocument.Parse(msg.Content);
                            string docNum = xd.XPathSelectElement($"/s:GetResponse/s:docNum", nsm)?.Value;

                            return await GetDocOrException(msg.RequestId, docNum, user);
                        }
                    default:
                        throw new ArgumentException();
                }
            }
            catch (DocumentNotFoundException ex)
            {
                // DocumentNotFoundException and its subtypes are logged as warnings and answered
                // with DocumentNotFound and HTTP 500.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogWarning(EventId, ex, $"Document not found");
                }

                return ServiceResponse.DocumentNotFound
                  .WithRequestId(msg.RequestId).WithHttpCode(500)
                  .WithLogContext(msg.LogContext).WithDescription("Документ не найден")
                  .AsSystemEvent();
            }
            catch (Exception ex)
            {
                // Every other exception, including the ArgumentExceptions above, is logged as an
                // error and answered with InvalidRequest carrying "FAIL:" plus the message. This
                // path never rethrows.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} sync exception");
                }

                return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithHttpCode(500)
                  .WithLogContext(msg.LogContext).WithDescription($"FAIL:{ex.Message}")
                  .AsSystemEvent();
            }
        }

        /// <summary>
        /// The AsyncRequest is accepted only if it belongs to this service and this user; otherwise
        /// AsyncRequestNotFoundException is thrown. A linked document takes precedence over error
        /// text, and its queued entry and stored content must both exist or a not-found exception
        /// is thrown. Without a document, any recorded error text is returned; with neither, the
        /// request is reported as still processing. Both of those outcomes use HTTP 200.
        /// </summary>
        private async Task<ServiceResponse> GetDocOrException(string requestId, string docNum, User user)
        {
            var asyncRequest = _dal.GetAsyncRequest(null, docNum);
            if (asyncRequest == null || asyncRequest.ServiceId != Id || asyncRequest.UserID != user.ID)
            {
                throw new AsyncRequestNotFoundException(user.ID, docNum);
            }

            if (asyncRequest.DocumentID != null)
            {
                var doc = _dal.PeekDocument((int)user.ID, Id, asyncRequest.DocumentID.Value, false);
                if (doc == null)
                {
                    throw new DocumentNotFoundInQueueException(user.ID);
                }

                var content = await GetContent(doc.StorageId);
                if (content == null)
                {
                    throw new DocumentNotFoundInStorageException(user.ID, doc.StorageId);
                }

                return ServiceResponse.Ok.WithRequestId(requestId).WithContent(content);
            }

            if (asyncRequest.ErrorText != null)
            {
                // Error text that parses as XML is returned as the content of an Ok response.
                // Plain text such as "Timeout" becomes the description of InvalidRequest.
                if (IsXml(asyncRequest.ErrorText))
                {
                    return ServiceResponse.Ok.WithRequestId(requestId)
                      .WithHttpCode(200)
                      .WithContent(asyncRequest.ErrorText);
                }

                return ServiceResponse.InvalidRequest.WithRequestId(requestId)
                  .WithHttpCode(200)
                  .WithDescription(asyncRequest.ErrorText);
            }

            return ServiceResponse.DocumentProcessing.WithRequestId(requestId).WithHttpCode(200);
        }

        /// <summary>
        /// Cheap check first: after trimming leading whitespace the string must start with '&lt;'.
        /// Only then is a full parse attempted, and any parse failure is swallowed so the method
        /// returns false. For example, "  &lt;a/&gt;" counts as XML, while "&lt;a&gt;" passes the
        /// first check but fails the parse.
        /// </summary>
        private bool IsXml(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            if (!str.TrimStart().StartsWith("<"))
                return false;

            try
            {
                XDocument.Parse(str);
                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
