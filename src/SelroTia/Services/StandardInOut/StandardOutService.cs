/*
 * Base class for outbound services that hold documents in a per-user queue until the receiver
 * fetches and confirms them. The async handler listens on the supplier service's outbound exchange
 * and enqueues each document for this service and its user. The sync handler authenticates the
 * caller, works out whether the request is getData or confirm, lets a subclass adjust the message
 * and optionally validates it against the XSD. It then either returns the next queued document
 * wrapped by the subclass's GetDocumentResponse, or dequeues the document named by the
 * confirmation's requestID. Helper methods read that requestID and move a root element into
 * another namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Schema;
using SelroTia.Exceptions;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;

namespace SelroTia.Services.StandardInOut
{
    public abstract class StandardOutService : ServiceBase
    {
        /// <summary>
        /// The runtime type name, so each subclass logs under its own name.
        /// </summary>
        public override string Name
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// The canonical name for the fetch command, which subclasses may rename.
        /// </summary>
        protected virtual string GetDataRequestType
        {
            get { return "getData"; }
        }

        protected virtual string ConfirmRequestType
        {
            get { return "confirm"; }
        }

        /// <summary>
        /// Subclasses return false to skip XSD validation of incoming sync requests.
        /// </summary>
        protected virtual bool ValidateXsd
        {
            get { return true; }
        }

        public StandardOutService(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        /// <summary>
        /// Subscribes to the outbound exchange of the service named by SupplierServiceName, so a
        /// subclass must supply that name.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges
        {
            get { return new[] { $"{SupplierServiceName}.outbound" }; }
        }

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
                        // Lets a subclass decline a message by its content; the default accepts
                        // everything. A declined message gets InvalidRequest and is not enqueued.
                        if (!CheckService(msg.Content))
                        {
                            return Task.FromResult(
                                   ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId)
                                   .WithLogContext(msg.LogContext)
                                   .WithDescription("Сервис не соответствует"));
                        }
                        // Queues the received document id under this service's id and the
                        // message's user, which is where the getData path of the sync handler
                        // looks for it.
                        _dal.EnqueueDocument(msg.DocumentId, (int)Id, msg.UserId);
                        return Task.FromResult(ServiceResponse.Ok.WithRequestId(msg.RequestId));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(EventId, e, $"{Name} async exception");
                        // Logged, then rethrown to the caller.
                        throw;
                    }
                }
            }
        }

        protected virtual bool CheckService(string content)
        {
            return true;
        }

        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
            {
                try
                {
                    // The raw MD5 hash of the password is passed. A null result means no account
                    // for this service.
                    var user = _dal.AuthorizeByLoginAndPasswordHash((int)Id, msg.UserName, Hasher.GetMD5(msg.Password));

                    if (user == null)
                    {
                        return ServiceResponse.Unauthorized.WithDescription(
                               $"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}")
                               .WithRequestId(msg.RequestId)
                               .WithLogContext(msg.LogContext);
                    }
                    msg.UserId = user.ID;
                    msg.UserName = user.Name;

                    using (_logger.BeginScope(new Dictionary<string, object>
                    {
                        ["user_name"] = user.Name,
                        ["user_id"] = user.ID
                    }))
                    {
                        // When no type is given, the root element decides. RequestDocument means
                        // fetch, systemEventNotification means confirm, and anything else becomes
                        // undefined, which the next check rejects.
                        if (string.IsNullOrEmpty(msg.RequestType))
                        {
                            var rootElement = XDocument.Parse(msg.Content).Root.Name.LocalName;
                            if (rootElement.Equals("RequestDocument"))
                                msg.RequestType = GetDataRequestType;
                            else if (rootElement.Equals("systemEventNotification"))
                                msg.RequestType = ConfirmRequestType;
                            else
                                msg.RequestType = "undefined";
                        }
                        // Normalization ignores case, so GetDataRequest or GETDATA becomes
                        // GetDataRequestType, and anything containing confirm becomes
                        // ConfirmRequestType. getData is tested first, so a type containing both
                        // words counts as a fetch.
                        if (msg.RequestType.ToLower().Contains("getdata") || msg.RequestType.ToLower() == GetDataRequestType.ToLower())
                            msg.RequestType = GetDataRequestType;
                        else if (msg.RequestType.ToLower().Contains("confirm") || msg.RequestType.ToLower() == ConfirmRequestType.ToLower())
                            msg.RequestType = ConfirmRequestType;
                        else
                        {
                            return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId)
                                   .WithLogContext(msg.LogContext)
                                   .WithDescription("Неизвестная команда");
                        }

                        // Runs after the type is fixed and before validation, so a subclass can
                        // rewrite the content into the form the schema expects.
                        CorrectMessage(msg);

                        if (ValidateXsd)
                        {
                            ValidateXsdForService(msg.Content, msg.RequestType, XmlSeverityType.Warning);
                        }
                        // This branch tests for the literal substring getdata. A renamed
                        // GetDataRequestType must therefore contain it to reach the fetch path;
                        // otherwise the request takes the confirm path.
                        if (msg.RequestType.ToLower().Contains("getdata"))
                        {
                            // Reads the next document queued for this user and service. In this
                            // class only DequeueDocument on the confirm path takes a document off
                            // the queue.
                            var doc = _dal.PeekDocument(user.ID, Id, null, true);
                            // An empty queue and missing stored content raise different exceptions
                            // that carry the user id and, for storage, the key; the catch blocks
                            // below handle them.
                            if (doc == null)
                                throw new DocumentNotFoundInQueueException(user.ID);

                            var content = await GetContent(doc.StorageId);
                            if (content == null)
                                throw new DocumentNotFoundInStorageException(user.ID, doc.StorageId);
                            // The subclass builds the reply from the queued row and its stored
                            // content.
                            return ServiceResponse.Ok.WithRequestId(msg.RequestId)
                                   .WithLogContext(msg.LogContext)
                                   .WithContent(GetDocumentResponse(doc, content));
                        }
                        else
                        {
                            // The requestID read from the confirmation selects the queued document
                            // to dequeue. No value means nothing matched, for example a wrong or
                            // absent requestID.
                            var confirm = _dal.DequeueDocument(user.ID, Id, GetConfirmationRequestId(msg.Content));
                            if (!confirm.HasValue)
                            {
                                return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId)
                                       .WithLogContext(msg.LogContext)
                                       .WithDescription("Неверный requestID полученного сообщения");
                            }

                            // Marked as a system event, unlike the getData reply.
                            return ServiceResponse.Ok.WithRequestId(msg.RequestId)
                                   .WithLogContext(msg.LogContext)
                                   .WithDescription("Подтверждение получения зафиксировано")
                                   .AsSystemEvent();
                        }
                    }
                }
                catch (DocumentNotFoundException e)
                {
                    _logger.LogWarning(EventId, e, $"Document not found");
                    // Not-found failures get the DocumentNotFound result, with no description.
                    return ServiceResponse.DocumentNotFound.WithRequestId(msg.RequestId)
                                   .WithLogContext(msg.LogContext);
                }
                catch (Exception e)
                {
                    _logger.LogError(EventId, e, $"{Name} sync exception");
                    // Any other failure, such as malformed XML, becomes a 500 InvalidRequest with
                    // FAIL: and the exception message.
                    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId)
                               .WithLogContext(msg.LogContext)
                               .WithDescription($"FAIL:{e.Message}")
                               .WithHttpCode(500);
                }
            }
        }

        /// <summary>
        /// Subclasses build the getData reply from the queued row and its content.
        /// </summary>
        protected abstract string GetDocumentResponse(Document document, string content);

        protected virtual void CorrectMessage(ServiceRequest msg)
        {
        }

        /// <summary>
        /// The default reads requestID in the standard confirmation namespace; subclasses can pass
        /// their own namespace to the overload below.
        /// </summary>
        protected virtual string GetConfirmationRequestId(string content)
        {
            return GetConfirmationRequestId(content, (XNamespace)"http://confirmation.example/Confirmation/v1.0");
        }

        protected string GetConfirmationRequestId(string content, XNamespace requestNamespace)
        {
            // Only a direct child of the root is found. The method returns null when that child is
            // absent, while unparseable content throws.
            return XElement.Parse(content).Element(requestNamespace + "requestID")?.Value;
        }

        protected string ReplaceRootElement(string content, XNamespace newRootNamespace, string newRoot, object requestId = null)
        {
            return GetReplacedRootElement(content, newRootNamespace, newRoot, requestId).ToString();
        }

        /// <summary>
        /// Parses the content and returns its root renamed to newRoot in newRootNamespace. For root
        /// a:Req in namespace X with child a:x, newRoot Doc in Y and requestId 5, the result is
        /// {Y}Doc whose first child is {Y}requestID with value 5, followed by {Y}x.
        /// </summary>
        protected XElement GetReplacedRootElement(string content, XNamespace newRootNamespace, string newRoot, object requestId = null, bool correctChildNamespace = true)
        {
            var root = XElement.Parse(content);
            var oldRoot = root.Name.Namespace;
            //remove namespaces attributes from old Root
            root.Attributes().Where(e => e.IsNamespaceDeclaration).Remove();
            root.Attribute("xmlns")?.Remove();
            root.Name = newRootNamespace + newRoot;
            //correct elements with old namespace to new Root
            if (correctChildNamespace)
            {
                // Only direct children in the old root's namespace are renamed; grandchildren and
                // children in other namespaces keep theirs. If the old root had no namespace,
                // unqualified children move into the new one.
                foreach (var node in root.Elements())
                {
                    if (oldRoot.NamespaceName == node.Name.NamespaceName)
                    {
                        node.Name = newRootNamespace + node.Name.LocalName;
                    }
                }
            }
            if (requestId != null)
            {
                // AddFirst puts requestID ahead of all existing children.
                root.AddFirst(new XElement(newRootNamespace + "requestID", requestId));
            }
            return root;
        }
    }
}
