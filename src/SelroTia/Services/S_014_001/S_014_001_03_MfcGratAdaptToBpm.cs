/*
 * Inbound adapter that handles receiveMessage calls itself instead of through the base request
 * flow. It rejects requests without a user, stores the document record and its raw content,
 * publishes the message onward to the outbound side and replies Ok at once. It listens on its own
 * process exchange and on the S_014_001_03_Adapt outbound exchange. A 000 system event is answered
 * with a receiveMessageResponse whose status is PROCESSED.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;

using SelroTia.Services.StandardInOut;

using Microsoft.Extensions.Logging;

using RawRabbit;
using RawRabbit.Context;

using Storage.Mongo;

#endregion

namespace SelroTia.Services.S_014_001
{
    public class S_014_001_03 : StandardInService
    {
        #region Overrides of Service

        protected override string PublishRequestType
        {
            get => string.Empty;  // Подтверждения, получаемые в данном адаптере, не обрабатываются
        }

        /// <inheritdoc />
        protected override IEnumerable<string> ListenToExchanges => new[]
        {
            $"{Name}.process",  // Ответы ИСУП (обработка)
            "S_014_001_03_Adapt.outbound"  // Подтверждения, от ИСУП
        };
        
        #endregion

        private XNamespace _doc = "http://MessagingSystemLibrary/MessageListenerInterface";

        public S_014_001_03(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_014_001_03> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }

        /// <inheritdoc />
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            // Two nested scopes add the request's log context and this service's name to every
            // entry written inside, including the error below.
            using (_logger.BeginScope(msg.LogContext))
            using (_logger.BeginScope(new Dictionary<string, object>{ { "service_id", Name } }))
            {
                try
                {
                    // Checked before anything is stored, so a rejected request leaves no record or
                    // content behind.
                    if (!msg.UserId.HasValue)
                    {
                        return ServiceResponse.Unauthorized.WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext)
                            .WithDescription("Для документа не задан UserID"); 
                    }
                    var document = GetDocument(msg.Content);
                    document.StorageId = Guid.NewGuid();  // ID, прост охранения в хранилище MongoDB
                    // If UserId is a wider integer type, values above 32767 wrap in the default
                    // unchecked context, for example 40000 becomes -25536.
                    document.cUserID = (short)msg.UserId.Value;
                    // The id returned by the DAL is written into msg before publishing, so the
                    // published message carries it.
                    msg.DocumentId = _dal.AddDocument(Guid.NewGuid().ToString(), document);  // Анонимные документы только от ЕПГУ, который уже не интегрируется и входящих документов от него быть нет
                    await SaveContent(document.StorageId, msg.Content);
                    await PublishToOutbound(msg);  // Дабы не ломать концепцию BRANOLIO - в АИСУП
                    // Reached only after storing, saving and publishing all completed without an
                    // exception.
                    return ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);  // ГГиАГ по известным причинам не дает отдать подтверждение из этого адаптера, поэтому отдаем ответ в СМЭВ сразу
                }
                catch (Exception e)
                {
                    // Any failure in the steps above is logged with this service's scope and
                    // rethrown with its stack trace, so no Ok is returned.
                    _logger.LogError(EventId, e, $"{Name} async exception");
                    throw;
                }
            }
        }

        /// <inheritdoc />
        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", _doc.NamespaceName);
            var xDoc = XDocument.Parse(content);
            // messageID has no prefix, so it is matched in no namespace, unlike its receiveMessage
            // parent.
            document.OuterDocumentID = xDoc.XPathSelectElement("/s:receiveMessage/messageID", namespaceManager)?.Value;
            // No date is read from the message; the local time of receipt is used, with no UTC
            // conversion.
            document.OuterDateTime = DateTime.Now;
            return document;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);  // Для документов - пока что все плохо, см. далее
            // Only code 000 gets the PROCESSED reply, and other codes go to the base. The status
            // element is in no namespace while its parent is in _doc.
            if (serviceResponse.ResultCode == "000") return Common.Soap.WrapIntoSoap(null, new XElement(_doc + "receiveMessageResponse", new XElement("status", "PROCESSED")));
            return base.GetResponseContent(serviceResponse);
        }
    }
}
