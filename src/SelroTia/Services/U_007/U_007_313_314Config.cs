/*
 * Settings holder with no behaviour: two integer identifiers, five Ppt and file settings, and
 * eight strings named after document fields, all exposed as public auto-properties with no
 * defaults or checks.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace SelroTia.Services.U_007
{
	public class U_007_313_314Config
	{
		public int VID_PPT_DicId { get; set; }
		public int OdopmCatalogId { get; set; }

		public string PptAct { get; set; }
		public string PptUsr { get; set; }
		public string PptPwd { get; set; }
		public string PptEndpointAddress { get; set; }
		public string FileExtension { get; set; }


		/// <summary>
		/// These strings carry field names; in the sibling 315_316 config the same kind of value is
		/// written out as an Item Key.
		/// </summary>
		public string system_object_id { get; set; }
		public string UIDNFTN { get; set; }
		public string DOC_NUM { get; set; }
		public string DOC_DATE { get; set; }
		public string NAME { get; set; }
		public string VID_PPT { get; set; }
		public string VID_DOC { get; set; }
		public string FILE { get; set; }
	}
}
