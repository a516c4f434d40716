/*
 * Holds the settings of S_018_001_03, read through ServiceConfig.Custom: signing endpoints, header
 * party codes and names, and response contact details.
 */
namespace SelroTia.Services.S_018_001_03
{
    public class S_018_001_03Config
    {
        public string AnonymusLogin { get; set; }
        public string AnonymusPassword { get; set; }
        /// <summary>
        /// VerifyingServiceUrl goes to VerifyXml for incoming requests, and SignServiceUrl goes to
        /// SignXml for every signed reply.
        /// </summary>
        public string VerifyingServiceUrl { get; set; }
        public string SignServiceUrl { get; set; }
        public string SenderCode { get; set; }
        public string SenderName { get; set; }
        public string RecipientCode { get; set; }
        public string RecipientName { get; set; }
        public string OriginatorCode { get; set; }
        public string OriginatorName { get; set; }
        public string ServiceMnemonic { get; set; }
        public string ServiceVersion { get; set; }
        public string TypeCode { get; set; }
        public string ExchangeType { get; set; }
        /// <summary>
        /// These contact and department values appear only when WrapAppData is called with
        /// includeResponsible true.
        /// </summary>
        public string ResponsibleLastName { get; set; }
        public string ResponsibleFirstName { get; set; }
        public string ResponsiblePhone { get; set; }
        public string ResponsibleEmail { get; set; }
        public string DepartmentName { get; set; }
    }
}
