using System;
using Dal.PostgreSQL.Dictionary;

namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Асинхронный запрос
    /// </summary>
    public class AsyncRequest
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public long ID;

        /// <summary>
        /// Номер запроса
        /// </summary>
        public string ServiceNumber;

        /// <summary>
        /// Внешний ID запроса
        /// </summary>
        public string OuterRequestID;
        
        /// <summary>
        /// Идентификатор сервиса
        /// </summary>
        public short ServiceId;
        
        /// <summary>
        /// Идентификатор сообщения
        /// </summary>
        public Guid MessageID;
        
        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public short UserID;

        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime cDateTime;
        
        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public int? DocumentID;
        
        /// <summary>
        /// Текст ошибки
        /// </summary>
        public string ErrorText;
    }
}
