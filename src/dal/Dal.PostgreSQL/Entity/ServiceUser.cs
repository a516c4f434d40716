namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Пользователь сервиса
    /// </summary>
    public class ServiceUser
    {
        /// <summary>
        /// ID сервиса ИС
        /// </summary>
        public short ServiceID;
        
        /// <summary>
        /// ID пользователя сервиса ИС
        /// </summary>
        public short UserID;
        
        /// <summary>
        /// Запись действующая?
        /// </summary>
        public bool Enabled;
    }
}
