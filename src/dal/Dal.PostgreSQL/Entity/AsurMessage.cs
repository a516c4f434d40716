using System;
using Dal.PostgreSQL.Dictionary;

namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Тип сообщения АСУР
    /// </summary>
    public class AsurMessage
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public long ID;
        
        /// <summary>
        /// Идентификатор запроса
        /// </summary>
        public long AsyncRequestID;
        
        /// <summary>
        /// Идентификатор сообщения
        /// </summary>
        public string MessageID;
        
        /// <summary>
        /// Идентификатор типа сообщения
        /// </summary>
        public byte AsurMessageTypeID;
        
        /// <summary>
        /// Идентификатор внешнего сообщения
        /// </summary>
        public string OuterMessageID;
        
        /// <summary>
        /// Идентификатор сервиса
        /// </summary>
        public string ProviderID;
        
        /// <summary>
        /// Идентификатор сообщения, на которое отвечаем
        /// </summary>
        public long? RelatesTo;
        
        /// <summary>
        /// Код ошибки сообщения
        /// </summary>
        public int? StatusCode;
        
        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime cDateTime;
    }
}
