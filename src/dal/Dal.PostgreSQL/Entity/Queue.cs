namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Queue
    /// </summary>
    public class Queue
    {
        /// <summary>
        /// ID
        /// </summary>
        public short ID;
        
        /// <summary>
        /// ID внешнего сервиса
        /// </summary>
        public short ServiceID;
        
        /// <summary>
        /// ID прикладной системы
        /// </summary>
        public short SystemID;
    }
}
