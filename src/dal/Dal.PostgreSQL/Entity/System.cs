namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Прикладная система
    /// </summary>
    public class System
    {
        /// <summary>
        /// ID
        /// </summary>
        public short ID;

        /// <summary>
        /// Код ИС (ыт-инспектор).(OID), толстый слой
        /// </summary>
        public string Code;
        
        /// <summary>
        /// Наименование ИС/УЦ
        /// </summary>
        public string Name;
        
        /// <summary>
        /// Владельцы, ф.л.о
        /// </summary>
        public string Owner;
        
        /// <summary>
        /// Владельцы, телефоны
        /// </summary>
        public string OwnerContact;
        
        /// <summary>
        /// Сопровождение, ф.л.о.
        /// </summary>
        public string Support;
        
        /// <summary>
        /// Сопровождение, телефоны
        /// </summary>
        public string SupportContact;
        
        /// <summary>
        /// Описание
        /// </summary>
        public string Comment;
    }
}
