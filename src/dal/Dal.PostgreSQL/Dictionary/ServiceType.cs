namespace Dal.PostgreSQL.Dictionary
{
    /// <summary>
    /// Тип сервиса
    /// </summary>
    public enum ServiceType
    {
    }
}
