using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.XmlExceptions;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Options;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using System;
using Dal.PostgreSQL.NpgsqlTypes.Document;
using System.Xml.XPath;

namespace SelroTia.Services.StandardInOut {
    public abstract class StandardOutService : ServiceBase {
        
        public override string Name => GetType ().Name;
        public abstract override string SupplierServiceName { get; }
        protected override IEnumerable<string> ListenToExchanges => new [] { $"{SupplierServiceName}.publishData.result" };

        public StandardOutService (
            IBusClient bus, 
            IDal dal, 
            ILoggerFactory logger, 
            StorageMongo storage,
            ServiceXmlUrlResolver xmlResolver)
            : base (bus, dal, logger, storage, xmlResolver) { }

        protected override async Task<ServiceResponse> ProcessRequestAsync (ServiceRequest msg, MessageContext ctx) {
            using (_logger.BeginScope (msg.LogContext))
            using (_logger.BeginScope(new Dictionary<string, object> { [ "service_id" ] = Name })) {
                _logger.LogInformation ($"{SupplierServiceName}.publishData.result message");
                try {
                    Document document = ReadDocumentFromService (msg);
                    if (_dal.GetDocFields(document).Any(df => df.FieldName == "ResultCode")) return ServiceResponse.Ok;
                    document.StorageId = Guid.NewGuid();
                    document.ID = _dal.AddDocument (msg.RequestId, document);

                    var content = msg.Content;

                    if (document.DocTypeID == 1) content = GetDocumentResponse(document, content);

                    await SaveContent (document.StorageId, content);
                    document.ID = _dal.AddDocument (msg.RequestId, document);
                    await AddLog (document, nameof (PublishToOutbound), userId: document.cUserID);
                    await PublishToOutbound (
                        new ServiceRequest {
                            CallbackUrl = msg.CallbackUrl,
                            RequestId = msg.RequestId,
                            DocumentId = document.ID,
                            Content = content,
                            UserName = document.cUserName,
                            UserId = document.cUserID,
                            Attachments = document.Attachments.Select(x => new ServiceRequestAttachment {
                                    AttachmentId = x.StorageId.ToString(),
                                    MimeType = x.MimeType,
                                    ContentDescription = x.Description
                            }).ToArray()
                        },
                        $"{Name}.publishData.result");
                    return ServiceResponse.Ok;
                } catch (Exception ex) {
                    _logger.LogError (EventId, ex, $"{Name} async exception");
                    throw;
                }
            }
        }

        protected abstract string GetDocumentResponse (Document document, string content);

        protected override async Task<ServiceResponse> ProcessRequestSync (ServiceRequest msg, MessageContext ctx) {

            using (_logger.BeginScope (msg.LogContext)) {

                try {
                    // загрузка контента
                    if (!(msg.DocumentId > 0))
                        return ServiceResponse.InvalidData.WithRequestId (msg.RequestId)
                                                    .WithLogContext (msg.LogContext)
                                                    .WithDescription ("Некорректый DocumentID");

                    Document document = ReadDocumentFromService (msg);
                    var loadedContent = await _dal.GetContentByStorageId (document.StorageId) ?? await _storage.Get (document.StorageId);
                    var content = GetDocumentResponse(document, loadedContent);
                    _ = content ?? throw new XmlInvalidData("Не удалось загрузить тело запроса");

                    return ServiceResponse.Ok.WithRequestId (msg.RequestId)
                                            .WithContent (content)
                                            .WithLogContext (msg.LogContext);
                }
                catch (Exception e) {
                    _logger.LogError (EventId, e, $"{Name} sync exception");
                    return ServiceResponse.SystemError.WithRequestId (msg.RequestId)
                                            .WithLogContext (msg.LogContext)
                                            .WithDescription ($"FAIL:{e.Message}");
                }
            }
        }
    }
}
