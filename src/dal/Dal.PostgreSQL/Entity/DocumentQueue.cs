using System;
using Dal.PostgreSQL.Dictionary;

namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// DocumentQueue
    /// </summary>
    public class DocumentQueue
    {
        /// <summary>
        /// ID документа
        /// </summary>
        public int DocumentID;

        /// <summary>
        /// ID очереди каналов проекта
        /// </summary>
        public short QueueID;
        
        /// <summary>
        /// ID документа в очереди
        /// </summary>
        public DocumentQueueState DocumentQueueStateID;
        
        /// <summary>
        /// Пользователь, создавший запись
        /// </summary>
        public short cUserID;
        
        /// <summary>
        /// Дата создания записи
        /// </summary>
        public DateTime cDateTime;
        
        /// <summary>
        /// Дата последнего редактирования записи
        /// </summary>
        public DateTime hDateTime;
    }
}
