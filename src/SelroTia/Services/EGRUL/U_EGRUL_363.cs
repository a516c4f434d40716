/*
 * Runs an EGRUL request service over ASUR in two directions. Synchronous SOAP calls are authorized
 * by login and MD5 password hash, checked against the schema, then dispatched: requestDocAsync
 * records an AsyncRequest and publishes a sendTask carrying a TaskMessage, getDoc reports whether
 * the linked document is ready, failed or still processing, and confirm dequeues it. publishDoc
 * messages handled by ProcessRequestAsync are checked by their SOAP ServiceNumber, then stored,
 * linked to the matching AsyncRequest and queued for its user, which is what getDoc later reads.
 * GetResponseContent turns each ServiceResponse into a SOAP body: plain content, a confirmation
 * notification, or a Fault.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Common;
using SelroTia.Exceptions;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.ASUR;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using Microsoft.Extensions.Caching.Memory;

namespace SelroTia.Services.EGRUL
{
    /// <summary>
    /// ServiceBase subclass with two entry points: ProcessRequestSync for callers and
    /// ProcessRequestAsync for inbound documents. Both share the database through _dal and share
    /// the EgrulConfig settings.
    /// </summary>
    public class U_EGRUL_363 : ServiceBase
    {
        private readonly IMemoryCache _configCache;
        /// <summary>
        /// The Custom part supplies the org and system codes, the ServiceTypeCode, the
        /// responsible-person and department details and the test flag. These are used to build
        /// service numbers and outgoing TaskMessages, and to check incoming ServiceNumbers.
        /// </summary>
        public readonly ServiceConfig<U_EGRUL_363, EgrulConfig> EgrulConfig;

        public override string Name => "U_EGRUL_363";
        public override string SupplierServiceName => "U_EGRUL_363";

        /// <summary>
        /// A single exchange name is listed, the outbound side of ASUR_In_001.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges => new[] { "ASUR_In_001.outbound" };

        public U_EGRUL_363(IBusClient bus,  IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_EGRUL_363> xmlResolver, ServiceConfig<U_EGRUL_363, EgrulConfig> serviceConfig)
            :base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
            EgrulConfig = serviceConfig;
        }

        /// <summary>
        /// Обрабатывает документы, приходящие в rabbit из ASUR
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {

                // Set first so that the log scopes in both catch blocks carry the service id, even
                // when the request fails early.
                msg.LogContext["service_id"] = Name;

                switch (msg.RequestType)
                {
                    case "publishDoc":                      

                        // The record is looked up by AsyncRequestId. A missing record throws, and
                        // the general catch turns that into an InvalidRequest with HTTP 500.
                        var asyncRequest = _dal.GetAsyncRequest(msg.AsyncRequestId, null, null);
                        if (asyncRequest == null)
                            throw new ArgumentException(
                                $"AsurRequest with MessageID {msg.RequestId} not found");

                        // An async request owned by another service is rejected with a bare
                        // InvalidRequest that carries no request id or description.
                        if (asyncRequest.ServiceId != Id)
                            return ServiceResponse.InvalidRequest.AsEmptyResponse();

                        // The prefixes are bound only so the XPath below can resolve the SOAP
                        // envelope and the v5 ServiceHeader. The header is read from
                        // FullSoapMessage, not from Content.
                        var resolver = new XmlNamespaceManager(new NameTable());
                        resolver.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                        resolver.AddNamespace("a", "http://asguf.mos.ru/rkis_gu/coordinate/v5/");
                        var xdoc = XDocument.Parse(msg.FullSoapMessage);
                        var xServiceNumber = xdoc.XPathSelectElement("/s:Envelope/s:Header/a:ServiceHeader/a:ServiceNumber", resolver);

                        if (xServiceNumber == null)
                            return ServiceResponse.InvalidRequest
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .WithDescription("ServiceNumber не указан")
                                .AsSystemEvent();

                        // Groups are four digits, seven digits, six digits (captured), then six
                        // digits, a slash and two digits, with an optional trailing slash and
                        // digits. For example, "1111-2222222-333333-444444/55/6" matches and group
                        // 1 is "333333". GetServiceNumber produces this shape when the configured
                        // codes have 4, 7 and 6 digits.
                        var rServiceNumber = Regex.Match(xServiceNumber.Value, @"^\d{4}-\d{7}-(\d{6})-\d{6}/\d{2}(|/\d{1,})$");
                        if (!rServiceNumber.Success)
                            return ServiceResponse.InvalidRequest
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .WithDescription("ServiceNumber в неправильном формате")
                                .AsSystemEvent();

                        // The captured third segment must equal the configured ServiceTypeCode.
                        // Otherwise the document is treated as belonging to another service type.
                        if (rServiceNumber.Groups[1].Value != EgrulConfig.Custom.ServiceTypeCode)
                            return ServiceResponse.InvalidRequest
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .WithDescription("ServiceTypeCode не соответсвует типу ЕГРЮЛ")
                                .AsSystemEvent();

                        // ProcessDoc needs the user id for the Document row and the user queue.
                        // The check is also repeated inside ProcessDoc.
                        if (!msg.UserId.HasValue)
                            return ServiceResponse.Unauthorized
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .WithDescription("Для документа не задан UserID")
                                .AsSystemEvent();

                        // A duplicate document makes ProcessDoc throw WarningException, which is
                        // handled by the first catch below.
                        await ProcessDoc(msg, asyncRequest);

                        return ServiceResponse.Ok
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext);


                    // Any request type other than publishDoc ends here.
                    default:                                                
                        return ServiceResponse.InvalidRequest
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext)
                            .WithDescription("Неизвестная команда")
                            .AsSystemEvent();
                }
            }
            catch (WarningException ex)
            {
                // Duplicates are logged at warning level instead of error, but the caller still
                // gets an InvalidRequest with HTTP 500 and the message after "FAIL:".
                using (_logger.BeginScope(msg.LogContext))
                    _logger.LogWarning(EventId, ex, $"{Name} async exception");

                return ServiceResponse.InvalidRequest
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext)
                    .WithDescription($"FAIL:{ex.Message}")
                    .WithHttpCode(500)
                    .AsSystemEvent();
            }
            catch (Exception ex)
            {
                using (_logger.BeginScope(msg.LogContext))
                    _logger.LogError(EventId, ex, $"{Name} async exception");

                return ServiceResponse.InvalidRequest
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext)
                    .WithDescription($"FAIL:{ex.Message}")
                    .WithHttpCode(500)
                    .AsSystemEvent();
            }
        }

        private async Task ProcessDoc(ServiceRequest msg, AsyncRequest asyncRequest)
        {
            // Content must be well-formed XML, otherwise parsing throws into the caller's general
            // catch.
            var doc = XDocument.Parse(msg.Content);

            // Re-serializes the top-level nodes (the root element plus any top-level comments or
            // processing instructions) and concatenates them. The XML declaration is not among the
            // nodes, so it is not part of the stored text.
            var content = doc.Nodes()?.Aggregate("", (str, node) => str + node);
            // Fresh key under which the content is saved; the Document row keeps it as StorageId
            // so GetDocOrException can load it back.
            var storageId = Guid.NewGuid();

            msg.LogContext["service_id"] = Name;
            if (!msg.UserId.HasValue)
                throw new ArgumentException("Для документа не задан UserID");

            msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
            msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

            // The duplicate check on RequestId runs before anything is saved, so a repeated
            // document stores no content and adds no rows.
            if (_dal.GetDocument(null, msg.RequestId) != null)
                throw new WarningException($"Документ с confirmId {msg.RequestId} уже добавлен");

            // Order matters here: content first, then the Document row pointing at it, then the
            // AsyncRequest link that getDoc checks, and finally the queue entry that PeekDocument
            // and DequeueDocument work on.
            await SaveContent(storageId, content);
            // AddDocument's result is written to msg.DocumentId as well as the local, because the
            // following calls read it from msg.
            var documentId = msg.DocumentId = _dal.AddDocument(msg.RequestId, new Document { ServiceID = Id, StorageId = storageId, cUserID = (short)msg.UserId });

            asyncRequest.DocumentID = msg.DocumentId;
            _dal.UpdateAsyncRequest(asyncRequest);
            _dal.EnqueueDocument(msg.DocumentId, (int)Id, msg.UserId);
        }

        /// <summary>
        /// Обрабатывает синхронные запросы (из SOAP)
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
       {
            try
            {
                // The password is MD5-hashed through Hasher and upper-cased before being passed
                // with the service Id. The lookup therefore receives the upper-case form of the
                // hash, not the password.
                var user = _dal.AuthorizeByLoginAndPasswordHash((int) Id, msg.UserName, Hasher.GetMD5(msg.Password).ToUpper());
                if (user == null)
                {             
                    // Failed authentication returns before anything else is read, without a
                    // request id, and names the login in the description.
                    return ServiceResponse.Unauthorized
                        .WithDescription($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}")
                        .AsSystemEvent();
                }
                
                // From here on, msg carries the authenticated user's id and name. AddRequest and
                // the queue calls use these values.
                msg.UserId = (int)user.ID;
                msg.UserName = user.Name;
                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;

                // Only these four types pass. "requestDoc" has no case in the switch below, so it
                // reaches the ArgumentException after the switch and comes back as a FAIL response
                // with HTTP 500.
                if (!(new[]{"requestDoc", "requestDocAsync", "getDoc", "confirm"}).Contains(msg.RequestType))
                {
                    return ServiceResponse.InvalidRequest
                        .WithRequestId(msg.RequestId)
                        .WithLogContext(msg.LogContext)
                        .WithDescription("Неизвестная команда")
                        .AsSystemEvent();
                }

                // Runs before the switch, so the content is checked against the schema for its
                // request type before any database write.
                ValidateXsdForService(msg.Content, msg.RequestType, XmlSeverityType.Warning);

                switch (msg.RequestType)
                {
                    // Only acceptance is confirmed here. The result is fetched later through
                    // getDoc once publishDoc has linked a document.
                    case "requestDocAsync":
                        await AddRequest(msg, user);

                        // возвращаем пустую сис.подтверждение, т.к. подтверждается только отправка из внешней системы в ECM
                        return ServiceResponse.Ok
                            .AsSystemEvent()
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext);

                    // The requestID element is read with XPath; if it is missing, requestId is
                    // null and is passed on as is.
                    case "getDoc":
                    {
                        var resolver = new XmlNamespaceManager(new NameTable());
                        resolver.AddNamespace("s", "http://bus.docs.example/U_EGRUL_363/v1.0");

                        var xdoc = XDocument.Parse(msg.Content);
                        // The root of a getDoc request must be getDoc in the service namespace.
                        var xRequestId = xdoc.XPathSelectElement("/s:getDoc/s:requestID", resolver);
                        var requestId = xRequestId?.Value;

                        return await GetDocOrException(msg, requestId, user);
                    }

                    case "confirm":
                    {
                        var resolver = new XmlNamespaceManager(new NameTable());
                        resolver.AddNamespace("s", "http://bus.docs.example/U_EGRUL_363/v1.0");

                        var xdoc = XDocument.Parse(msg.Content);
                        // Unlike getDoc, the confirm request's root element is confirmDoc.
                        var xRequestId = xdoc.XPathSelectElement("/s:confirmDoc/s:requestID", resolver);
                        var requestId = xRequestId?.Value;

                        // Confirm returns null when nothing was dequeued, and that is reported as
                        // a wrong requestID.
                        return (Confirm(requestId, user) != null) ?
                            ServiceResponse.Ok
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .WithDescription("Подтверждение получения зафиксировано")
                                .AsSystemEvent() :
                            ServiceResponse.InvalidRequest
                                .WithRequestId(msg.RequestId)
                                .WithLogContext(msg.LogContext)
                                .WithDescription("Неверный requestID полученного сообщения")
                                .AsSystemEvent();
                    }
                }

                // Reached only by request types that passed the whitelist but have no case, which
                // is "requestDoc".
                throw new ArgumentException();
            }
            catch (DocumentNotFoundException ex)
            {
                // This catch comes before the general handler, so a DocumentNotFoundException is
                // logged as a warning and answered with DocumentNotFound rather than FAIL.
                using (_logger.BeginScope(msg.LogContext))
                    _logger.LogWarning(EventId, ex, "Document not found");

                return ServiceResponse.DocumentNotFound
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext)
                    .WithDescription("Документ не найден")
                    .WithHttpCode(500)
                    .AsSystemEvent();
            }
            catch (Exception ex)
            {
                using (_logger.BeginScope(msg.LogContext))
                    _logger.LogError(EventId, ex, $"{Name} sync exception");

                return ServiceResponse.InvalidRequest
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext)
                    .WithDescription($"FAIL:{ex.Message}")
                    .WithHttpCode(500)
                    .AsSystemEvent();
            }
        }

        /// <summary>
        /// A null requestId throws, which becomes a FAIL response. Otherwise the queued document is
        /// dequeued for this user and service by requestId, and the nullable result decides the
        /// reply.
        /// </summary>
        private int? Confirm(string requestId, User user)
        {
            if (requestId == null)
                throw new ArgumentException("RequestId не заполнен");

            var confirmed = _dal.DequeueDocument((int)user.ID, Id, requestId);

            return confirmed;
        }

        /// <summary>
        /// Resolves getDoc in this order: an unknown request gives InvalidRequest with HTTP 500; a
        /// linked document gives Ok with its content; recorded provider error text gives
        /// InvalidRequest with HTTP 200; anything else gives DocumentProcessing. Once a DocumentID
        /// is set, ErrorText is never looked at.
        /// </summary>
        private async Task<ServiceResponse> GetDocOrException(ServiceRequest msg, string requestId, User user)
        {
            var asyncRequest = _dal.GetAsyncRequest(null, null, requestId);
            if (asyncRequest == null)
                return ServiceResponse.InvalidRequest
                    .WithRequestId(requestId)
                    .WithDescription("Неверный requestID полученного сообщения")
                    .WithHttpCode(500)
                    .AsSystemEvent();

            msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
            msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

            if (asyncRequest.DocumentID != null)
            {
                // The document is looked up in this user's queue for this service by the
                // DocumentID that ProcessDoc stored on the async request. If no entry is found,
                // the method throws.
                var document = _dal.PeekDocument((int)user.ID, Id, asyncRequest.DocumentID.Value, true);

                if (document == null)
                    throw new DocumentNotFoundInQueueException(user.ID);

                // Content is loaded from storage by the StorageId saved in ProcessDoc; a null
                // result throws.
                var documentContent = await GetContent(document.StorageId);
                if (documentContent == null)
                    throw new DocumentNotFoundInStorageException(user.ID, document.StorageId);

                // This response is not a system event, so GetResponseContent parses its Content as
                // XML and wraps it directly.
                return ServiceResponse.Ok
                    .WithRequestId(requestId)
                    .WithContent(GetDocumentResponse(document, documentContent));
            }

            if (asyncRequest.ErrorText != null)
                return ServiceResponse.InvalidRequest
                    .WithHttpCode(200)
                    .WithRequestId(requestId)
                    .WithDescription($"FAIL: Ошибка при обработке сообщения внешним провайдером ({asyncRequest.ErrorText})")
                    .AsSystemEvent();

            return ServiceResponse.DocumentProcessing
                .WithHttpCode(200)                
                .WithRequestId(requestId)
                .AsSystemEvent();
        }
        
        /// <summary>
        /// Builds the outgoing task. It extracts ogrn and inn, obtains a service number, records
        /// the AsyncRequest and then publishes a sendTask message that carries the new AsyncRequest
        /// id.
        /// </summary>
        private async Task AddRequest(ServiceRequest msg, User user)
        {
            var doc = XDocument.Parse(msg.Content);
            var resolver = new XmlNamespaceManager(new NameTable());
            resolver.AddNamespace("ns1", "http://bus.docs.example/U_EGRUL_363/v1.0");

            var xOgrn = doc.XPathSelectElement("/ns1:requestDoc/ns1:ogrn", resolver);
            var ogrn = xOgrn?.Value;
            var xInn = doc.XPathSelectElement("/ns1:requestDoc/ns1:inn", resolver);
            var inn = xInn?.Value;
            // At least one of the two is required; when both are present, both go into the
            // message.
            if (inn == null && ogrn == null)
                throw new ArgumentException("ИНН или ОГРН не заданы");

            // The numeric part comes from the database for the configured org and system codes,
            // and GetServiceNumber formats it.
            var serviceNumber = GetServiceNumber(_dal.GenerateAsurServiceNumberForService(
                EgrulConfig.Custom.FromOrgCode, 
                EgrulConfig.Custom.ToOrgCode, 
                EgrulConfig.Custom.SystemCode));

            if (!msg.UserId.HasValue)
                throw new ArgumentException("UserId не задан");

            // One GUID serves as the TaskMessage RequestId and, lower-cased, as the stored
            // OuterRequestID, so the two can be matched.
            var outerRequestId = Guid.NewGuid();
            var ogrnInnMessage = OgrnInnMessage(outerRequestId, serviceNumber, ogrn, inn);

            // Guid.Parse throws if msg.RequestId is not a GUID, and the sync catch reports that as
            // FAIL with HTTP 500.
            var asyncRequest = new AsyncRequest
            {
                ServiceId = Id,
                MessageID = Guid.Parse(msg.RequestId),
                UserID = (short)msg.UserId.Value,
                OuterRequestID = outerRequestId.ToString().ToLowerInvariant(),
                ServiceNumber = serviceNumber
            };

            // The id from AddAsyncRequest is assigned before the message is built, so the log
            // context and the outbound message can carry it.
            asyncRequest.ID = _dal.AddAsyncRequest(asyncRequest);
            msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
            msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

            // The TaskMessage goes inside SendTask/Data, next to the configured from and to org
            // codes.
            var request = new XDocument(
                new XElement("SendTask",
                    new XElement("FromOrgCode", EgrulConfig.Custom.FromOrgCode),
                    new XElement("ToOrgCode", EgrulConfig.Custom.ToOrgCode),
                    new XElement("Data", ogrnInnMessage)
                )
            );

            var cmsg = new ServiceRequest
            {
                RequestId = msg.RequestId,
                AsyncRequestId = asyncRequest.ID,
                Content = request.ToString(),
                UserId = (int)user.ID,
                UserName = user.Name,
                RequestType = "sendTask",
                LogContext = msg.LogContext
            };

            // Publishing happens only after the AsyncRequest row exists.
            await PublishToOutbound(cmsg);
        }

        /// <summary>
        /// res and ns hold the same URI. The explicit xmlns attribute makes that URI the default
        /// namespace, so the v5 elements are written without a prefix. ValidityPeriod and RegDate
        /// are sent empty as xsi:nil. ServiceProperties resets xmlns to empty, so ogrn, inn and
        /// testmsg are in no namespace. Null children (an absent ogrn or inn, or testmsg when
        /// IsTestMessage is false) are skipped by the XElement constructor.
        /// </summary>
        public XElement OgrnInnMessage(Guid requestId, string serviceNumber, string ogrn = null, string inn = null)
        {
            XNamespace res = @"http://asguf.mos.ru/rkis_gu/coordinate/v5/"; // Namespace по умолчанию для xml-запроса
            XNamespace xsi = @"http://www.w3.org/2001/XMLSchema-instance";     // Ns для указания типа NULL
            XNamespace ns = @"http://asguf.mos.ru/rkis_gu/coordinate/v5/";

            var messageClass = new XElement(
                res + "TaskMessage",                                // <ns:TaskMessage>
                ns != null ? new XAttribute("xmlns", ns) : null,    // Указание namespace
                new XElement(res + "Task",                          // <Task>
                    new XElement(res + "RequestId", requestId),     // <RequestId>
                    new XElement(res + "Code", EgrulConfig.Custom.ServiceTypeCode),    // <Code> (Код услуги)
                    new XElement(res + "ValidityPeriod", new XAttribute(xsi + "nil", "true")),
                    new XElement(res + "Responsible",               // <Responsible> - Сведения о лице, ведущем дело
                        new XElement(res + "LastName", EgrulConfig.Custom.ResponsibleLastName),  // <LastName> - Фамилия
                        new XElement(res + "FirstName", EgrulConfig.Custom.ResponsibleFirstName), // <FirstName> - Имя
                        new XElement(res + "MiddleName", EgrulConfig.Custom.ResponsibleMiddleName), // <MiddleName> - Отчество
                        new XElement(res + "JobTitle", EgrulConfig.Custom.ResponsibleJobTitle), // <JobTitle> - Должность
                        new XElement(res + "Phone", EgrulConfig.Custom.ResponsiblePhone), // <Phone> - Телефон
                        new XElement(res + "Email", EgrulConfig.Custom.ResponsibleEmail) // <Email> - E-mail
                    ),
                    new XElement(res + "Department",                // <Department> - Сведения об исполнителе
                        new XElement(res + "Name", EgrulConfig.Custom.DepartmentName),       // <Name> - Наименование
                        new XElement(res + "Inn", EgrulConfig.Custom.DepartmentInn),         // <Inn> - ИНН
                        new XElement(res + "Ogrn", EgrulConfig.Custom.DepartmentOgrn),       // <Ogrn> - ОГРН
                        new XElement(res + "RegDate", new XAttribute(xsi + "nil", "true"))
                    ),
                    new XElement(res + "ServiceNumber", serviceNumber)     // <ServiceNumber> - Номер услуги
                ),
                new XElement(res + "Data",                          // <Data>
                    new XElement(res + "DocumentTypeCode", "89004"),
                    new XElement(res + "Parameter",
                        new XElement("ServiceProperties", new XAttribute("xmlns", ""),
                            ogrn != null ? new XElement("ogrn", ogrn) : null,
                            inn != null ? new XElement("inn", inn) : null,
                            EgrulConfig.Custom.IsTestMessage ? new XElement("testmsg") : null
                        )),
                    new XElement(res + "IncludeXmlView", true),
                    new XElement(res + "IncludeBinaryView", false)
                )
            );


            return messageClass;
        }

        /// <summary>
        /// The {0:000000} hole formats the constant 0, so the fourth segment is always "000000",
        /// followed by the current two-digit year and the number. For example, codes 1111, 2222222
        /// and 333333 with number 15 give "1111-2222222-333333-000000/NN/15", where NN is the year.
        /// </summary>
        private string GetServiceNumber(long requestNumber)
        {
            return $"{EgrulConfig.Custom.FromOrgCode}-{EgrulConfig.Custom.SystemCode}-{EgrulConfig.Custom.ServiceTypeCode}-{0:000000}/{DateTime.Now:yy}/{requestNumber}";
        }

        /// <summary>
        /// The stored document is parsed and moved into the service namespace, then wrapped in
        /// docOut together with its ConfirmUID as requestID and its cDateTime as documentDate.
        /// </summary>
        private string GetDocumentResponse(Document document, string documentContent)
        {
            var ns = (XNamespace)@"http://bus.docs.example/U_EGRUL_363/v1.0";
            var xDocContent = XElement.Parse(documentContent);
            xDocContent.SetDefaultXmlNamespace(ns);

            var xDocument = new XElement(ns + "docOut",
                new XElement(ns + "requestID", document.ConfirmUID),
                new XElement(ns + "documentDate", document.cDateTime), 
                new XElement(ns + "document", xDocContent));

            return xDocument.ToString();
        }

        /// <summary>
        /// Content of a non-system response is parsed as XML, or left null when it is empty. System
        /// events become either a confirmation notification or a SOAP Fault, and every branch ends
        /// in Soap.WrapIntoSoap.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            XElement content;

            if (!serviceResponse.IsSystemEvent)
            {
                content = String.IsNullOrEmpty(serviceResponse.Content)
                    ? null
                    : XElement.Parse(serviceResponse.Content);
            }
            else
            {
                switch (serviceResponse.ResultCode)
                {
                    // Only result codes 000 and 002 are answered with a plain
                    // systemEventNotification; every other code goes to the Fault branch.
                    case "000":
                    case "002":
                        var ns = (XNamespace)@"http://bus.docs.example/000/Confirmation/v1.0";
                        content = new XElement(ns + "systemEventNotification",
                            new XAttribute(XNamespace.Xmlns + "NS1", ns),
                            new XElement(ns + "requestID", serviceResponse.RequestId),
                            new XElement(ns + "resultCode", serviceResponse.ResultCode),
                            new XElement(ns + "resultDescription", serviceResponse.ResultDescription)
                        );
                        break;
                    default:
                        var soapNs = (XNamespace)@"http://schemas.xmlsoap.org/soap/envelope/";
                        var cnfNs = (XNamespace)@"http://bus.docs.example/000/Confirmation/v1.0";
                        // The Fault carries the same notification in its detail, after an
                        // unqualified faultcode "Server" and the result description as
                        // faultstring.
                        content = new XElement(soapNs + "Fault",
                            new XElement("faultcode", "Server"),
                            new XElement("faultstring", serviceResponse.ResultDescription),
                            new XElement("detail",
                                new XElement(cnfNs + "systemEventNotification",
                                    new XAttribute(XNamespace.Xmlns + "NS1", cnfNs),
                                    new XElement(cnfNs + "requestID", serviceResponse.RequestId),
                                    new XElement(cnfNs + "resultCode", serviceResponse.ResultCode),
                                    new XElement(cnfNs + "resultDescription", serviceResponse.ResultDescription)
                                )
                            )
                        );
                        break;
                }
            }

            return Soap.WrapIntoSoap(null, content);
        }
    }
}
