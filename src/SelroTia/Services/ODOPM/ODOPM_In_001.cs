/*
 * Accepts change packages for one service in two stages. ProcessRequestSync authenticates the
 * caller by login and password hash and accepts only the receive_change command. It then validates
 * the XML, takes a package id out of a nested XML payload, publishes the message to the process
 * exchange and answers at once with an OK:{packageId} XML reply. ProcessRequestAsync later takes
 * that message from the process exchange, records a document row, saves the XML to storage under a
 * fresh key and publishes the message to outbound. The sync stage fills in UserId, and the async
 * stage needs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;
using RestSharp;
using RawRabbit;
using RawRabbit.Context;
using StackExchange.Profiling;
using Storage.Mongo;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;

namespace SelroTia.Services.ODOPM
{
    public class ODOPM_In_001 : ServiceBase
    {
        public override string Name => "ODOPM_In_001";

        /// <summary>
        /// This service has no supplier name, so reading this property throws
        /// NotSupportedException.
        /// </summary>
        public override string SupplierServiceName
        {
            get { throw new NotSupportedException(); }
        }

        protected override IEnumerable<string> ListenToExchanges
        {
            get { return new[] { "ODOPM_In_001.process" }; }
        }

        public ODOPM_In_001(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver <ODOPM_In_001> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver) { }

        /// <summary>
        /// Обработчик запросов, приходящих из очереди пользователя (из очереди process).
        /// После получения запроса обработчик записывает его в БД и опубликовывает в outbound.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                msg.LogContext["service_id"] = Name;
                var rootNode = XDocument.Parse(msg.Content);
                // Joins the string forms of the document's top-level nodes. The stored text is the
                // root element plus any top-level comments or processing instructions, without the
                // XML declaration, which XDocument keeps outside Nodes().
                var xmlRaw = rootNode.Nodes()?.Aggregate("", (str, node) => str + node);
                // This new key for the content store is written into the document row before the
                // content itself is saved.
                var storageId = Guid.NewGuid();

                // Parsing runs before this check, so malformed XML throws even when UserId is
                // missing.
                if (!msg.UserId.HasValue)
                {
                    return ServiceResponse.Unauthorized.WithDescription("Для документа не задан UserID")
                           .WithRequestId(msg.RequestId)
                           .WithLogContext(msg.LogContext)
                           .AsSystemEvent();
                }

                // AddDocument returns the new document id; the row links the service, the storage
                // key and the user.
                var docId = _dal.AddDocument(msg.RequestId, new Document
                {
                    ServiceID = Id,
                    StorageId = storageId,
                    cUserID = (short)msg.UserId
                });

                // Set before publishing so that the message passed to PublishToOutbound holds the
                // id of the row just created.
                msg.DocumentId = docId;

                // Content is saved before the outbound publish; if saving throws, nothing is
                // published and the exception reaches the catch below.
                await SaveContent(storageId, xmlRaw);
                await PublishToOutbound(msg);

                return ServiceResponse.Ok.WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext);
            }
            catch (Exception e)
            {
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, e, $"{Name} async exception");
                }

                // Rethrows after logging, so the failure propagates to the caller instead of
                // becoming a response.
                throw;
            }
        }

        /// <summary>
        /// Обработчик sync-запросов. Запросы из очереди пользователя попадают на него,
        /// обработчик в свою очередь перенаправляет запрос дальше в очередь ODOPM_In_001.process
        /// на обработчик ProcessRequestAsync
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                // The MD5 hash of the password is uppercased before it is passed to the lookup
                // together with the login and service id. A null result means no matching account.
                var user = _dal.AuthorizeByLoginAndPasswordHash((int)Id, msg.UserName, Hasher.GetMD5(msg.Password)?.ToUpper());
                if (user == null)
                {
                    return ServiceResponse.Unauthorized.WithDescription(
                               $"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}")
                           .AsSystemEvent();
                }
                // Stored on the message so that the async stage, which rejects messages without
                // UserId, can attribute the document.
                msg.UserId = user.ID;
                msg.UserName = user.Name;
                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;

                // Any type containing receive_change, for example receive_changes, is collapsed to
                // exactly receive_change. A null RequestType throws here and ends in the FAIL
                // response below.
                if (msg.RequestType.Contains("receive_change"))
                {
                    msg.RequestType = "receive_change";
                }

                if (msg.RequestType != "receive_change")
                {
                    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId)
                        .WithLogContext(msg.LogContext)
                        .WithDescription("Неизвестная команда")
                        .AsSystemEvent();
                }

                // Внутренняя валидация XML
                ValidateXsdForService(msg.Content, msg.RequestType, XmlSeverityType.Warning);

                string packageId;
                using (MiniProfiler.Current.Step("Extract packageId"))
                {
                    // Читаем XML-документ и вытаскиваем из него ID пакета, на основе которого формируется ответ
                    var nameSpaceManager = new XmlNamespaceManager(new NameTable());
                    nameSpaceManager.AddNamespace("s", "http://changes.example/receive_changes");
                    var xmlRoot = XDocument.Parse(msg.Content);
                    // The in element holds a second XML document as text. If the element is
                    // missing, innerMessage is null and the parse below throws, which produces a
                    // FAIL response.
                    var innerMessage = xmlRoot.XPathSelectElement("/s:ChangeElement/s:in", nameSpaceManager)?.Value;
                    var innerXmlRoot = XDocument.Parse(innerMessage);

                    // The test ignores case, so s and S both select the table layout. A missing
                    // intype element yields null and selects the package layout.
                    var isTypeS = xmlRoot.XPathSelectElement("/s:ChangeElement/s:intype", nameSpaceManager)?.Value.ToUpper() == "S";

                    // For the S layout the id is the text of packageId under a table root;
                    // otherwise it is the id attribute of a package root. These paths carry no
                    // prefix, so they match only unqualified elements. If nothing matches,
                    // packageId is null and the reply reads OK: with nothing after it.
                    packageId = isTypeS
                        ? innerXmlRoot.XPathSelectElement("table/packageId")?.Value
                        : innerXmlRoot.XPathSelectElement("package")?.Attribute("id")?.Value;
                }

                // Помещаем запрос в очередь ODOPM_In_001.process
                await PublishToProcess(msg);

                // The reply is built only after PublishToProcess returns, so a publish failure
                // yields the FAIL response instead of OK.
                var response = ServiceResponse.Ok
                    .WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext)
                    .WithContent(GetDocumentResponse($"OK:{packageId}"));
                return response;
            }
            catch (Exception e)
            {
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, e, $"{Name} sync exception");
                }
                // Unlike the async handler, this handler turns errors into a 500 InvalidRequest
                // whose description is FAIL: followed by the exception message.
                return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId)
                    .WithLogContext(msg.LogContext)
                    .WithDescription($"FAIL:{e.Message}")
                    .WithHttpCode(500)
                    .AsSystemEvent();
            }
        }

        /// <summary>
        /// Wraps a status text in a namespaced ResponseElement with an out child and declares the
        /// namespace under the prefix NS1. For OK:42 the result is NS1:ResponseElement containing
        /// NS1:out with the text OK:42.
        /// </summary>
        private string GetDocumentResponse(string message)
        {
            var ns = (XNamespace)"http://changes.example/receive_changes";
            var xml = new XElement(ns + "ResponseElement",
                new XAttribute(XNamespace.Xmlns + "NS1", ns.ToString()),
                new XElement(ns + "out", message));
            return xml.ToString();
        }
    }
}
