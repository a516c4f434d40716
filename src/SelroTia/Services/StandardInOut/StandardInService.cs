/*
 * Runs the two-stage intake shared by incoming services. The synchronous stage corrects the
 * message, authenticates the caller, normalizes the request type, optionally validates XSD and
 * publishes to "{Name}.process", answering at once as a system event. The asynchronous stage, fed
 * from that exchange, builds the document record through GetDocument and stores it with the raw
 * content under one new key. It then publishes onward to the outbound side.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Schema;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using RawRabbit;
using RawRabbit.Context;
using Common;

namespace SelroTia.Services.StandardInOut {
    public abstract class StandardInService : ServiceBase {

        /// <summary>
        /// The runtime class name doubles as the service name, for example S_001_003_01.
        /// </summary>
        public override string Name => GetType().Name;
        public override string SupplierServiceName => throw new NotImplementedException();

        protected override IEnumerable<string> ListenToExchanges => new[] { $"{Name}.process"};

        /// <summary>
        /// The request type that every accepted command is rewritten to; subclasses may change it.
        /// </summary>
        protected virtual string PublishRequestType => "publishData";
        protected virtual bool ValidateXsd => true;

        public StandardInService (
            IBusClient bus,
            IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        protected async override Task<ServiceResponse> ProcessRequestAsync (ServiceRequest msg, MessageContext ctx) {
            using (_logger.BeginScope(msg.LogContext)) 
            using (_logger.BeginScope(new Dictionary<string, object> { [ "service_id" ] = Name })) {
                try {
                    // UserId is set by the synchronous stage after authentication; a message
                    // without it is refused before anything is stored.
                    if (msg.UserId == null)
                        return ServiceResponse.Unauthorized.WithRequestId (msg.RequestId)
                                            .WithLogContext (msg.LogContext)
                                            .WithDescription ("Для документа не задан UserID");
                    
                    var document = GetDocument(msg.Content);
                    // The storage key is set before AddDocument so that the database row and the
                    // saved content share the same Guid.
                    document.StorageId = Guid.NewGuid();
                    // The cast narrows the user ID to short, so an ID above 32767 cannot be stored
                    // unchanged.
                    document.cUserID = (short) msg.UserId;
                    msg.DocumentId = _dal.AddDocument (msg.RequestId, document);
                    await SaveContent (document.StorageId, msg.Content);

                    await PublishToOutbound (msg);
                    return ServiceResponse.Ok
                                        .WithRequestId (msg.RequestId)
                                        .WithLogContext (msg.LogContext);
                }
                catch (Exception ex) {
                    _logger.LogError(EventId, ex, $"{Name} async exception");
                    // The exception is logged and rethrown, so no response is returned for a
                    // failed document.
                    throw;
                }
            }
        }

        protected virtual Document GetDocument (string content) {
            return new Document {
                ServiceID = Id
            };
        }

        protected async override Task<ServiceResponse> ProcessRequestSync (ServiceRequest msg, MessageContext ctx) {

            using (_logger.BeginScope (msg.LogContext)) {

                try {
                    // Correction runs first, so validation and publishing both see the altered
                    // content.
                    CorrectMessage(msg);

                    // The login is checked, together with Hasher.GetMD5 of the password, against
                    // this service's Id; a null user means no access.
                    var user = _dal.AuthorizeByLoginAndPasswordHash ((int) Id, msg.UserName, Hasher.GetMD5 (msg.Password));
                    if (user == null)
                        return ServiceResponse.Unauthorized.WithRequestId (msg.RequestId)
                            .WithDescription ($"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}");
                    msg.UserId = (int) user.ID;

                    msg.UserName = user.Name;
                    // Request-type matching is a case-insensitive substring check. An empty type,
                    // "PublishDataRequest" or anything containing PublishRequestType is accepted
                    // and replaced by PublishRequestType; anything else is rejected as an unknown
                    // command.
                    using (_logger.BeginScope (new Dictionary<string, object> { ["user_name"] = user.Name, ["user_id"] = user.ID })) {
                        // УСТАНОВКА КОМАНДЫ
                        if (string.IsNullOrEmpty (msg.RequestType) || msg.RequestType.ToLower ().Contains ("publishdata") || msg.RequestType.ToLower().Contains(PublishRequestType.ToLower()))
                            msg.RequestType = PublishRequestType;
                        else
                            return ServiceResponse.InvalidRequest.WithRequestId (msg.RequestId)
                                                                .WithLogContext (msg.LogContext)
                                                                .WithDescription ("Неизвестная команда");

                        if (ValidateXsd) ValidateXsdForService (msg.Content, msg.RequestType, XmlSeverityType.Warning);

                        await PublishToProcess (msg);
                        return ServiceResponse.Ok.WithRequestId (msg.RequestId)
                                                .WithLogContext (msg.LogContext)
                                                .WithDescription ("Сохранение документов прошло успешно")
                                                .AsSystemEvent();
                    }
                }
                catch (Exception e) {
                    _logger.LogError (EventId, e, $"{Name} sync exception");
                    // Unlike the asynchronous stage, failures here become a SystemError response
                    // that carries the exception message.
                    return ServiceResponse.SystemError.WithRequestId (msg.RequestId)
                                            .WithLogContext (msg.LogContext)
                                            .WithDescription ($"FAIL:{e.Message}");
                }
            }
        }
        
        /// <summary>
        /// Hook for subclasses to rewrite msg.Content before authentication; by default the content
        /// is left unchanged.
        /// </summary>
        protected virtual void CorrectMessage(ServiceRequest msg) {}
    }
}
