namespace Dal.PostgreSQL.Entity
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public class User
    {
        /// <summary>
        /// ID
        /// </summary>
        public short ID;

        /// <summary>
        /// Название пользователя (то, что нужно отображать)
        /// </summary>
        public string Name;

        /// <summary>
        /// Логин пользователя. На логин накладывается уникальность в БД.
        /// </summary>
        public string Login;

        /// <summary>
        /// bcrypt-хэш с солью от MD5-хэша пароля пользователя (пусто - пароль не задан)
        /// </summary>
        public string PasswordHash;
        
        /// <summary>
        /// ID внешней системы
        /// </summary>
        public short SystemID;
    }
}
