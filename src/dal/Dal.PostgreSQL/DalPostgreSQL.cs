using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper;
using Dal.PostgreSQL.Dictionary;
using Dal.PostgreSQL.Entity;
using Npgsql;
using StackExchange.Profiling;
using StackExchange.Profiling.Data;

namespace Dal.PostgreSQL
{
    /// <summary>
    /// Each method opens its own connection, so statements in one method share no transaction.
    /// </summary>
    public class DalPostgreSQL : IDal
    {
        private readonly string _connectionString;

        public DalPostgreSQL(string connectionString)
        {
            _connectionString = connectionString;
        }
        
        /// <summary>
        /// Инициализация Dapper'а: stand-alone время в DateTime
        /// (https://github.com/StackExchange/Dapper/blob/master/Dapper.Tests/TypeHandlers.cs#L345)
        /// </summary>
        static DalPostgreSQL()
        {
            // Both DateTime and DateTime? need the mapping, or nullable values would use the
            // default mapping.
            SqlMapper.AddTypeMap(typeof(DateTime), DbType.DateTime2);
            SqlMapper.AddTypeMap(typeof(DateTime?), DbType.DateTime2);
            // The handler changes how values are read back. Values are written unchanged, whatever
            // their Kind.
            SqlMapper.AddTypeHandler(new UtcDateTimeHandler());
        }

        /// <summary>
        /// Обёртка для SqlMapper для изменения даты как UTC. Взято отсюда
        /// https://github.com/StackExchange/Dapper/blob/master/Dapper.Tests/TypeHandlers.cs#L345
        /// </summary>
        private class UtcDateTimeHandler : SqlMapper.TypeHandler<DateTime>
        {
            public override void SetValue(IDbDataParameter parameter, DateTime value)
            {
                parameter.Value = value;
            }

            public override DateTime Parse(object value)
            {
                // This only relabels the value: 10:00 read from the database stays 10:00, now
                // marked UTC, with no conversion.
                return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
            }
        }
        
        /// <summary>
        /// Получение документа по ID или GUID
        /// </summary>
        /// <param name="documentId"> ID документа </param>
        /// <param name="confirmUid"> GUID документа </param>
        /// <returns> Документ, null если не найден </returns>
        public Document GetDocument(int? documentId = null, string confirmUid = null)
        {
            // A null argument turns off its filter. With both null, any single row may come back,
            // since LIMIT 1 has no ORDER BY. A confirmUid that is not a valid uuid makes uuid()
            // raise an error in PostgreSQL.
            using (var connection = Connect())
                return connection.QueryFirstOrDefault<Document>(
                    @"SELECT ID,
       ServiceID,
       OuterDocumentID,
       OuterDocumentNumber,
       OuterDateTime,
       ConfirmUID,
       StorageID,
       cDateTime,
       cUserID
FROM Document
WHERE ((@ID IS NULL)
       OR (@ID = ID))
    AND ((@ConfirmUID IS NULL)
         OR (uuid(@ConfirmUID) = ConfirmUID))
LIMIT 1", new { ID = documentId, ConfirmUID = confirmUid });
        }

        /// <summary>
        /// Возвращает подключение к базе данных
        /// </summary>
        /// <returns> Объект подключения </returns>
        private DbConnection Connect()
        {
            // The connection is not opened here. Dapper opens a closed connection for each call
            // and closes it again, and the caller's using block disposes it.
            return new ProfiledDbConnection(new NpgsqlConnection(_connectionString), MiniProfiler.Current);
        }
        
        /// <summary>
        /// Авторизация по логину и пароль
        /// </summary>
        /// <param name="serviceId"> ID-шник сервиса </param>
        /// <param name="login"> Логин </param>
        /// <param name="PasswordMd5"> MD5-хэш пароля, сверяется с его bcrypt-хэшем с солью </param>
        /// <returns> Пользователь </returns>
        public User AuthorizeByLoginAndPasswordHash(int serviceId, string login, string PasswordMd5)
        {
            using (var connection = Connect())
            {
                // A null login matches the user named Anonymous. An empty PasswordHash matches
                // only a null or empty password. Otherwise crypt() rehashes the lowercased MD5
                // with the stored salt and compares. Lowercasing makes upper- and lower-case hex
                // give the same result. The user and its link to the service must both be enabled.
                return connection.QueryFirstOrDefault<User>(@"SELECT Users.ID, Users.Name, Users.Login, Users.PasswordHash, Users.SystemID
FROM Users
    INNER JOIN Service_User ON Service_User.UserID = Users.ID
WHERE Users.Login = COALESCE(@Login,N'Anonymous')
    AND Users.PasswordHash = CASE WHEN Users.PasswordHash = '' THEN COALESCE(lower(@PasswordMD5),'')
        ELSE crypt(lower(@PasswordMD5), Users.PasswordHash) END
    AND Service_User.ServiceID = @ServiceID
    AND Users.Enabled = true
    AND Service_User.Enabled = true", new { ServiceID = serviceId, Login = login, PasswordMD5 = PasswordMd5 });
            }
        }

        /// <summary>
        /// Авторизация по цепочке сертификатов
        /// </summary>
        /// <param name="serviceId"> ID-шник сервиса </param>
        /// <param name="outerLogin"> Внешний логин </param>
        /// <param name="certificateHashes"> Хэши сертификатов </param>
        /// <returns> Пользователь </returns>
        public User AuthorizeByOuterLoginAndCertificateHash(int serviceId, string outerLogin,
            params string[] certificateHashes)
        {
            using (var connection = Connect())
            {
                // A certificate matches if any given hash equals it, ignoring case, and it is
                // enabled and not past ExpireDate. A null ExpireDate never expires. ExpireDate is
                // compared with the server's local time.
                return connection.QueryFirstOrDefault<User>(@"SELECT Users.ID,
       Users.Name,
       Users.Login,
       Users.PasswordHash,
       Users.SystemID
FROM UserCertificate AS UserCertificate
INNER JOIN Users AS Users ON Users.ID = UserCertificate.UserID
INNER JOIN Service_User AS Service_User ON Service_User.UserID = Users.ID
WHERE Service_User.ServiceID = @ServiceID
    AND UserCertificate.OuterLogin = @OuterLogin
    AND lower(UserCertificate.CertificateHash) = ANY (string_to_array(@CertificateHashes, ';'))
    AND (UserCertificate.ExpireDate > LOCALTIMESTAMP
         OR UserCertificate.ExpireDate IS NULL)
    AND UserCertificate.Enabled = TRUE
    AND Users.Enabled = TRUE
    AND Service_User.Enabled = TRUE", 
                    new
                    {
                        ServiceID = serviceId,
                        OuterLogin = outerLogin,
                        CertificateHashes = string.Join(";", certificateHashes.Select(h => h.ToLower()))
                    });
            }
        }

        /// <summary>
        /// Добавляет документ в таблицу документов
        /// </summary>
        /// <param name="requestId"> GUID </param>
        /// <param name="document"> Объект документа </param>
        /// <returns> id документа </returns>
        public int AddDocument(string requestId, Document document)
        {
            using (var connection = Connect())
            {
                // ConfirmUID comes from requestId, not from document, and must be a valid uuid.
                // cDateTime is set by the server. lastval() returns the latest sequence value of
                // this session, which is the new ID only if this insert draws from no other
                // sequence.
                return connection.ExecuteScalar<int>(@"INSERT INTO Document (
        ServiceID
        ,OuterDocumentID
        ,OuterDocumentNumber
        ,OuterDateTime
        ,ConfirmUID
        ,StorageID
        ,cDateTime
        ,cUserID)
    VALUES
        (@ServiceId
        ,@OuterId
        ,@OuterNumber
        ,@OuterDate
        ,uuid(@ConfirmUID)
        ,@StorageId
        ,localtimestamp
        ,@cUserID);
    SELECT lastval();", new
                {
                    ServiceId = document.ServiceID,
                    OuterId = document.OuterDocumentID,
                    OuterNumber = document.OuterDocumentNumber,
                    OuterDate = document.OuterDateTime,
                    ConfirmUID = requestId,
                    StorageId = document.StorageId,
                    document.cUserID
                });
            }
        }

        /// <summary>
        /// Ставит сообщение в очередь по ID документа и номеру сервиса.
        /// </summary>
        /// <param name="documentId"> ID документа </param>
        /// <param name="serviceId"> ID-шник сервиса </param>
        /// <param name="userId"> ID-шник пользователя, от которого ставится документ (null если аноним) </param>
        /// <returns> ID-шник документа </returns>
        public int EnqueueDocument(int documentId, int serviceId, int? userId)
        {
            using (var connection = Connect())
            {
                // One DocumentQueue row is added per queue of the service. A service without
                // queues adds nothing, and documentId is still returned.
                var queueIds = connection.Query<short>(@"SELECT Queue.ID
FROM Service
INNER JOIN Queue ON Queue.ServiceID = Service.ID
WHERE Service.ID = @ServiceId",
                    new
                    {
                        ServiceId = serviceId
                    });
                // Each insert commits on its own, so a failure partway leaves the earlier queues
                // filled.
                foreach (var queueId in queueIds)
                    connection.Execute(@"INSERT INTO DocumentQueue
        (DocumentID
        ,QueueID
        ,DocumentQueueStateID
        ,cDateTime
        ,cUserID
        ,hDateTime
        ,hUserID)
    VALUES
        (@DocumentId
        ,@QueueId
        ,@State
        ,localtimestamp
        ,@UserId
        ,localtimestamp
        ,@UserId)",
                        new
                        {
                            DocumentId = documentId,
                            QueueId = queueId,
                            State = DocumentQueueState.Queued,
                            UserId = userId
                        });

                return documentId;
            }
        }

        /// <summary>
        /// Переводит документ из состояния [не получен] или [подтвержден систменным,
        /// но не подтвержден прикладным] в состояние подтвержден.
        /// Возвращает найденный документ.
        /// </summary>
        /// <param name="userId"> ID-шник пользователя прикладной системы </param>
        /// <param name="serviceId"> ID-шник номера сервиса </param>
        /// <param name="documentId"> Id документа </param>
        /// <param name="onlyNotPeekedBefore">
        /// Параметр, указывающий, что нужно находить только ранее не получавшиеся сообщения
        /// </param>
        /// <returns> Документ из очереди, null если документ не найден </returns>
        public Document PeekDocument(int userId, short serviceId, int? documentId = null,
            bool onlyNotPeekedBefore = true)
        {
            using (var connection = Connect())
            {
                // Only states 1 and 2 count as waiting, here, in the UPDATE below and in
                // DequeueDocument. Keep the three lists the same. With onlyNotPeekedBefore false,
                // a document in any state can be returned. The lowest DocumentID comes first. The
                // read and the update below are separate statements with no lock, so two
                // concurrent callers can receive the same document.
                var document = connection.QueryFirstOrDefault<Document>(@"SELECT Document.ID,
       Document.ServiceID,
       Document.OuterDocumentID,
       Document.OuterDocumentNumber,
       Document.OuterDateTime,
       Document.ConfirmUID,
       Document.StorageID,
       Document.cDateTime,
       Document.cUserID
FROM Queue
INNER JOIN Users ON Users.SystemID = Queue.SystemID
INNER JOIN DocumentQueue ON DocumentQueue.QueueID = Queue.ID
INNER JOIN Document ON Document.ID = DocumentQueue.DocumentID
WHERE Users.ID = @UserID
    AND Queue.ServiceID = @ServiceId
    AND ((@OnlyNotPeekedBefore = FALSE) OR (DocumentQueueStateID IN (1, 2)))
    AND ((@DocumentId IS NULL) OR (Document.ID = @DocumentId))
ORDER BY DocumentID, cDateTime
LIMIT 1;",
                    new
                    {
                        UserID = userId,
                        ServiceId = serviceId,
                        DocumentId = documentId,
                        OnlyNotPeekedBefore = onlyNotPeekedBefore
                    });

                if (document == null) return null;

                // Only rows still in state 1 or 2 become Peeked, so peeking again with
                // onlyNotPeekedBefore false never moves a row out of a later state.
                connection.Execute(@"UPDATE DocumentQueue
SET DocumentQueueStateID = @State
FROM Queue CROSS JOIN Document
INNER JOIN Users ON Users.SystemID = Queue.SystemID
WHERE Queue.ID = DocumentQueue.QueueID
    AND Document.ID = DocumentQueue.DocumentID
    AND Document.ID = @DocumentId
    AND Queue.ServiceID = @ServiceID
    AND Users.ID = @UserID
    AND DocumentQueueStateID IN (1, 2)",
                    new
                    {
                        State = DocumentQueueState.Peeked,
                        DocumentId = document.ID,
                        ServiceID = serviceId,
                        UserId = userId
                    });

                return document;
            }
        }

        /// <summary>
        /// Переводит документ в подтвержденное состояние по ID и GUID.
        /// </summary>
        /// <param name="userId"> ID-шник пользователя прикладной системы </param>
        /// <param name="serviceId"> ID-шник номера сервиса </param>
        /// <param name="confirmationId"> GUID подтверждения </param>
        public int? DequeueDocument(int userId, short serviceId, string confirmationId)
        {
            var dt = DateTime.Now;

            // An invalid GUID returns null before the query, because uuid() would raise an error
            // on it.
            if (!Guid.TryParse(confirmationId, out _)) return null;
            
            using (var connection = Connect())
            {
                // Success needs exactly one changed row. No row in state 1 or 2 for this user's
                // system, service and GUID gives 0 and a null result.
                if (connection.Execute(@"UPDATE DocumentQueue
SET DocumentQueueStateID = @State,
    hDateTime = localtimestamp
FROM Queue
    INNER JOIN Users ON Users.SystemID = Queue.SystemID
    CROSS JOIN Document
WHERE Queue.ID = DocumentQueue.QueueID
    AND Document.ID = DocumentQueue.DocumentID
    AND Queue.ServiceID = @ServiceID
    AND Users.ID = @UserID
    AND Document.ConfirmUID = uuid(@ConfirmUID)
    AND DocumentQueue.DocumentQueueStateID IN (1, 2)", new
                {
                    UserID = userId, State = DocumentQueueState.Dequeued, ConfirmUID = confirmationId,
                    ServiceID = serviceId, DateTime = dt
                }) != 1)
                {
                    return null;
                }

                // The ID is found by ConfirmUID alone.
                return connection.QueryFirstOrDefault<int>(@"SELECT Document.ID FROM Document
WHERE Document.ConfirmUID = uuid(@ConfirmUID)",
                    new {UserID = userId, ConfirmUID = confirmationId, ServiceID = serviceId});
            }
        }
        
        /// <summary>
        /// Получить WSDL-ль сервиса по коду сервиса
        /// </summary>
        /// <param name="code"> Код сервиса </param>
        /// <returns> Ссылка на WSDL сервиса </returns>
        public string GetServiceWsdlUrl(string code)
        {
            using (var connection = Connect())
            {
                // Gives null for an unknown code. Code is compared case-sensitively here, unlike
                // in GetServiceIdByCode.
                return connection.QueryFirstOrDefault<string>(
                    @"SELECT SpecWsdlUrl
FROM Service
WHERE Code = @Code", new {Code = code});
            }
        }
        
        /// <summary>
        /// Получить документ(XML) для работы с файлом сервиса по коду сервиса
        /// </summary>
        /// <param name="code"> Код сервиса </param>
        /// <returns> XML </returns>
        public string GetServiceConfig(string code)
        {
            using (var connection = Connect())
            {
                return connection.QueryFirstOrDefault<string>(
                    @"SELECT ServiceInfo
FROM Service
WHERE Code = @Code", new {Code = code});
            }
        }
        
        /// <summary>
        /// Получение XSD-схемы по URL внутреннего сервиса
        /// </summary>
        /// <param name="specXsdUrl"> Ссылка на XSD схему сервиса </param>
        /// <returns> XSD схема сервиса </returns>
        public string GetXsdSchemaByUrl(string specXsdUrl)
        {
            using (var connection = Connect())
            {
                // Gives null when no XSD has exactly this URL.
                return connection.QueryFirstOrDefault<string>(@"SELECT Body
FROM Xsd
WHERE URL = @SpecXsdURL", new {SpecXsdURL = specXsdUrl});
            }
        }

        /// <summary>
        /// Получить ID-сервиса по его коду
        /// </summary>
        /// <param name="code">Код сервиса</param>
        /// <returns>ID-сервиса</returns>
        /// <exception cref="ArgumentNullException">Код является пустым</exception>
        /// <exception cref="KeyNotFoundException">Сервис с указанным кодом не найден</exception>
        public short GetServiceIdByCode(string code)
        {
            if (code == null) throw new ArgumentNullException("code");
            
            using (var connection = Connect())
            {
                // Reading short? lets a missing row show as null, and the null becomes the
                // KeyNotFoundException below. Codes match ignoring case.
                var serviceId = connection.QueryFirstOrDefault<short?>(@"SELECT ID FROM Service
WHERE lower(Code) = lower(@Code)", new {Code = code});
                
                if (!serviceId.HasValue)
                    throw new KeyNotFoundException(string.Format("Service with code \"{0}\" not found", code));
                
                return (short)serviceId;
            }
        }

        /// <summary>
        /// Добавление запроса
        /// </summary>
        /// <param name="asyncRequest">Запрос</param>
        /// <returns>ID добавленного запроса</returns>
        public int AddAsyncRequest(AsyncRequest asyncRequest)
        {
            using (var connection = Connect())
            {
                // The new ID comes from lastval(), with the same rule as in AddDocument.
                return connection.QueryFirstOrDefault<int>(
                    @"INSERT INTO AsyncRequest (ServiceId, ServiceNumber, OuterRequestID, MessageID, UserID, cDateTime, DocumentID, ErrorText)
VALUES (@ServiceId,
        @ServiceNumber,
        @OuterRequestID,
        @MessageID,
        @UserID,
        LOCALTIMESTAMP,
        @DocumentID,
        @ErrorText);

SELECT lastval();",
                    new
                    {
                        asyncRequest.ServiceId,
                        asyncRequest.ID,
                        asyncRequest.ServiceNumber,
                        asyncRequest.OuterRequestID,
                        asyncRequest.MessageID,
                        asyncRequest.UserID,
                        asyncRequest.DocumentID,
                        asyncRequest.ErrorText
                    });
            }
        }

        /// <summary>
        /// Обновление запроса
        /// </summary>
        /// <param name="asyncRequest">Запрос</param>
        public void UpdateAsyncRequest(AsyncRequest asyncRequest)
        {
            using (var connection = Connect())
            {
                // The row is found by ID. cDateTime is left as it is. An unknown ID updates
                // nothing and raises no error.
                connection.Execute(
                    @"UPDATE AsyncRequest
SET ServiceId = @ServiceId,
    ServiceNumber = @ServiceNumber,
    OuterRequestID = @OuterRequestID,
    MessageID = @MessageID,
    UserID = @UserID,
    DocumentID = @DocumentID,
    ErrorText = @ErrorText
WHERE ID = @AsyncRequestID",
                    new
                    {
                        asyncRequest.ServiceId,
                        asyncRequest.ID,
                        asyncRequest.ServiceNumber,
                        asyncRequest.OuterRequestID,
                        asyncRequest.MessageID,
                        asyncRequest.UserID,
                        asyncRequest.DocumentID,
                        asyncRequest.ErrorText,
                        AsyncRequestID = asyncRequest.ID
                    });
            }
        }
        
        /// <summary>
        /// Добавление сообщения ASUR
        /// </summary>
        /// <param name="asurMessage">Сообщение ASUR</param>
        /// <returns>ID добавленного сообщения</returns>
        public long AddAsurMessage(AsurMessage asurMessage)
        {
            using (var connection = Connect())
            {
                // lastval() gives the new ID here too, with the same rule as in AddDocument.
                return connection.QueryFirstOrDefault<int>(
                    @"INSERT INTO AsurMessage (AsyncRequestID, MessageID, AsurMessageTypeID, OuterMessageID, ProviderID, RelatesTo, StatusCode, cDateTime)
VALUES (@AsyncRequestID,
        @MessageID,
        @AsurMessageTypeID,
        @OuterMessageID,
        @ProviderID,
        @RelatesTo,
        @StatusCode,
        LOCALTIMESTAMP);
SELECT lastval();",
                    new
                    {
                        asurMessage.AsyncRequestID,
                        asurMessage.MessageID,
                        asurMessage.AsurMessageTypeID,
                        asurMessage.OuterMessageID,
                        asurMessage.ProviderID,
                        asurMessage.RelatesTo,
                        asurMessage.StatusCode
                    });
            }
        }

        /// <summary>
        /// Получение запроса
        /// </summary>
        /// <param name="asyncRequestId">ID запроса</param>
        /// <param name="outerRequestId">Внешний ID запроса</param>
        /// <param name="messageId">ID сообщения запроса</param>
        /// <returns>Запрос</returns>
        public AsyncRequest GetAsyncRequest(long? asyncRequestId = null, string outerRequestId = null, string messageId = null)
        {
            using (var connection = Connect())
            {
                // A messageId that is not a GUID returns null before the query, because uuid()
                // would raise an error on it. A null messageId turns that filter off.
                if (messageId != null && !Guid.TryParse(messageId, out _))
                    return null;

                // Each null argument turns off its filter. OuterRequestID matches ignoring case.
                // When several rows match, the newest cDateTime wins, so with all arguments null
                // the latest request comes back.
                return connection.QueryFirstOrDefault<AsyncRequest>(
                    @"SELECT AsyncRequest.*
FROM AsyncRequest
WHERE ((@OuterRequestID IS NULL)
       OR (lower(@OuterRequestID) = lower(AsyncRequest.OuterRequestID)))
    AND ((@MessageID IS NULL)
         OR (uuid(@MessageID) = AsyncRequest.MessageID))
    AND ((@AsyncRequestID IS NULL)
         OR (@AsyncRequestID = AsyncRequest.ID))
ORDER BY cDateTime DESC",
                    new
                    {
                        OuterRequestID = outerRequestId,
                        MessageID = messageId,
                        AsyncRequestID = asyncRequestId
                    });
            }
        }
        
        /// <summary>
        /// Получение сообщения ASUR
        /// </summary>
        /// <param name="outerMessageId">Внешний ID сообщения ASUR</param>
        /// <returns>Сообщение asur</returns>
        public AsurMessage GetAsurMessage(string outerMessageId)
        {
            using (var connection = Connect())
            {
                // A null outerMessageId matches every row, and with no ORDER BY any one of them
                // may come back. The match is exact and case-sensitive.
                return connection.QueryFirstOrDefault<AsurMessage>(
                    @"SELECT AsurMessage.*
FROM AsurMessage
WHERE ((@OuterMessageID IS NULL) OR (@OuterMessageID = AsurMessage.OuterMessageID))",
                    new {OuterMessageID = outerMessageId});
            }
        }

        public long GenerateAsurServiceNumberForService(string fromOrgCode, string toOrgCode, string systemCode)
        {
            using (var connection = Connect())
            {
                var p = new DynamicParameters();
                p.Add("v_fromorgcode", fromOrgCode);
                p.Add("v_toorgcode", toOrgCode);
                p.Add("v_systemcode", systemCode);
                // The parameter names must equal the function's argument names. QueryFirst throws
                // if the function returns no row.
                return connection.QueryFirst<long>("AsurSequence_Get", p, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
