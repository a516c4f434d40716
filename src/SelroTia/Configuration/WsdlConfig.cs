namespace SelroTia.Configuration
{
    /// <summary>
    /// Settings for the WSDL files rewritten on each call.
    /// </summary>
    public class WsdlConfig
    {
        /// <summary>
        /// Папка, где будет создаваться wsdl для перезаписи адреса сервиса при каждом вызове контроллера
        /// </summary>
        public string BasePath { get; set; }
    }
}
