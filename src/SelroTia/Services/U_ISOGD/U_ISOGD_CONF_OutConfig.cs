// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_ISOGD
{
    public class U_ISOGD_CONF_OutConfig
    {
        /// <summary>
        /// Plain settings holder with one CaseType value. It stays null when the setting is absent.
        /// </summary>
        public string CaseType { get; set; }
    }
}
