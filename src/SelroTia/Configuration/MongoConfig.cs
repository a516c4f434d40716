namespace SelroTia.Configuration
{
    /// <summary>
    /// MongoDB storage settings, currently only the files collection name.
    /// </summary>
    public class MongoConfig
    {
        /// <summary>
        /// Имя коллекции файлов
        /// </summary>
        public string FilesCollection { get; set; }
    }
}
