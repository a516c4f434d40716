/*
 * Bridges the message bus and an external SOAP coordination endpoint. Outgoing tasks are wrapped
 * in a SOAP envelope, signed and sent. Incoming provider callbacks are authenticated, verified and
 * turned into stored status records and acknowledgements. Queued requests enter
 * ProcessRequestAsync: "sendTask" stores a SendTask row, wraps the task with WrapAsurMessage and
 * republishes it as "signAndSend", which signs the message and posts it through IAsurApp.
 * Synchronous SOAP calls enter ProcessRequestSync, which checks, authorizes and verifies them,
 * then dispatches on the SOAP action. Those handlers write AsurMessage rows linked by
 * AsyncRequestID and RelatesTo, and the status handlers queue a signed acknowledgement back
 * through the same signAndSend path.
 */
using Common;
using Dal.PostgreSQL;
using Entity = Dal.PostgreSQL.Entity;
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;

namespace SelroTia.Services.ASUR
{
    /// <summary>
    /// Serves both directions of one exchange. Bus-driven work goes through ProcessRequestAsync.
    /// Provider-initiated SOAP calls go through ProcessRequestSync. Both sides share database rows
    /// through _dal.
    /// </summary>
    public class ASUR_In_001 : ServiceBase
    {
        /// <summary>
        /// Typed configuration whose Custom section supplies the signing and verifying service
        /// URLs, the outbound endpoint address, and the anonymous login and password used to
        /// authorize inbound calls.
        /// </summary>
        public readonly ServiceConfig<ASUR_In_001, AsurConfig>  AsurConfig;
        /// <summary>
        /// Remote signing helper. SignXml signs outgoing envelopes and VerifyXml checks the
        /// signature on inbound SOAP messages.
        /// </summary>
        private readonly ISigningApp _signingApp;
        /// <summary>
        /// Transport that posts an already signed envelope to the configured endpoint under a given
        /// SOAPAction.
        /// </summary>
        private readonly IAsurApp _asurApp;
        private readonly IMemoryCache _configCache;

        public override string Name => "ASUR_In_001";

        /// <summary>
        /// Three exchanges feed ProcessRequestAsync: two other services' outbound exchanges and
        /// this service's own "ASUR_In_001.process" exchange.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges =>
            new[] { "U_EGRUL_363.outbound", "U_SNILS_370.outbound", $"{Name}.process" };

        public override string SupplierServiceName => "ASUR_In_001";

        public ASUR_In_001(
            IBusClient bus,
            IDal dal,
            IMemoryCache configCache,
            ISigningApp signingApp,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<ASUR_In_001> xmlResolver,
            IAsurApp asurApp,
            ServiceConfig<ASUR_In_001, AsurConfig> serviceConfig)
            : base(bus, dal, logger, storage, xmlResolver)
        {
            AsurConfig = serviceConfig;
            _configCache = configCache;
            _signingApp = signingApp;
            _asurApp = asurApp;
        }

        /// <summary>
        /// Ignores the response content for the status code. Every processed request reports 202,
        /// and the full response is only logged, serialized as JSON, inside the request's log
        /// scope.
        /// </summary>
        public override int? GetResponseCode(ServiceRequest msg, ServiceResponse serviceResponse)
        {
            using (_logger.BeginScope(msg.LogContext))
            {
                _logger.LogInformation(EventId, $"ServiceResponse before truncation: {JsonConvert.SerializeObject(serviceResponse)}");
            }

            //truncate response
            return 202;
        }

        /// <summary>
        /// Pairs with GetResponseCode: callers receive a status code with no body.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            return null;
        }

        /// <summary>
        /// Handles bus commands selected by msg.RequestType. "sendTask" builds and records a task
        /// envelope, then hands it back to the bus as a "signAndSend" command. "signAndSend" signs
        /// and transmits the envelope. Any exception is logged and rethrown so the bus-side caller
        /// sees the failure.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                msg.LogContext["service_id"] = Name;
                // Prefixes "s" (SOAP envelope) and "a" (coordination schema) are what every XPath
                // below is written against. The same two mappings are rebuilt in each method that
                // queries XML.
                var asurManager = new XmlNamespaceManager(new NameTable());
                asurManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                asurManager.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");

                switch (msg.RequestType)
                {
                    case "signAndSend":
                        {
                            // The content must be a SignAndSend document holding a SOAPAction
                            // element and a Data element. The Data children carry the envelope to
                            // be signed.
                            var signAndSend = XDocument.Parse(msg.Content);

                            // This XPath uses no prefixes, so SOAPAction must be an unqualified
                            // element directly under an unqualified SignAndSend root.
                            var soapAction = signAndSend.XPathSelectElement("/SignAndSend/SOAPAction")?.Value;
                            if (soapAction == null)
                            {
                                throw new ArgumentException("SOAPAction не задан");
                            }

                            // Data's child nodes are serialized and concatenated in order. A Data
                            // element with one envelope child yields exactly that envelope's XML
                            // text. Only a missing Data element yields null.
                            var data = signAndSend.XPathSelectElement("/SignAndSend/Data", asurManager)?.Nodes()
                                .Aggregate("", (b, node) => b + node.ToString());
                            if (data == null)
                            {
                                throw new ArgumentException("Не задан документ для подписи");
                            }

                            // The ids "_1" and "_2" must match the u:Id attributes that
                            // WrapAsurMessage puts on Body and ServiceHeader. Changing one side
                            // without the other leaves the signer pointing at elements that do not
                            // exist.
                            var signedData = await _signingApp.SignXml(
                                msg.RequestId,
                                AsurConfig.Custom.SigningServiceUrl,
                                data,
                                new[] { "_1", "_2" },
                                msg.LogContext);

                            // Any exception from signing or sending reaches the catch below and is
                            // rethrown, so Ok is returned only after the send completes.
                            await _asurApp.Send(AsurConfig.Custom.AsurV5EndpointAddress, soapAction, signedData, msg.LogContext);


                            return ServiceResponse.Ok
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext);
                        }
                    // Prepares an outgoing task. A UserId, an AsyncRequestId and non-empty Data
                    // are required, and the embedded task needs a GUID RequestId. The resulting
                    // envelope is stored as a SendTask row and queued for signing rather than sent
                    // directly.
                    case "sendTask":
                        {
                            if (msg.UserId == null)
                            {
                                throw new ArgumentException("UserId не задан");
                            }

                            // FromOrgCode and ToOrgCode may be absent. In that case they stay null
                            // and are written as empty header elements by WrapAsurMessage.
                            var sendTask = XDocument.Parse(msg.Content);

                            var fromOrgCode = sendTask.XPathSelectElement("/SendTask/FromOrgCode")?.Value;
                            var toOrgCode = sendTask.XPathSelectElement("/SendTask/ToOrgCode")?.Value;
                            // Unlike signAndSend, an empty Data element is also rejected here,
                            // because the concatenated text is parsed again as a document below.
                            var data = sendTask.XPathSelectElement("/SendTask/Data")?.Nodes()
                                .Aggregate("", (b, node) => b + node.ToString());
                            if (string.IsNullOrEmpty(data))
                            {
                                throw new ArgumentException("Не задан документ для подписи");
                            }

                            if (msg.AsyncRequestId == null)
                            {
                                throw new ArgumentException("AsyncRequestId не задан");
                            }

                            var asyncRequestId = msg.AsyncRequestId.Value;

                            // The concatenated Data text must form a single well-formed document
                            // with one root element. Two sibling elements under Data make this
                            // parse throw.
                            var task = XDocument.Parse(data);

                            // The task must be a TaskMessage/Task in the coordination namespace
                            // whose RequestId parses as a GUID. A missing element gives null,
                            // which TryParse rejects the same way as malformed text.
                            if (!Guid.TryParse(task.XPathSelectElement("/a:TaskMessage/a:Task/a:RequestId", asurManager)?.Value, out var requestId))
                            {
                                throw new ArgumentException("RequestId не задан");
                            }

                            // Loads the async request that owns this exchange. Its ID and
                            // OuterRequestID are added to the log context so later log lines in
                            // this call chain carry them.
                            var asyncRequest = _dal.GetAsyncRequest(asyncRequestId);
                            msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
                            msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;
                            // A fresh GUID becomes the envelope MessageId and is stored lowercased
                            // as OuterMessageID. The bus RequestId is stored lowercased as
                            // MessageID, so the row ties the bus request to the envelope sent out.
                            var id = Guid.NewGuid();
                            var asurMsg = new Entity.AsurMessage
                            {
                                AsyncRequestID = asyncRequest.ID,
                                MessageID = msg.RequestId.ToLowerInvariant(),
                                OuterMessageID = id.ToString().ToLowerInvariant(),
                                AsurMessageTypeID = (byte)AsurMessageType.SendTask
                            };
                            _dal.AddAsurMessage(asurMsg);
                            // Initial task envelope: sender and receiver come from the command, no
                            // RelatesTo is emitted, and the task root element becomes the SOAP
                            // Body content.
                            var wrapped = WrapAsurMessage(id, asyncRequest.ServiceNumber, fromOrgCode, toOrgCode, null, task.Root);


                            // Repackages the envelope in the same SignAndSend shape that the
                            // "signAndSend" case parses, with the SendTask SOAP action.
                            var signedMessage = new XDocument(new XElement(
                                "SignAndSend",
                                new XElement(
                                    "SOAPAction",
                                    $"http://asguf.mos.ru/rkis_gu/coordinate/v5/SendTask"),
                                new XElement(
                                    "Data",
                                    wrapped.Root)));


                            // Carries the original RequestId, AsyncRequestId, user and log context
                            // forward, so the signing step logs under the same identifiers.
                            var signAndSendMsg = new ServiceRequest
                            {
                                RequestId = msg.RequestId,
                                AsyncRequestId = msg.AsyncRequestId,
                                Content = signedMessage.ToString(),
                                UserId = msg.UserId,
                                RequestType = "signAndSend",
                                LogContext = msg.LogContext
                            };
                            await PublishToProcess(signAndSendMsg);


                            return ServiceResponse.Ok
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext);
                        }
                    // Unrecognized commands are answered rather than thrown, so they are not
                    // logged by the catch below.
                    default:
                        return ServiceResponse.InvalidRequest
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext)
                            .WithDescription("Неизвестная команда")
                            .AsSystemEvent();
                }

            }
            catch (Exception e)
            {
                // The log scope attaches whatever identifiers were added to LogContext before the
                // failure.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, e, $"{Name} async exception");
                }

                // Rethrows with the original stack trace preserved, after logging.
                throw;
            }
        }

        /// <summary>
        /// Entry for inbound SOAP calls from the provider. Steps in order: read ToOrgCode,
        /// authorize the configured anonymous account, schema-validate the content, verify the
        /// signature, require a MessageId, dispatch on the SOAP action. Rejections before dispatch
        /// return Unauthorized or InvalidRequest. Any exception becomes a 500 response.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                var verified = new CryptoProSignedDocument(msg.FullSoapMessage);
                // Only the presence of ToOrgCode is checked here, not its value. A message whose
                // full SOAP text is not well-formed XML throws from the parse and ends in the 500
                // branch.
                var toOrgCode = GetToOrgCode(msg.FullSoapMessage);

                if (toOrgCode == null)
                {
                    return ServiceResponse.Unauthorized
                        .WithDescription(
                            $"Неверные параметры аутентификации: не указан ToOrgCode. Сервис {this.Id}")
                        .AsSystemEvent();
                }


                // Inbound calls carry no caller credentials, so the configured anonymous login is
                // authorized against this service's Id. The configured password is MD5-hashed
                // first because the lookup compares password hashes.
                var user = _dal.AuthorizeByLoginAndPasswordHash(this.Id, AsurConfig.Custom.AnonymousLogin,
                    Hasher.GetMD5(AsurConfig.Custom.AnonymousPassword));
                if (user == null)
                {
                    return ServiceResponse.Unauthorized
                        .WithDescription(
                            $"Неверные параметры аутентификации [логин: {AsurConfig.Custom.AnonymousLogin}]. У системы нет прав доступа к сервису {this.Id}")
                        .AsSystemEvent();
                }

                msg.UserId = user.ID;
                msg.UserName = user.Name;
                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;

                
                // Validation of msg.Content against the schema registered for its RequestType is
                // delegated to the base class at Warning severity. It runs before the signature
                // check.
                ValidateXsdForService(msg.Content, msg.RequestType, XmlSeverityType.Warning);

                // Verification covers the full SOAP message including headers, not just the
                // extracted content.
                var verifyResult = await _signingApp.VerifyXml(msg.RequestId,
                    AsurConfig.Custom.VerifyingServiceUrl,
                    msg.FullSoapMessage,
                    msg.LogContext);



                if (!verifyResult)
                {
                    return ServiceResponse.InvalidRequest
                        .WithRequestId(msg.RequestId)
                        .WithDescription("Подпись не соответствует загруженным данным")
                        .WithLogContext(msg.LogContext)
                        .AsSystemEvent();
                }

                // The full message is parsed again here. Each handler below also parses it
                // independently.
                var xDoc = XDocument.Parse(msg.FullSoapMessage);

                var asurManager = new XmlNamespaceManager(new NameTable());
                asurManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                asurManager.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");


                // MessageId must exist here. The handlers parse it as a GUID, so non-GUID text
                // passes this check but later ends in the 500 branch.
                var messageId = xDoc
                    .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:MessageId", asurManager)?.Value;

                if (messageId == null)
                {
                    return ServiceResponse.InvalidRequest
                        .WithRequestId(msg.RequestId)
                        .WithDescription("MessageID не указан")
                        .WithLogContext(msg.LogContext)
                        .AsSystemEvent();
                }

                // RequestType holds the SOAP action URI. All three recognized actions return an
                // empty Ok response once their handler finishes without throwing.
                switch (msg.RequestType)
                {
                    case "http://asguf.mos.ru/rkis_gu/coordinate/v5/Acknowledgement":
                        await ProcessAcknowledgement(msg);
                        return ServiceResponse.Ok.AsEmptyResponse();

                    case "http://asguf.mos.ru/rkis_gu/coordinate/v5/SetFilesAndStatuses":
                        await ProcessSetFilesAndStatuses(msg);
                        return ServiceResponse.Ok.AsEmptyResponse();

                    case "http://asguf.mos.ru/rkis_gu/coordinate/v5/SetFilesAndStatus":
                        await ProcessSetFilesAndStatus(msg);
                        return ServiceResponse.Ok.AsEmptyResponse();

                    default:
                        return ServiceResponse.InvalidRequest
                            .WithRequestId(msg.RequestId)
                            .WithDescription("Неизвестная команда")
                            .WithLogContext(msg.LogContext)
                            .AsSystemEvent();
                }
            }
            catch (Exception e)
            {
                // Failures are logged in the request scope before the HTTP 500 reply is built. The
                // exception message is prefixed with "FAIL:" in the description.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, e, $"{Name} sync exception");
                }

                //return error code so provider would resend the request
                return ServiceResponse.Ok
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext)
                    .WithDescription($"FAIL:{e.Message}")
                    .WithHttpCode(500);
            }
        }

        /// <summary>
        /// Records the provider's acknowledgement of one of our messages. RelatesTo must name a
        /// stored AsurMessage whose async request exists, and ErrorCode must be an integer. An
        /// InAck row is stored linked to the original message. A nonzero code is written as the
        /// async request's error text. The method completes synchronously and returns an already
        /// completed task.
        /// </summary>
        public Task ProcessAcknowledgement(ServiceRequest msg)
        {
            var xDoc = XDocument.Parse(msg.FullSoapMessage);

            var asurManager = new XmlNamespaceManager(new NameTable());
            asurManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            asurManager.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");


            // RelatesTo carries the MessageId we put on the message being acknowledged. That is
            // the OuterMessageID stored when we sent it.
            var relatesTo = xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:RelatesTo", asurManager)?.Value;

            if (relatesTo == null)
            {
                throw new ArgumentException("RelatesTo не указан");
            }

            // Both lookups failing raise the same "not found" error, so the provider gets a 500
            // and may resend.
            var existingMsg = _dal.GetAsurMessage(relatesTo);
            if (existingMsg == null)
            {
                throw new ArgumentException($"Запрос с MessageID {relatesTo} не найден");
            }

            var asyncRequest = _dal.GetAsyncRequest(existingMsg.AsyncRequestID);
            if (asyncRequest == null)
            {
                throw new ArgumentException($"Запрос с MessageID {relatesTo} не найден");
            }

            // Binding AsyncRequestId onto msg lets later processing and logs of this request refer
            // to the owning async request.
            msg.AsyncRequestId = asyncRequest.ID;
            msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
            msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

            // A missing element and non-numeric text are treated alike. For example, "abc" fails
            // TryParse and raises "ErrorCode не указан".
            var errorCodeString = xDoc
                .XPathSelectElement("/s:Envelope/s:Body/a:ErrorMessage/a:Error/a:ErrorCode", asurManager)?.Value;
            if (errorCodeString == null || !int.TryParse(errorCodeString, out var errorCode))
            {
                throw new ArgumentException("ErrorCode не указан");
            }

            // The presence of MessageId was checked by ProcessRequestSync. Guid.Parse still throws
            // on non-GUID text, which ends in the 500 branch.
            var messageId = Guid.Parse(xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:MessageId", asurManager).Value);

            // Inbound acknowledgement row. OuterMessageID is the provider's MessageId, StatusCode
            // the reported code, and RelatesTo the database id of the acknowledged message.
            existingMsg = new Entity.AsurMessage
            {
                AsyncRequestID = asyncRequest.ID,
                MessageID = msg.RequestId.ToLowerInvariant(),
                AsurMessageTypeID = (byte)AsurMessageType.InAck,
                OuterMessageID = messageId.ToString().ToLowerInvariant(),
                ProviderID = null,
                StatusCode = errorCode,
                RelatesTo = _dal.GetAsurMessage(relatesTo)?.ID
            };
            _dal.AddAsurMessage(existingMsg);

            // Zero counts as success. Any other code, for example 5, stores "Провайдер вернул
            // ошибку 5 (text)" on the async request, where text is the provider's ErrorText,
            // possibly empty.
            if (errorCode != 0)
            {
                var errorText = xDoc
                    .XPathSelectElement("/s:Envelope/s:Body/a:ErrorMessage/a:Error/a:ErrorText", asurManager)?.Value;
                AddError(asyncRequest, $"Провайдер вернул ошибку {errorCodeString} ({errorText})");
            }

            return Task.FromResult(0);
        }


        /// <summary>
        /// Batch status callback. Header fields are read once, then each SetFilesAndStatusesData
        /// element under StatusMessage is handled as its own status with its own acknowledgement.
        /// If no such element is present, nothing is stored or sent and the caller still gets Ok.
        /// </summary>
        private async Task ProcessSetFilesAndStatuses(ServiceRequest msg)
        {
            var xDoc = XDocument.Parse(msg.FullSoapMessage);

            var asurManager = new XmlNamespaceManager(new NameTable());
            asurManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            asurManager.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");
            // FromOrgCode and ToOrgCode are read without null guards, so a missing element throws
            // here. Empty text is caught later in ProcessRequest.
            var messageId = Guid.Parse(xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:MessageId", asurManager).Value);
            var fromOrgCode = xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:FromOrgCode", asurManager).Value;
            var toOrgCode = xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:ToOrgCode", asurManager).Value;

            //normally, there's always only one Request, but to support ASUR odd format there may be several
            foreach (var request in xDoc
                .XPathSelectElements("/s:Envelope/s:Body/a:StatusMessage/a:SetFilesAndStatusesData",
                    asurManager))
            {
                // Items run one at a time in document order. The first item that throws stops the
                // loop, so later items are skipped while earlier ones stay stored and
                // acknowledged.
                await ProcessRequest(msg, request, messageId, fromOrgCode, toOrgCode);
            }
        }



        /// <summary>
        /// Single status callback. Same header handling as the batch form, but the StatusMessage
        /// element itself is passed to ProcessRequest as the status record.
        /// </summary>
        private async Task ProcessSetFilesAndStatus(ServiceRequest msg)
        {
            var xDoc = XDocument.Parse(msg.FullSoapMessage);

            var asurManager = new XmlNamespaceManager(new NameTable());
            asurManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            asurManager.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");
            var messageId = Guid.Parse(xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:MessageId", asurManager).Value);
            var fromOrgCode = xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:FromOrgCode", asurManager).Value;
            var toOrgCode = xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:ToOrgCode", asurManager).Value;
            // The RequestId, StatusCode, Note and Documents children are read relative to this
            // element.
            var request = xDoc.XPathSelectElement("/s:Envelope/s:Body/a:StatusMessage", asurManager);

            await ProcessRequest(msg, request, messageId, fromOrgCode, toOrgCode);
        }

        /// <summary>
        /// Applies one provider status to its async request. The AsurMessage row type depends on
        /// StatusCode: Middle for in-progress codes, Final for terminal ones. Failure codes record
        /// an error. Success forwards the returned document to the outbound exchange. The finally
        /// block then stores and queues an OutAck even when the try block throws, and the exception
        /// still propagates to ProcessRequestSync, which answers 500.
        /// </summary>
        private async Task ProcessRequest(ServiceRequest msg, XElement request, Guid messageId, string fromOrgCode, string toOrgCode)
        {

            // The org codes are checked before any database work, so an empty code produces
            // neither a status row nor an acknowledgement.
            if (string.IsNullOrEmpty(fromOrgCode))
            {
                throw new ArgumentException($"{nameof(fromOrgCode)} не задан", fromOrgCode);
            }

            if (string.IsNullOrEmpty(toOrgCode))
            {
                throw new ArgumentException($"{nameof(toOrgCode)} не задан", toOrgCode);
            }

            var asurManager = new XmlNamespaceManager(new NameTable());
            asurManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            asurManager.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");

            // RequestId is the task's RequestId that was sent out in the SendTask body, and it is
            // used to find the owning async request.
            var requestId = request.XPathSelectElement("a:RequestId", asurManager)?.Value;
            if (requestId == null)
            {
                throw new ArgumentException("RequestId не указан");
            }

            // Lookup is by the RequestId value rather than the internal id, which is passed as
            // null.
            var asyncRequest = _dal.GetAsyncRequest(null, requestId);
            if (asyncRequest == null)
            {
                throw new ArgumentException($"Запрос с RequestId {requestId} не найден");
            }

            msg.AsyncRequestId = asyncRequest.ID;
            msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
            msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

            // Holds the id of the status row, if one was stored, so the acknowledgement built in
            // finally can point at it through RelatesTo. It stays null when StatusCode is missing
            // or not an integer.
            long? asurMessageId = null;
            try
            {

                // A missing or non-integer StatusCode throws before any status row is written. The
                // finally block still sends an acknowledgement with RelatesTo null.
                var statusString = request.XPathSelectElement("a:StatusCode", asurManager)?.Value;
                if (statusString == null || !int.TryParse(statusString, out var statusCode))
                {
                    throw new ArgumentException("Не указан StatusCode");
                }

                var asurMessage = new Entity.AsurMessage
                {
                    AsyncRequestID = asyncRequest.ID,
                    MessageID = msg.RequestId.ToLowerInvariant(),
                    OuterMessageID = messageId.ToString().ToLowerInvariant(),
                    StatusCode = statusCode,
                };

                // Each branch stores the status row before anything that might throw, so the
                // acknowledgement can always reference it. Unknown codes are stored too, then
                // rejected.
                switch (statusCode)
                {
                    //Новый
                    case 1000:
                    //В обработке
                    case 1003:
                    //Ожидание внешнего процесса
                    case 1007:
                        // For in-progress codes an optional Note may carry the provider's own
                        // identifier for the request.
                        var note = request.XPathSelectElement("a:Note", asurManager)?.Value;
                        if (note != null)
                        {
                            // Matches 32 hex digits, case-insensitive, with optional hyphens at
                            // GUID group boundaries, and takes only the first match. A note of
                            // "ref 1234abcd1234abcd1234abcd1234abcd" yields that 32-character
                            // value as ProviderID.
                            var m = Regex.Match(note,
                                @"[0-9A-F]{8}[-]?([0-9A-F]{4}[-]?){3}[0-9A-F]{12}",
                                RegexOptions.IgnoreCase);
                            if (m.Success)
                            {
                                asurMessage.ProviderID = m.Value;
                            }
                        }

                        asurMessage.AsurMessageTypeID = (byte)AsurMessageType.Middle;
                        // Each in-progress status adds a new Middle row. Repeated statuses for one
                        // request accumulate rather than overwrite.
                        asurMessageId = _dal.AddAsurMessage(asurMessage);
                        break;

                    //запрос отменен/аннулирован
                    case 1001:
                    // отказано в предоставлении услуги.
                    case 1002:
                    //запрос не пригоден
                    case 1005:
                    //превышен срок исполнения
                    case 1006:
                    //внутренняя ошибка
                    case 1008:
                    //отказано в предоставлении сведений
                    case 1009:
                        // Terminal failure codes store a Final row and then set the async
                        // request's error text from Note. A missing Note gives a fixed placeholder
                        // text.
                        asurMessage.AsurMessageTypeID = (byte)AsurMessageType.Final;
                        asurMessageId = _dal.AddAsurMessage(asurMessage);
                        var note1 = request.XPathSelectElement("a:Note", asurManager);
                        // AddError overwrites any earlier error text on the async request.
                        AddError(asyncRequest, note1?.Value ?? "Нет описания ошибки");
                        break;
                    //исполнен успешно
                    case 1004:
                        // The Final row is stored before the document check, so a success status
                        // with no document still leaves a Final row and an error text, then
                        // throws.
                        asurMessage.AsurMessageTypeID = (byte)AsurMessageType.Final;
                        asurMessageId = _dal.AddAsurMessage(asurMessage);

                        // Only the first Documents/ServiceDocument element is taken.
                        var reply = request.XPathSelectElement("a:Documents/a:ServiceDocument", asurManager);
                        if (reply == null)
                        {
                            AddError(asyncRequest, "Провайдер не вернул финального документа");
                            throw new ArgumentException("Провайдер не вернул финального документа");
                        }

                        // Only the ServiceDocument element's XML is published as content. The full
                        // provider message travels alongside in FullSoapMessage.
                        var sendTaskContent = reply.ToString();
                        // Published as the original requester. RequestId and UserID come from the
                        // async request, not from the inbound callback, so the outbound consumer
                        // can correlate the document with the initial request.
                        var sendTaskMsg = new ServiceRequest
                        {
                            FullSoapMessage = msg.FullSoapMessage,
                            AsyncRequestId = msg.AsyncRequestId,
                            Content = sendTaskContent,
                            RequestId = asyncRequest.MessageID.ToString(),
                            RequestType = "publishDoc",
                            UserId = (int)asyncRequest.UserID,
                            LogContext = msg.LogContext
                        };
                        await PublishToOutbound(sendTaskMsg);
                        break;

                    // Stores the unknown status for traceability and then throws, which still
                    // sends an acknowledgement and answers the provider with 500.
                    default:
                        asurMessageId = _dal.AddAsurMessage(asurMessage);
                        throw new ArgumentException($"Неизвестный StatusCode ({statusCode})");
                }
            }
            finally
            {
                // Every status call is acknowledged with a fresh MessageId, whether processing
                // succeeded or threw.
                var ackMessageId = Guid.NewGuid();
                // StatusCode 0 is always stored and sent here, even when the try block failed.
                // RelatesTo points at the stored status row, or is null if none was stored.
                var acknowledgement = new Entity.AsurMessage
                {
                    AsyncRequestID = asyncRequest.ID,
                    MessageID = msg.RequestId.ToLowerInvariant(),
                    OuterMessageID = ackMessageId.ToString().ToLowerInvariant(),
                    AsurMessageTypeID = (byte)AsurMessageType.OutAck,
                    RelatesTo = asurMessageId,
                    StatusCode = 0 //queued to be processed by outer service
                };
                _dal.AddAsurMessage(acknowledgement);

                // From and To are swapped so the acknowledgement goes back to the sender.
                // RelatesTo carries the provider's MessageId, which is how the provider links it
                // to its status message. The body is an ErrorMessage with code 0.
                var wrapped = WrapAsurMessage(ackMessageId,
                    asyncRequest.ServiceNumber, toOrgCode, fromOrgCode, messageId.ToString(),
                    Acknowlegement(acknowledgement.StatusCode.Value));
                // Uses the same SignAndSend shape as "sendTask", with the Acknowledgement SOAP
                // action, so ProcessRequestAsync signs and sends it.
                var signedMessage = new XDocument(new XElement(
                    "SignAndSend",
                    new XElement(
                        "SOAPAction",
                        $"http://asguf.mos.ru/rkis_gu/coordinate/v5/Acknowledgement"),
                    new XElement(
                        "Data",
                        wrapped.Root)));


                // No AsyncRequestId is set on this command, unlike the sendTask follow-up. The
                // Header field repeats the SOAP action.
                var signAndSendMsg = new ServiceRequest
                {
                    RequestId = msg.RequestId,
                    Content = signedMessage.ToString(),
                    UserId = msg.UserId,
                    UserName = msg.UserName,
                    RequestType = "signAndSend",
                    Header = "http://asguf.mos.ru/rkis_gu/coordinate/v5/Acknowledgement",
                    LogContext = msg.LogContext
                };

                await PublishToProcess(signAndSendMsg);
            }
        }

        /// <summary>
        /// Sets the error text on the given async request and persists the whole entity through
        /// UpdateAsyncRequest.
        /// </summary>
        private void AddError(Entity.AsyncRequest asurRequest, string errorText)
        {
            asurRequest.ErrorText = errorText;
            _dal.UpdateAsyncRequest(asurRequest);
        }

        /// <summary>
        /// Returns the ServiceHeader ToOrgCode text, or null when the element is absent. Text that
        /// is not well-formed XML throws from the parse.
        /// </summary>
        public static string GetToOrgCode(string message)
        {
            var xDoc = XDocument.Parse(message);

            var asurManager = new XmlNamespaceManager(new NameTable());
            asurManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            asurManager.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");

            var toOrgCode = xDoc
                .XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:ToOrgCode", asurManager)?.Value;

            return toOrgCode;
        }

        /// <summary>
        /// Builds the coordination-namespace ErrorMessage/Error/ErrorCode element that an
        /// acknowledgement body carries. The integer is written as its decimal text, so 0 becomes
        /// "0".
        /// </summary>
        public static XElement Acknowlegement(int errorCode)
        {

            const string coordinateNamespace = "http://asguf.mos.ru/rkis_gu/coordinate/v5/";
            XNamespace coordinate = coordinateNamespace;

            // The explicit default xmlns attribute equals the element's own namespace, so the
            // element serializes without a prefix wherever it is embedded.
            return new XElement(
                coordinate + "ErrorMessage",
                new XAttribute("xmlns", coordinate),
                new XElement(
                    coordinate + "Error",
                    new XElement(
                        coordinate + "ErrorCode",
                        errorCode))
            );
        }


        /// <summary>
        /// Builds an unsigned SOAP envelope. The header holds routing fields and a Security block
        /// prepared for the signer. Body gets u:Id "_1" and ServiceHeader gets u:Id "_2", the ids
        /// passed to SignXml. Any namespaces the body needs must already be on the body element.
        /// </summary>
        public static XDocument WrapAsurMessage(Guid messageId, string serviceNumber, string fromOrgCode, string toOrgCode, string relatesTo, XElement body)
        {

            const string soapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace soap = soapNamespace;

            const string xmlSchemaNamespace = "http://www.w3.org/2001/XMLSchema";
            XNamespace xsd = xmlSchemaNamespace;

            const string xmlSchemaInstanceNamespace = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace xsi = xmlSchemaInstanceNamespace;

            const string oasisUtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
            XNamespace oasisUtility = oasisUtilityNamespace;

            const string oasisSecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
            XNamespace oasisSecurity = oasisSecurityNamespace;

            const string coordinateNamespace = "http://asguf.mos.ru/rkis_gu/coordinate/v5/";
            XNamespace coordinate = coordinateNamespace;

            const string signatureNamespace = "http://www.w3.org/2000/09/xmldsig#";
            XNamespace signature = signatureNamespace;

            const string X509TokenProfileNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

            const string Base64BinaryEncodingType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

            // The BinarySecurityToken is left empty. Its u:Id must equal the URI in
            // KeyInfo/SecurityTokenReference/Reference minus the leading "#", so change both
            // together. Element order in ServiceHeader is fixed, and RelatesTo is omitted entirely
            // when relatesTo is null because LINQ to XML skips null content. RequestDateTime is
            // local time written in xsd dateTime form.
            var toSign = new XDocument(
                new XElement(soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "s", soap.ToString()),
                    new XAttribute(XNamespace.Xmlns + "u", oasisUtility.ToString()),
                    new XElement(soap + "Header",
                        new XElement(coordinate + "ServiceHeader",
                            new XAttribute(oasisUtility + "Id", "_2"),
                            new XAttribute("xmlns", coordinate.ToString()),
                            new XAttribute(XNamespace.Xmlns + "xsd", xsd.ToString()),
                            new XAttribute(XNamespace.Xmlns + "xsi", xsi.ToString()),
                            new XElement(coordinate + "FromOrgCode", fromOrgCode),
                            new XElement(coordinate + "ToOrgCode", toOrgCode),
                            new XElement(coordinate + "MessageId", messageId),
                            relatesTo == null ? null : new XElement(coordinate + "RelatesTo", relatesTo),
                            new XElement(coordinate + "ServiceNumber", serviceNumber),
                            new XElement(coordinate + "RequestDateTime", DateTime.Now)),
                        new XElement(oasisSecurity + "Security",
                            new XAttribute(soap + "actor", "RSMEVAUTH"),
                            new XAttribute("xmlns", oasisSecurity.ToString()),
                            new XElement(oasisSecurity + "BinarySecurityToken",
                                new XAttribute("EncodingType", Base64BinaryEncodingType),
                                new XAttribute("ValueType", X509TokenProfileNamespace),
                                new XAttribute(oasisUtility + "Id", "uuid-d8113b4b-cfee-46ae-ba44-ea97a362d5a1-100"),
                                new XAttribute(XNamespace.Xmlns + "o", oasisSecurity.ToString())),
                            new XElement(signature + "Signature",
                                new XAttribute("xmlns", signature.ToString()),
                                new XElement(signature + "KeyInfo",
                                    new XElement(oasisSecurity + "SecurityTokenReference",
                                        new XAttribute(XNamespace.Xmlns + "o", oasisSecurity.ToString()),
                                        new XElement(oasisSecurity + "Reference",
                                            new XAttribute("URI", "#uuid-d8113b4b-cfee-46ae-ba44-ea97a362d5a1-100"),
                                            new XAttribute("ValueType", X509TokenProfileNamespace))))))),
                    new XElement(soap + "Body",
                        new XAttribute(oasisUtility + "Id", "_1"),
                        new XAttribute(XNamespace.Xmlns + "xsd", xsd.ToString()),
                        new XAttribute(XNamespace.Xmlns + "xsi", xsi.ToString()),
                        body)));

            // The XDocument is returned without an XML declaration. Callers insert its Root
            // element into SignAndSend/Data.
            return toSign;
        }
    }
}
