/*
 * Turns a synchronous publishData request holding a list of ppt elements into one Transform XML
 * document per element, records an async request row for each, and passes each one on with request
 * type transform. The async path handles transform by downloading the named file through _pptApp,
 * embedding it as Base64 Content and publishing the document onward. It handles publishDoc by
 * storing the returned content as a document, linking it to the async request and enqueuing it for
 * the user. A getDoc request lets the caller poll by document number and get back the stored
 * content, a recorded error, or a still-processing status, with the async request row as the state
 * shared between all these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using RawRabbit;
using RawRabbit.Context;
using Dal.PostgreSQL.Entity;
using Microsoft.Extensions.Logging;
using Common;
using Dal.PostgreSQL;
using SelroTia.Apps.Interfaces;
using Storage.Mongo;
using SelroTia.Exceptions;
using RestSharp.Authenticators;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;
using System.Xml.Schema;
using System.Xml;

namespace SelroTia.Services.U_007
{
    /// <summary>
    /// Service that handles both the synchronous entry point (publishData, getDoc) and the
    /// asynchronous steps (transform, publishDoc) that follow it.
    /// </summary>
    public class U_007_313_314 : ServiceBase
    {
        private readonly IMemoryCache _configCache;
        private readonly IPptApp _pptApp;
        /// <summary>
        /// Its Custom section supplies the PPT download endpoint and credentials, plus every
        /// catalog key, dictionary id and file extension that WrapPpt writes into the Transform
        /// document.
        /// </summary>
        public readonly ServiceConfig<U_007_313_314, U_007_313_314Config> U_007_313_314Config;
        public override string Name => "U_007_313_314";

        public override string SupplierServiceName => "U_007_313_314";

        /// <summary>
        /// The second exchange carries this service's own name with a .process suffix, alongside
        /// the outbound exchange of U_ODOPM_001.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges =>
            new[] { $"U_ODOPM_001.outbound", $"U_007_313_314.process" };

        public U_007_313_314(IBusClient bus,
          IDal dal,
          IMemoryCache configCache,
          ILoggerFactory logger,
          StorageMongo storage, ServiceXmlUrlResolver<U_007_313_314> xmlResolver, IPptApp pptApp, ServiceConfig<U_007_313_314, U_007_313_314Config> serviceConfig)
          : base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
            _pptApp = pptApp;
            U_007_313_314Config = serviceConfig;
        }

        /// <summary>
        /// Only system events with result code 000 or 002 get a SOAP-wrapped confirmation, and both
        /// codes build it with the same namespace; any other code, and every non-system response,
        /// falls through to the base implementation.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (serviceResponse.IsSystemEvent)
            {
                if (serviceResponse.ResultCode == "000")
                {
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, $"http://bus.ugd.mos.ru/000/Confirmation/v1.0"));
                }
                if (serviceResponse.ResultCode == "002")
                {
                    return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, $"http://bus.ugd.mos.ru/000/Confirmation/v1.0"));
                }
            }

            return base.GetResponseContent(serviceResponse);
        }

        /// <summary>
        /// Dispatches on RequestType; any exception is logged inside the message's log scope and
        /// then rethrown, so the caller of this override still sees the failure.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                // Set first so that even a failure in the first parse is logged with the service
                // id.
                msg.LogContext["service_id"] = Name;
                switch (msg.RequestType)
                {
                    case "publishDoc":
                        {
                            var xd = XDocument.Parse(msg.FullSoapMessage);
                            // A missing ServiceId element gives null, which never equals
                            // Id.ToString(), so such a document is rejected the same way as one
                            // meant for another service.
                            string serviceId = xd.XPathSelectElement("/OdopmDocument/ServiceId")?.Value;
                            if (serviceId != Id.ToString())
                            {
                                return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                                  .WithRequestId(msg.RequestId)
                                  .WithLogContext(msg.LogContext)
                                  .WithDescription($"ServiceId не соответсвует {Id}"));
                            }

                            if (!msg.UserId.HasValue)
                            {
                                return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.Unauthorized
                                  .WithRequestId(msg.RequestId)
                                  .WithLogContext(msg.LogContext)
                                  .WithDescription("Для документа не задан UserID"));
                            }

                            // Unlike the checks above, a missing AsyncRequestId throws instead of
                            // returning a response, so it goes through the catch block's
                            // log-and-rethrow.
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

                            var messageContent = msg.Content;
                            // Two independent ids: storageId keys the saved content and is stored
                            // on the document row, while messageUuid names the document row and is
                            // used again to dequeue it.
                            var storageId = Guid.NewGuid();
                            var messageUuid = Guid.NewGuid().ToString();
                            var documentId = _dal.AddDocument(messageUuid,
                              new Dal.PostgreSQL.Entity.Document
                              {
                                  ServiceID = Id,
                                  StorageId = storageId,
                                  OuterDocumentNumber = asyncRequest.OuterRequestID
                              });
                            // Set on the message before the content is saved, so the later calls
                            // all use the id returned by AddDocument.
                            msg.DocumentId = documentId;

                            // The content is saved only after the document row exists, and the row
                            // finds it again through storageId.
                            await SaveContent(storageId, messageContent);
                            asyncRequest.DocumentID = msg.DocumentId; //на случай если сервис попали в DLQ
                            _dal.UpdateAsyncRequest(asyncRequest);
                            // The document is enqueued for the user and then looked up with
                            // PeekDocument; if the lookup finds nothing the request fails,
                            // otherwise the document is dequeued by the messageUuid given to
                            // AddDocument.
                            _dal.EnqueueDocument(msg.DocumentId, Id, msg.UserId);

                            var sentMessage = _dal.PeekDocument(msg.UserId.Value, Id, msg.DocumentId, true);
                            if (sentMessage == null)
                            {
                                throw new DocumentNotFoundInQueueException((short)msg.UserId.Value);
                            }

                            _dal.DequeueDocument(msg.UserId.Value, Id, messageUuid);

                            return ServiceResponse.Ok
                              .WithRequestId(msg.RequestId)
                              .WithLogContext(msg.LogContext);
                        }

                    case "transform":
                        {
                            // Parses FullSoapMessage, which the sync path fills with the same XML
                            // as Content.
                            var xd = XDocument.Parse(msg.FullSoapMessage);

                            if (!msg.UserId.HasValue)
                            {
                                return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                                  .WithRequestId(msg.RequestId)
                                  .WithLogContext(msg.LogContext)
                                  .WithDescription("Для документа не задан UserID"));
                            }

                            // This path matches the FileInfo/File/FileName element that WrapPpt
                            // builds from the FILE tag.
                            var fileName = xd.XPathSelectElement("/Transform/Data/OdopmMessage/Catalog/FileInfo/File/FileName")?.Value;
                            if (fileName == null)
                            {
                                return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                                  .WithRequestId(msg.RequestId)
                                  .WithLogContext(msg.LogContext)
                                  .WithDescription("Не задан FileName"));
                            }

                            // A lookup that finds nothing is reported with the same text as an id
                            // that was never given.
                            var asyncRequest = _dal.GetAsyncRequest(msg.AsyncRequestId, null, msg.RequestId);
                            if (asyncRequest == null)
                            {
                                return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                                  .WithRequestId(msg.RequestId)
                                  .WithLogContext(msg.LogContext)
                                  .WithDescription("Не задан AsyncRequestId"));
                            }

                            // Endpoint, action, user and password all come from configuration;
                            // only the file name comes from the message.
                            var file = await _pptApp.DownloadFile(
                              U_007_313_314Config.Custom.PptEndpointAddress,
                              U_007_313_314Config.Custom.PptAct,
                              U_007_313_314Config.Custom.PptUsr,
                              U_007_313_314Config.Custom.PptPwd,
                              fileName,
                              msg.LogContext);

                            // No null check is needed here: the FileName lookup above succeeded,
                            // so its parent File element exists, and Content is appended next to
                            // FileName and Extension.
                            xd.XPathSelectElement("/Transform/Data/OdopmMessage/Catalog/FileInfo/File")
                                .Add(new XElement("Content", Convert.ToBase64String(file)));

                            // Uses the id of the row actually found rather than
                            // msg.AsyncRequestId; Content and FullSoapMessage both carry the
                            // enriched XML, and RequestType stays transform.
                            var request = new ServiceRequest{RequestId = msg.RequestId, AsyncRequestId = asyncRequest.ID, Content = xd.ToString(), FullSoapMessage = xd.ToString(), UserId = msg.UserId, UserName = msg.UserName, RequestType = "transform",LogContext = msg.LogContext};

                            await PublishToOutbound(request);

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
                // The log scope carries the request's LogContext, including service_id set at the
                // start.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} async exception");
                }

                throw;
            }
        }

        /// <summary>
        /// Authenticates, normalizes the request type, validates and dispatches; unlike the async
        /// path, errors are turned into responses here with HTTP 500 instead of being rethrown.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                // The password is passed through Hasher.GetMD5 and upper-cased, then looked up
                // together with the login and this service's Id; a null result means the
                // credentials are rejected.
                var user = _dal.AuthorizeByLoginAndPasswordHash((int)Id, msg.UserName,
                  Hasher.GetMD5(msg.Password).ToUpper());
                if (user == null)
                {
                    return ServiceResponse.Unauthorized.WithDescription($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}")
                      .AsSystemEvent();
                }

                // From here on, the user id and name from the database replace whatever the caller
                // sent, and both are added to the log context.
                msg.UserId = (int)user.ID;
                msg.UserName = user.Name;
                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;

                // Any type containing publishData, for example publishDataRequest, collapses to
                // publishData, so validation and the switch below see a single name.
                if (msg.RequestType.Contains("publishData"))
                    msg.RequestType = "publishData";

                // Unknown types are answered before schema validation, so validation only ever
                // sees publishData or getDoc.
                if (!new[] { "publishData", "getDoc" }.Contains(msg.RequestType))
                    return ServiceResponseExtensions.AsSystemEvent(ServiceResponse.InvalidRequest
                      .WithRequestId(msg.RequestId)
                      .WithLogContext(msg.LogContext)
                      .WithDescription("Неизвестная команда"));

                // Runs after normalization, so every publishData variant is validated under the
                // same request type.
                ValidateXsdForService(msg.Content, msg.RequestType, System.Xml.Schema.XmlSeverityType.Warning);
                switch (msg.RequestType)
                {
                    case "publishData":
                        {
                            var xd = XDocument.Parse(msg.Content);

                            var nsm = new XmlNamespaceManager(new NameTable());
                            nsm.AddNamespace("ns1", "http://bus.ugd.mos.ru/007/PPT/v1.1");

                            // Each ns1:ppt child of ns1:pptList becomes one XDocument; ToArray
                            // runs every conversion first, so a ppt with a missing tag or an
                            // unsupported Action throws before any async request row is written.
                            var xtransformed = xd.XPathSelectElements("/ns1:pptList/ns1:ppt", nsm).Select(WrapPpt).ToArray();
                            if (xtransformed.Length == 0)
                            {
                                // Caught below and answered as InvalidRequest with FAIL: and this
                                // message.
                                throw new ArgumentException("Не задано ни одного ППТ");
                            }

                            foreach (var xdocument in xtransformed)
                            {
                                // Guid.Parse throws on a RequestId that is not a GUID, and that
                                // error is caught below; OuterRequestID is the DOC_NUM in lower
                                // case, for example AB-12 is stored as ab-12.
                                var asyncRequest = new AsyncRequest
                                {
                                    MessageID = Guid.Parse(msg.RequestId),
                                    ServiceId = Id,
                                    UserID = (short)msg.UserId.Value,
                                    OuterRequestID = xdocument.XPathSelectElement("/Transform/Data/OdopmMessage/DOC_NUM")
                                        .Value.ToLowerInvariant()
                                };

                                // The database id is written back so the transform message can
                                // reference this row.
                                asyncRequest.ID = _dal.AddAsyncRequest(asyncRequest);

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

                                // Every document is published separately, and they all share the
                                // same RequestId and the same LogContext object.
                                await PublishToProcess(newMsg);
                            }

                            // Ok only confirms that the documents were accepted; the result is
                            // fetched later through getDoc.
                            return ServiceResponse.Ok
                              .WithRequestId(msg.RequestId)
                              .WithLogContext(msg.LogContext)
                              .AsSystemEvent();
                        }
                    case "getDoc":
                        {
                            var nsm = new XmlNamespaceManager(new NameTable());
                            nsm.AddNamespace("s", "http://bus.ugd.mos.ru/000/GetResponse/v1.0");

                            var xd = XDocument.Parse(msg.Content);
                            // A missing docNum element leaves docNum null, and GetDocOrException
                            // then looks up with null.
                            var docNumElem = xd.XPathSelectElement($"/s:GetResponse/s:docNum", nsm);
                            string docNum = docNumElem?.Value;

                            var doc = await GetDocOrException(msg.RequestId, docNum, user);
                            return doc;
                        }
                    default:
                        throw new ArgumentException();
                }
            }
            catch (DocumentNotFoundException ex)
            {
                // Only DocumentNotFoundException is logged as a warning and answered as
                // DocumentNotFound with HTTP 500; any other exception falls through to the next
                // handler.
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
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} sync exception");
                }

                // The exception message is passed to the caller after the FAIL: prefix.
                return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithHttpCode(500)
                  .WithLogContext(msg.LogContext).WithDescription($"FAIL:{ex.Message}")
                  .AsSystemEvent();
            }
        }

        /// <summary>
        /// Checks ownership first, then returns the stored document if one is linked, otherwise the
        /// recorded error, otherwise a processing status.
        /// </summary>
        private async Task<ServiceResponse> GetDocOrException(string requestId, string docNum, User user)
        {
            var asyncRequest = _dal.GetAsyncRequest(null, docNum);
            // A row belonging to another service or another user throws the same exception as a
            // missing row, so the two cases look alike to the caller.
            if (asyncRequest == null || asyncRequest.ServiceId != Id || asyncRequest.UserID != user.ID)
            {
                throw new AsyncRequestNotFoundException(user.ID, docNum);
            }

            // DocumentID is filled in by the publishDoc step, so a value here means the result has
            // arrived.
            if (asyncRequest.DocumentID != null)
            {
                // Peeks with false as the last argument, where publishDoc passes true.
                var doc = _dal.PeekDocument((int)user.ID, Id, asyncRequest.DocumentID.Value, false);
                if (doc == null)
                {
                    throw new DocumentNotFoundInQueueException(user.ID);
                }

                // The content is read through the StorageId kept on the document row.
                var content = await GetContent(doc.StorageId);
                if (content == null)
                {
                    throw new DocumentNotFoundInStorageException(user.ID, doc.StorageId);
                }

                return ServiceResponse.Ok.WithRequestId(requestId).WithContent(GetDocumentResponse(doc, content));
            }

            // An error that parses as XML is returned as Ok content, while plain text becomes an
            // InvalidRequest description; both use HTTP 200.
            if (asyncRequest.ErrorText != null)
            {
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

            // No document and no error means the async request is still in progress.
            return ServiceResponse.DocumentProcessing.WithRequestId(requestId).WithHttpCode(200);
        }
        /// <summary>
        /// Checks for a leading '&lt;' after whitespace before trying a full parse, and any parse
        /// failure yields false. For example, "  &lt;e/&gt;" gives true, "&lt;a&gt;" without a
        /// closing tag gives false, and "error" gives false without being parsed.
        /// </summary>
        protected bool IsXml(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            if (!str.TrimStart().StartsWith("<"))
                return false;

            try
            {
                var docNav = XDocument.Parse(str);
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the stored content as it is.
        /// </summary>
        private string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string documentContent)
        {
            return documentContent;
        }

        /// <summary>
        /// Builds one Transform document from a single ppt element, taking values from the ppt and
        /// keys from configuration.
        /// </summary>
        private XDocument WrapPpt(XElement ppt)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("ns1", "http://bus.ugd.mos.ru/007/PPT/v1.1");

            // Both added and modified map to added, and deleted stays deleted; any other value
            // throws, which aborts the whole publishData batch because of the ToArray in the
            // caller.
            string TranslateAction(string action)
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
            }

            // Looks up the tag relative to this ppt in the ns1 namespace; a missing element
            // throws, while an empty element returns an empty string.
            string TagnameValue(string tagname)
            {
                var val = ppt.XPathSelectElement($"ns1:{tagname}", nsm)?.Value;
                if (val == null)
                {
                    throw new ArgumentException($"{tagname} не задан в ППТ");
                }

                return val;
            }

            // UIDNFTN supplies both the Pk-marked system_object_id item and its own item, DOC_NUM
            // is read twice, and FileName comes from the FILE tag that the transform step later
            // reads.
            var doc = new XDocument(
              new XElement("Transform",
                new XElement("ServiceId", Id),
                new XElement("Data",
                  new XElement("OdopmMessage",
                    new XElement($"DOC_NUM", TagnameValue($"DOC_NUM")),
                    new XElement("Catalog",
                      new XElement("CatalogId", U_007_313_314Config.Custom.OdopmCatalogId),
                      new XElement("ItemAction", TranslateAction(TagnameValue($"Action"))),
                      new XElement("Items",
                        new XElement("Item",
                          new XElement("Comment", "system_object_id"),
                          new XElement("Key", U_007_313_314Config.Custom.system_object_id),
                          new XElement("Value", TagnameValue($"UIDNFTN")),
                          new XElement("Pk", true)
                        ),
                        new XElement("Item",
                          new XElement("Comment", "UIDNFTN"),
                          new XElement("Key", U_007_313_314Config.Custom.UIDNFTN),
                          new XElement("Value", TagnameValue($"UIDNFTN"))
                        ),
                        new XElement("Item",
                          new XElement("Comment", "DOC_NUM"),
                          new XElement("Key", U_007_313_314Config.Custom.DOC_NUM),
                          new XElement("Value", TagnameValue($"DOC_NUM"))
                        ),
                        new XElement("Item",
                          new XElement("Comment", "DOC_DATE"),
                          new XElement("Key", U_007_313_314Config.Custom.DOC_DATE),
                          new XElement("Value", TagnameValue($"DOC_DATE"))
                        ),
                        new XElement("Item",
                          new XElement("Comment", "NAME"),
                          new XElement("Key", U_007_313_314Config.Custom.NAME),
                          new XElement("Value", TagnameValue($"NAME"))
                        ),
                        new XElement("Item",
                          new XElement("Comment", "VID_DOC"),
                          new XElement("Key", U_007_313_314Config.Custom.VID_DOC),
                          new XElement("Value", TagnameValue($"VID_DOC"))
                        )
                      ),
                      new XElement("DicItems",
                        new XElement("DicItem",
                          new XElement("Comment", "VID_PPT"),
                          new XElement("Key", U_007_313_314Config.Custom.VID_PPT),
                          new XElement("Value", TagnameValue($"VID_PPT")),
                          new XElement("DicId", U_007_313_314Config.Custom.VID_PPT_DicId)
                        )
                      ),
                      new XElement("FileInfo",
                        new XElement("Key", U_007_313_314Config.Custom.FILE),
                        new XElement("File",
                          new XElement("FileName", TagnameValue($"FILE")),
                          new XElement("Extension", U_007_313_314Config.Custom.FileExtension)
                        )
                      )
                    )
                  )
                )
              ));

            return doc;
        }

    }
}
