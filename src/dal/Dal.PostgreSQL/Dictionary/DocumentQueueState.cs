namespace Dal.PostgreSQL.Dictionary
{
    /// <summary>
    /// Перечень актуального состояния документа в очереди
    /// </summary>
    public enum DocumentQueueState
    {
        /// <summary>
        /// Документ помещен в очередь
        /// </summary>
        Queued = 1,
        
        /// <summary>
        /// Документ получен
        /// </summary>
        Peeked = 2,
        
        /// <summary>
        /// Документ подтвержден
        /// </summary>
        Dequeued = 3,
        
        /// <summary>
        /// Ошибка обработки документа
        /// </summary>
        Error = 4
    }
}
