using System;
using Dal.PostgreSQL.Dictionary;

namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Сервис ИС
    /// </summary>
    public class Service
    {
        /// <summary>
        /// ID
        /// </summary>
        public short ID;

        /// <summary>
        /// Код сервиса
        /// </summary>
        public string Code;

        /// <summary>
        /// Название сервиса
        /// </summary>
        public string Name;

        /// <summary>
        /// Тип сервиса
        /// </summary>
        public ServiceType ServiceTypeID;

        /// <summary>
        /// Описание сервиса, ссылка на спецификацию
        /// </summary>
        public string SpecDocURL;
        
        /// <summary>
        /// Схема сообщений сервиса
        /// </summary>
        public string SpecXsdURL;
        
        /// <summary>
        /// Сервис-поставщик
        /// </summary>
        public short SupplierServiceID;
        
        /// <summary>
        /// Орг-я, поддерживающая сервис
        /// </summary>
        public short SupplierOrganizationID;
        
        /// <summary>
        /// Дата начала функционирования сервиса
        /// </summary>
        public DateTime FromDateTime;
        
        /// <summary>
        /// Дата окончания функционирования сервиса
        /// </summary>
        public DateTime? ToDateTime;
        
        /// <summary>
        /// ID сервиса, пришедшего на смену настоящему
        /// </summary>
        public short? NextServiceID;
        
        /// <summary>
        /// Комментарии
        /// </summary>
        public string Comment;
    }
}
