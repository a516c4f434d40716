/*
 * Settings read by U_007_315_316 through Custom: OdopmCatalogId becomes CatalogId, and each
 * field-named string becomes the Key paired with the billboard tag of the same name.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace SelroTia.Services.U_007
{
	public class U_007_315_316Config
	{
		/// <summary>
		/// These ids fill the DicId of the AdmArea and District DicItem entries, next to their
		/// keys.
		/// </summary>
		public int AdmArea_DicId { get; set; }
		public int District_DicId { get; set; }
		public int OdopmCatalogId { get; set; }

		public string PptAct { get; set; }
		public string PptUsr { get; set; }
		public string PptPwd { get; set; }
		public string PptEndpointAddress { get; set; }
		public string FileExtension { get; set; }


		public string system_object_id { get; set; }
		public string UIDNFTN { get; set; }
		public string DOC_NUM { get; set; }
		public string DOC_DATE { get; set; }
		public string TIP_DOC { get; set; }
		public string Location { get; set; }
		public string Address { get; set; }
		public string AdmArea { get; set; }
		public string District { get; set; }
		public string ZAYAVITEL { get; set; }
	}
}
