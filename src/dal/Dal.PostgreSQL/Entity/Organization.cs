namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Организации
    /// </summary>
    public class Organization
    {
        /// <summary>
        /// ID
        /// </summary>
        public int ID;

        /// <summary>
        /// Наименование
        /// </summary>
        public string Name;

        /// <summary>
        /// Комментарии
        /// </summary>
        public string Comment;
    }
}
