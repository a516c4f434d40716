using System;

namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Документ
    /// </summary>
    public class Document
    {
        /// <summary>
        /// ID
        /// </summary>
        public int ID;

        /// <summary>
        /// Номер внешнего документа
        /// </summary>
        public string OuterDocumentNumber;

        /// <summary>
        /// ID сервиса
        /// </summary>
        public int ServiceID;

        /// <summary>
        /// ID внешнего документа
        /// </summary>
        public string OuterDocumentID;

        /// <summary>
        /// GUID документа в хранилище
        /// </summary>
        public Guid StorageId;

        /// <summary>
        /// Дата/время внешнего документа
        /// </summary>
        public DateTime? OuterDateTime;
        
        /// <summary>
        /// Дата/время создания
        /// </summary>
        public DateTime cDateTime;
        
        /// <summary>
        /// GUID документа
        /// </summary>
        public Guid ConfirmUID;
        
        /// <summary>
        /// ID пользователя
        /// </summary>
        public short cUserID;
    }
}
