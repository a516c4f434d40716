/*
 * Settings read by U_ODOPM_383 through Custom: OdopmCatalogId becomes CatalogId, and each string
 * is the Key paired with the conclusion element of the same name.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace SelroTia.Services.U_007
{
	public class U_ODOPM_383Config
	{
		public int OdopmCatalogId { get; set; }

		public string system_object_id { get; set; }
		public string ID { get; set; }
		public string RegisterNumber { get; set; }
		public string CaseNumber { get; set; }
		public string ObjectLocation { get; set; }
		public string ObjectName { get; set; }
		public string Applicant { get; set; }
		public string ProjectOrganization { get; set; }
		public string ExaminationResult { get; set; }
	}
}
