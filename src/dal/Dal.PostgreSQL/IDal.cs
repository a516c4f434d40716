using System.Collections.Generic;
using Dal.PostgreSQL.Entity;

namespace Dal.PostgreSQL
{
    public interface IDal
    {
        #region Документ

        /// <summary>
        /// Получение документа по ID или GUID
        /// </summary>
        /// <param name="documentId"> ID документа </param>
        /// <param name="confirmUid"> GUID документа </param>
        /// <returns> Документ, null если не найден </returns>
        Document GetDocument(int? documentId = null, string confirmUid = null);

        #endregion

        #region Авторизация в АС РУР

        /// <summary>
        /// Авторизация по логину и пароль
        /// </summary>
        /// <param name="serviceId"> ID-шник сервиса </param>
        /// <param name="login"> Логин </param>
        /// <param name="PasswordMd5"> Хэш пароля </param>
        /// <returns> Пользователь </returns>
        User AuthorizeByLoginAndPasswordHash(int serviceId, string login, string PasswordMd5);
        
        /// <summary>
        /// Авторизация по цепочке сертификатов в АС РУР
        /// </summary>
        /// <param name="serviceId"> ID-шник сервиса </param>
        /// <param name="outerLogin"> Внешний логин </param>
        /// <param name="certificateHashes"> Хэши сертификатов </param>
        /// <returns> Пользователь </returns>
        User AuthorizeByOuterLoginAndCertificateHash(int serviceId, string outerLogin,
            params string[] certificateHashes);

        #endregion
       
        /// <summary>
        /// Добавляет документ в таблицу документов
        /// </summary>
        /// <param name="requestId"> GUID </param>
        /// <param name="document"> Объект документа </param>
        /// <returns> id документа </returns>
        int AddDocument(string requestId, Document document);

        /// <summary>
        /// Ставит сообщение в очередь по ID документа и номеру сервиса.
        /// </summary>
        /// <param name="documentId"> ID документа </param>
        /// <param name="serviceId"> ID-шник сервиса </param>
        /// <param name="userId"> ID-шник пользователя, от которого ставится документ (null если аноним) </param>
        /// <returns> id документа </returns>
        int EnqueueDocument(int documentId, int serviceId, int? userId);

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
        Document PeekDocument(int userId, short serviceId, int? documentId = null,
            bool onlyNotPeekedBefore = true);

        /// <summary>
        /// Переводит документ в подтвержденное состояние по ID и GUID.
        /// </summary>
        /// <param name="userId"> ID-шник пользователя прикладной системы </param>
        /// <param name="serviceId"> ID-шник номера сервиса </param>
        /// <param name="confirmationId"> GUID подтверждения </param>
        /// <returns> Id документа </returns>
        int? DequeueDocument(int userId, short serviceId, string confirmationId);

        /// <summary>
        /// Получить WSDL-ль сервиса по коду сервиса
        /// </summary>
        /// <param name="code"> Код сервиса </param>
        /// <returns> Ссылка на WSDL сервиса </returns>
        string GetServiceWsdlUrl(string code);

        /// <summary>
        /// Получить документ(XML) для работы с файлом сервиса по коду сервиса
        /// </summary>
        /// <param name="code"> Код сервиса </param>
        /// <returns> XML </returns>
        string GetServiceConfig(string code);
        
        /// <summary>
        /// Получение XSD-схемы по URL внутреннего сервиса
        /// </summary>
        /// <param name="specXsdUrl"> Ссылка на XSD схему сервиса </param>
        /// <returns> XSD схема сервиса </returns>
        string GetXsdSchemaByUrl(string specXsdUrl);

        /// <summary>
        /// Получить ID-сервиса по его коду
        /// </summary>
        /// <param name="code">Код сервиса</param>
        /// <returns>ID-сервиса</returns>
        /// <exception cref="KeyNotFoundException">Сервис с указанным кодом не найден</exception>
        short GetServiceIdByCode(string code);

        /// <summary>
        /// Добавление запроса
        /// </summary>
        /// <param name="asyncRequest">Запрос</param>
        /// <returns>ID добавленного запроса</returns>
        int AddAsyncRequest(AsyncRequest asyncRequest);

        /// <summary>
        /// Обновление запроса
        /// </summary>
        /// <param name="asyncRequest">Запрос</param>
        void UpdateAsyncRequest(AsyncRequest asyncRequest);

        /// <summary>
        /// Добавление сообщения АСУР
        /// </summary>
        /// <param name="asurMessage">Сообщение АСУР</param>
        /// <returns>ID добавленного сообщения</returns>
        long AddAsurMessage(AsurMessage asurMessage);

        /// <summary>
        /// Получение запроса
        /// </summary>
        /// <param name="asyncRequestId">ID запроса</param>
        /// <param name="outerRequestId">Внешний ID запроса</param>
        /// <param name="messageId">ID сообщения запроса</param>
        /// <returns>Запрос</returns>
        AsyncRequest GetAsyncRequest(long? asyncRequestId = null, string outerRequestId = null, string messageId = null);

        /// <summary>
        /// Получение сообщения АСУР
        /// </summary>
        /// <param name="outerMessageId">Внешний ID сообщения АСУР</param>
        AsurMessage GetAsurMessage(string outerMessageId);
        
        /// <summary>
        /// Получить номер сервиса для взаимодействия из системы fromOrgCode в систему toOrgCode
        /// </summary>
        /// <param name="fromOrgCode">Код системы-инициатора</param>
        /// <param name="toOrgCode">Код системы-получателя</param>
        /// <param name="systemCode">Код сервиса</param>
        /// <returns>Номер сервиса</returns>
        long GenerateAsurServiceNumberForService(string fromOrgCode, string toOrgCode, string systemCode);
    }
}
