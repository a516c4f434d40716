/*
 * Bridges a synchronous SOAP API to an asynchronous external exchange for SNILS validation.
 * ProcessRequestSync authenticates the caller and handles three commands. requestDocAsync builds a
 * SendTask message, records an AsyncRequest row and publishes the task outbound. getDoc reports
 * the request's state or returns the stored result. confirm dequeues the delivered document.
 * ProcessRequestAsync handles replies arriving on the listened exchange: it matches each one to
 * its AsyncRequest, stores the SnilsValidationResponse, creates a Document, links it to the
 * request and enqueues it for the user, which is what getDoc later reads. GetResponseContent turns
 * every ServiceResponse into a SOAP body or a SOAP Fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using RawRabbit;
using Microsoft.Extensions.Logging;
using Dal.PostgreSQL;
using System.Xml.Schema;
using System.Text.RegularExpressions;
using RawRabbit.Context;
using Dal.PostgreSQL.Entity;
using SelroTia.Exceptions;

namespace SelroTia.Services.U_SNILS_370
{
    public class U_SNILS_370: ServiceBase
    {
        protected override IEnumerable<string> ListenToExchanges
        {
            get
            {
                // Replies are consumed from this single exchange and handled by
                // ProcessRequestAsync.
                return new[] { "ASUR_In_001.outbound" };
            }
        }

        public override string Name
        {
            get
            {
                return "U_SNILS_370";
            }
        }

        /// <summary>
        /// Supplies the organisation, system and service-type codes and the responsible and
        /// department data used when building and checking service numbers.
        /// </summary>
        private ServiceConfig<U_SNILS_370, U_SNILS_370Config> _config;

        private XNamespace _envelope = "http://schemas.xmlsoap.org/soap/envelope/";
        private XNamespace _notification = "http://issk.ugd.mos.ru/ISSK/Confirmation/v1.0";
        private XNamespace _snilsValidaton = "http://kvs.pfr.com/snils-validation/1.0.1";
        private XNamespace _tns = "http://bus.ugd.mos.ru/U_SNILS_370/v1.0";
        private XNamespace _asurV5 = "http://asguf.mos.ru/rkis_gu/coordinate/v5/";
        private XNamespace _xsi = "http://www.w3.org/2001/XMLSchema-instance";

        public U_SNILS_370(IBusClient bus, IDal dal, ILoggerFactory loggerFactory, Storage.Mongo.StorageMongo storage,
            ServiceXmlUrlResolver<U_SNILS_370> xmlResolver, ServiceConfig<U_SNILS_370, U_SNILS_370Config> config) : base(bus, dal, loggerFactory, storage, xmlResolver)
        {
            // The config is dereferenced on every request, so a missing one is rejected at
            // construction time rather than on first use.
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            _config = config;
        }

        public override string SupplierServiceName
        {
            get
            {
                // Any caller that reads this property gets NotSupportedException.
                throw new NotSupportedException();
            }
        }



        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                // The reply is tied to its request by msg.AsyncRequestId. If no row is found, the
                // exception is caught below and turned into a 500 FAIL response.
                var asyncRequest = _dal.GetAsyncRequest(msg.AsyncRequestId, null, null);

                if (asyncRequest == null)
                {
                    throw new ArgumentException($"AsyncRequest with MessageID {msg.RequestId} not found");
                }

                // A row owned by another service gets an empty InvalidRequest, not a system event.
                if (asyncRequest.ServiceId != this.Id)
                {
                    return ServiceResponse.InvalidRequest.AsEmptyResponse();
                }

                msg.LogContext["service_id"] = Name;

                if (msg.RequestType != "publishDoc")
                {
                    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
                        .WithDescription("Неизвестная команда");
                }

                var fullSoapXml = XElement.Parse(msg.FullSoapMessage);

                // Every step of the header path is null-conditional, so a missing Header,
                // ServiceHeader or ServiceNumber all end in the same response below.
                string serviceNumber = fullSoapXml.Element(_envelope + "Header")?.Element(_asurV5 + "ServiceHeader")?.Element(_asurV5 + "ServiceNumber")?.Value;
                if (serviceNumber == null)
                {
                    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithDescription("ServiceNumber не указан").AsSystemEvent();
                }
                // The number must be four, seven, six and six digits joined by hyphens, then a
                // slash and two digits, then optionally a slash and more digits. For example,
                // 1111-2222222-333333-000000/24/7 matches, and group 1 captures 333333.
                var match = Regex.Match(serviceNumber, @"^\d{4}-\d{7}-(\d{6})-\d{6}/\d{2}(|/\d{1,})$");
                if (!match.Success)
                {
                    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithDescription("ServiceNumber в неправильном формате").AsSystemEvent();
                }

                // The captured six-digit group must equal the configured ServiceTypeCode. This is
                // the same code that requestDocAsync puts in the third position of the numbers it
                // generates.
                if (match.Groups[1].Value != _config.Custom.ServiceTypeCode)
                {
                    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithDescription("ServiceTypeCode не соответсвует коду документа О соответствии фамильно-именной группы, даты рождения, пола и СНИЛС").AsSystemEvent();
                }

                // UserId is needed further down for the document owner and the queue entry.
                if (msg.UserId == null)
                {
                    return ServiceResponse.Unauthorized.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
                           .WithDescription("Для документа не задан UserID").AsSystemEvent();
                }
                var requestElement = XElement.Parse(msg.Content);

                // SingleOrDefault throws InvalidOperationException if more than one
                // SnilsValidationResponse is present, and that ends in the catch below. Zero
                // matches give null, and the explicit exception that follows.
                var info = requestElement.Descendants(_snilsValidaton + "SnilsValidationResponse").SingleOrDefault()?.ToString();

                if (info == null)
                {
                    throw new ArgumentException("ASUR response doesn't contain SnilsValidationResponse node");
                }

                msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
                msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

                // The reply's RequestId serves as the document's confirm ID. A second delivery
                // with the same ID throws here, before anything is stored, so no duplicate
                // document is created.
                if (_dal.GetDocument(null, msg.RequestId) != null)
                {
                    throw new ArgumentException($"Документ с confirmUid {msg.RequestId} уже добавлен");
                }

                // The steps must run in this order. Content is saved under a fresh storage key
                // before the Document row that references it is added. The AsyncRequest then gets
                // the new DocumentID, which is what lets getDoc move from DocumentProcessing to
                // returning the document. Enqueuing comes last so the document is only visible
                // once everything else is in place.
                var newStorageId = Guid.NewGuid();

                await SaveContent(newStorageId, info);
                msg.DocumentId = _dal.AddDocument(msg.RequestId, new Document { ServiceID = this.Id, StorageId = newStorageId, cUserID = (short)msg.UserId.Value });

                asyncRequest.DocumentID = msg.DocumentId;
                _dal.UpdateAsyncRequest(asyncRequest);
                _dal.EnqueueDocument(msg.DocumentId, (int)this.Id, msg.UserId);

                return ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
            }
            catch (Exception ex)
            {
                // Every failure, including the explicit ArgumentExceptions above, is logged with
                // the request's log context and reported as a FAIL system event with HTTP 500.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} async exception");
                }

                return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithDescription($"FAIL:{ex.Message}").WithHttpCode(500).AsSystemEvent();
            }
        }

        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                // Credentials are checked against this service's ID using the hash from
                // Common.Hasher.GetMD5, so a valid login for another service still gets
                // Unauthorized.
                var user = _dal.AuthorizeByLoginAndPasswordHash((int)this.Id, msg.UserName, Common.Hasher.GetMD5(msg.Password));

                if (user == null)
                {
                    return ServiceResponse.Unauthorized
                        .WithDescription($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {this.Id}");
                }

                // The authenticated user replaces whatever identity the message carried. All later
                // branches and the outbound message use this ID and name.
                msg.UserId = (int)user.ID;
                msg.UserName = user.Name;
                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;


                if (msg.RequestType != "requestDocAsync" && msg.RequestType != "getDoc"
                    && msg.RequestType != "confirm")
                {
                    return ServiceResponse.InvalidRequest.WithLogContext(msg.LogContext).WithRequestId(msg.RequestId)
                        .WithDescription("Неизвестная команда");
                }

                // The content is validated against the XSD selected by request type before any
                // element is read from it.
                ValidateXsdForService(msg.Content, msg.RequestType, XmlSeverityType.Warning);

                XElement element = XElement.Parse(msg.Content);

                AsyncRequest asyncRequest;

                switch (msg.RequestType)
                {
                    case "requestDocAsync":
                        if (msg.UserId == null)
                        {
                            throw new ArgumentException("UserId не задан");
                        }

                        // A fresh sequence value is generated per combination of from-org, to-org
                        // and system code. It becomes the last segment of the service number.
                        long requestNumber = _dal.GenerateAsurServiceNumberForService(
                            _config.Custom.FromOrgCode, _config.Custom.ToOrgCode, _config.Custom.SystemCode);
                        // With FromOrgCode 1111, SystemCode 2222222, ServiceTypeCode 333333 and
                        // sequence 42, the result is 1111-2222222-333333-000000/yy/42, where yy is
                        // the two-digit UTC year. When the codes have those lengths, the number
                        // fits the pattern that ProcessRequestAsync checks.
                        string serviceNumber = $"{_config.Custom.FromOrgCode}-{_config.Custom.SystemCode}-{_config.Custom.ServiceTypeCode}" +
                                               $"-000000/{DateTime.UtcNow:yy}/{requestNumber}";

                        // This GUID becomes the task's RequestId toward the external system and is
                        // stored as the row's OuterRequestID.
                        var requestId = Guid.NewGuid().ToString();
                        // Each child of the client request is copied under an unqualified
                        // ServiceProperties element by local name and text value only. For
                        // example, a tns-prefixed snils element with text 123 becomes a plain
                        // snils element with text 123. A child with its own children is reduced to
                        // their concatenated text. When IsTestMessage is false, the null argument
                        // adds nothing, and no testmsg element appears.
                        var content = new XElement("SendTask",
                            new XElement("FromOrgCode", _config.Custom.FromOrgCode),
                            new XElement("ToOrgCode", _config.Custom.ToOrgCode),
                            new XElement("Data",
                                new XElement(_asurV5 + "TaskMessage",
                                    new XAttribute("xmlns", _asurV5),
                                    new XElement(_asurV5 + "Task",
                                        new XElement(_asurV5 + "RequestId", requestId),
                                        new XElement(_asurV5 + "Code", _config.Custom.ServiceTypeCode),
                                        new XElement(_asurV5 + "ValidityPeriod", new XAttribute(_xsi + "nil", "true")),
                                        new XElement(_asurV5 + "Responsible",
                                            new XElement(_asurV5 + "LastName", _config.Custom.ResponsibleLastName),

                                            new XElement(_asurV5 + "FirstName", _config.Custom.ResponsibleFirstName),
                                            new XElement(_asurV5 + "MiddleName", _config.Custom.ResponsibleMiddleName),
                                            new XElement(_asurV5 + "JobTitle", _config.Custom.ResponsibleJobTitle),
                                            new XElement(_asurV5 + "Phone", _config.Custom.ResponsiblePhone),
                                            new XElement(_asurV5 + "Email", _config.Custom.ResponsibleEmail)),
                                        new XElement(_asurV5 + "Department",
                                            new XElement(_asurV5 + "Name", _config.Custom.DepartmentName),
                                            new XElement(_asurV5 + "Inn", _config.Custom.DepartmentInn),
                                            new XElement(_asurV5 + "Ogrn", _config.Custom.DepartmentOgrn),
                                            new XElement(_asurV5 + "RegDate", new XAttribute(_xsi + "nil", "true"))),
                                        new XElement(_asurV5 + "ServiceNumber", serviceNumber)),
                                    new XElement(_asurV5 + "Data",
                                        new XElement(_asurV5 + "DocumentTypeCode", "2040"),
                                        new XElement(_asurV5 + "Parameter",
                                            new XElement("ServiceProperties",
                                                new XAttribute("xmlns", ""),
                                                element.Elements().Select(e => new XElement(e.Name.LocalName, e.Value)),
                                                _config.Custom.IsTestMessage ? new XElement("testmsg") : null)),
                                        new XElement(_asurV5 + "IncludeXmlView", "true"),
                                        new XElement(_asurV5 + "IncludeBinaryView", "false")))));
                        // Guid.Parse throws FormatException if the incoming RequestId is not a
                        // GUID, and that ends in the generic catch below.
                        asyncRequest = new AsyncRequest
                        {
                            ServiceId = this.Id,
                            MessageID = Guid.Parse(msg.RequestId),
                            UserID = (short)msg.UserId.Value,
                            OuterRequestID = requestId.ToLowerInvariant(),
                            ServiceNumber = serviceNumber
                        };
                        // The row must be saved before publishing, because the new ID travels on
                        // the outbound message as AsyncRequestId.
                        asyncRequest.ID = _dal.AddAsyncRequest(asyncRequest);

                        msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
                        msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

                        var newMessage = new ServiceRequest
                        {
                            RequestId = msg.RequestId,
                            AsyncRequestId = asyncRequest.ID,
                            Content = content.ToString(),
                            UserId = (int)user.ID,
                            UserName = user.Name,
                            RequestType = "sendTask",
                            LogContext = msg.LogContext
                        };
                        // The call returns Ok as soon as the task is published. The actual result
                        // arrives later through ProcessRequestAsync and must be fetched with
                        // getDoc.
                        await PublishToOutbound(newMessage);
                        return ServiceResponse.Ok.AsSystemEvent().WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                    case "getDoc":
                        // The requestID element must be present, or Value throws and the generic
                        // catch returns a 500 FAIL.
                        var getDocRequestId = element.Element(_tns + "requestID").Value;
                        asyncRequest = _dal.GetAsyncRequest(null, null, getDocRequestId);
                        if (asyncRequest == null)
                        {
                            return ServiceResponse.InvalidRequest.WithDescription("Неверный requestID полученного сообщения").WithRequestId(getDocRequestId).WithHttpCode(500).AsSystemEvent();
                        }
                        msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
                        msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

                        // With no linked document there are two possible answers, both sent with
                        // HTTP 200. If the external side recorded an error, the response is a FAIL
                        // carrying that text; otherwise it is DocumentProcessing, telling the
                        // client to poll again.
                        if (asyncRequest.DocumentID == null)
                        {
                            if (asyncRequest.ErrorText != null)
                            {
                                return ServiceResponse.InvalidRequest.WithHttpCode(200).WithRequestId(getDocRequestId).WithDescription($"FAIL: Ошибка при обработке сообщения внешним провайдером ({asyncRequest.ErrorText})").AsSystemEvent();
                            }
                            return ServiceResponse.DocumentProcessing.WithHttpCode(200).WithRequestId(getDocRequestId).AsSystemEvent();
                        }

                        // The document is only looked up for this user and service, so a document
                        // belonging to someone else reads as missing.
                        var document = _dal.PeekDocument((int)user.ID, this.Id, asyncRequest.DocumentID,
                            true);
                        if (document == null)
                        {
                            throw new DocumentNotFoundInQueueException(user.ID);
                        }
                        var documentContent = await GetContent(document.StorageId);
                        if (documentContent == null)
                        {
                            throw new DocumentNotFoundInStorageException(user.ID, document.StorageId);
                        }
                        // The stored content is the serialized SnilsValidationResponse saved by
                        // ProcessRequestAsync. It is parsed back so it nests as XML inside docOut,
                        // with the document's ConfirmUID as requestID.
                        return ServiceResponse.Ok.WithRequestId(getDocRequestId)
                            .WithContent(new XElement(_tns + "docOut",
                                new XElement(_tns + "requestID", document.ConfirmUID),
                                new XElement(_tns + "documentDate", document.cDateTime),
                                new XElement(_tns + "document", XElement.Parse(documentContent))).ToString());

                    case "confirm":
                    default:
                        var confirmRequestId = element.Element(_tns + "requestID").Value;
                        // Dequeuing is scoped to this user and service. A requestID with no
                        // matching queued document returns null.
                        var confirmedDocumentId = _dal.DequeueDocument((int)user.ID, this.Id, confirmRequestId);
                        if (confirmedDocumentId == null)
                        {
                            return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
                                .WithDescription("Неверный requestID полученного сообщения");
                        }
                        return ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithDescription("Подтверждение получения зафиксировано").AsSystemEvent();
                }

            }
            catch (DocumentNotFoundException ex)
            {
                // Missing-document failures are logged as warnings rather than errors. They are
                // reported as DocumentNotFound with HTTP 500.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogWarning(EventId, ex, ex.Message);
                }
                return ServiceResponse.DocumentNotFound.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext).WithHttpCode(500).WithDescription("Документ не найден").AsSystemEvent();
            }
            catch (Exception ex)
            {
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} sync exception");
                }
                return ServiceResponse.InvalidRequest.WithLogContext(msg.LogContext).WithRequestId(msg.RequestId).WithDescription($"FAIL:{ex.Message}").WithHttpCode(500).AsSystemEvent();
            }
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            // Responses that carry content, such as the docOut result of getDoc, are wrapped in
            // SOAP unchanged.
            if (serviceResponse.Content != null)
            {
                return Common.Soap.WrapIntoSoap(null, XElement.Parse(serviceResponse.Content));
            }

            var notificationContent = new XElement(_notification + "systemEventNotification",
                new XAttribute(XNamespace.Xmlns + "notif", _notification),
                new XElement(_notification + "requestID", serviceResponse.RequestId),
                new XElement(_notification + "resultCode", serviceResponse.ResultCode),
                new XElement(_notification + "resultDescription", serviceResponse.ResultDescription));

            XElement content = notificationContent;
            // Only code 000 is sent as a plain notification. Any other code, such as 002, is
            // placed in the detail element of a SOAP Fault with faultcode Server and the
            // description as faultstring.
            if (serviceResponse.ResultCode != "000")
            {
                content = new XElement(_envelope + "Fault",
                    new XElement("faultcode", "Server"),
                    new XElement("faultstring", serviceResponse.ResultDescription),
                    new XElement("detail", notificationContent));
            }
            return Common.Soap.WrapIntoSoap(null, content);
        }
    }
}
