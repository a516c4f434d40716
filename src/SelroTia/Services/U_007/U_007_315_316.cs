/*
 * Turns a billboardsList request into one Transform document per billboard, ready for the ODOPM
 * catalog. GetOdopmRequestDocuments parses request.Content, selects every billboard child of the
 * root in the _billBoards namespace and maps each one through WrapBillBoard. WrapBillBoard reads
 * the billboard's child values and pairs each with a key taken from the injected config's Custom
 * settings. It also maps the billboard's action onto a catalog action. Both this method and
 * OdopmRequestDocumentElementName override members of U_ODOPM_In. The config is stored once in the
 * constructor and then read for every billboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage;
using Storage.Mongo;
using IDal = Dal.PostgreSQL.IDal;

namespace SelroTia.Services.U_007
{
	/// <summary>
	/// [ДО-ДПМ] обработать заявление о предоставлении услуги - 23093
	/// </summary>
	public class U_007_315_316 : U_ODOPM_In
	{
		/// <summary>
		/// Per-service settings whose Custom part supplies the catalog id, dictionary ids and every
		/// Key written by WrapBillBoard.
		/// </summary>
		private ServiceConfig<U_007_315_316, U_007_315_316Config> U_007_315_316Config;

		/// <summary>
		/// Fixed name handed to the base class through this override; U_ODOPM_383 returns an empty
		/// string here instead.
		/// </summary>
		protected override string OdopmRequestDocumentElementName
			=> "дизайн-проекта размещения вывесок";

		/// <summary>
		/// Both XPath queries bind the prefix ns1 to this namespace, so a billboardsList without
		/// this exact xmlns matches nothing and yields an empty array.
		/// </summary>
		private XNamespace _billBoards = "http://bus.portal.example/007/Billboards/v1.1";


		public U_007_315_316
			(
				IBusClient bus,
				IDal dal,
				IMemoryCache configCache,
				ILoggerFactory logger,
				StorageMongo storage,
				ServiceXmlUrlResolver<U_007_315_316> xmlResolver,
				ServiceConfig<U_007_315_316, U_007_315_316Config> serviceConfig
			)
			: base(bus, dal, configCache, logger, storage, xmlResolver)
		{
			U_007_315_316Config = serviceConfig;
		}

		/// <summary>
		/// Malformed XML throws in Parse, and a well-formed list with no billboards gives an empty
		/// array. ToArray wraps every billboard right away, so one bad billboard fails the whole
		/// call.
		/// </summary>
		protected override IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
		{
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("ns1", _billBoards.NamespaceName);

			var requestDocument = XDocument.Parse(request.Content);

			return requestDocument.XPathSelectElements("/ns1:billboardsList/ns1:billboard", ns).Select(WrapBillBoard).ToArray();
		}

		private XDocument WrapBillBoard(XElement billBoard)
		{
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("ns1", _billBoards.NamespaceName);

			// Both "added" and "modified" become "added", so an update is sent as an addition, and
			// "deleted" passes through. Any other value throws, including a case variant such as
			// "Added".
			Func<string, string> ConvertAction = (action) =>
			{
				switch (action)
				{
					case "added":
					case "modified":
						return "added";
					case "deleted":
						return "deleted";
					default:
						throw new ArgumentException($"Action {action} не поддерживается");
				}
			};
			// True only when the child exists and has non-empty text. GetTag below throws only
			// when the element is missing, so an empty element yields "" rather than an error.
			Func<string, bool> HasTag = (tagname) =>
			{
				return !string.IsNullOrEmpty(billBoard.XPathSelectElement($"ns1:{tagname}", ns)?.Value);
			};
			Func<string, string> GetTag = (tagname) =>
			{
				var value = billBoard.XPathSelectElement($"ns1:{tagname}", ns)?.Value;
				if (value == null)
				{
					throw new ArgumentException($"{tagname} не задан в вывеске");
				}

				return value;
			};

			// UIDNFTN is written twice: once as the Pk item keyed by system_object_id and once as
			// its own item. GetTag calls run in argument order, so the first missing tag (DOC_NUM
			// comes first) decides the exception message. When ZAYAVITEL is absent or empty the
			// conditional yields null, which the XElement constructor skips, so Items holds seven
			// entries instead of eight.
			var ODOPMXml = new XDocument(
				new XElement("Transform",
					new XElement("ServiceId", Id),
					new XElement("Data",
						new XElement("OdopmMessage",
							//идентификатор на стороне Odopm
							new XElement("DOC_NUM", GetTag("DOC_NUM")),
							new XElement("Catalog",
								new XElement("CatalogId", U_007_315_316Config.Custom.OdopmCatalogId),
								new XElement("ItemAction", ConvertAction(GetTag("Action"))),
								//значения полей документа
								new XElement("Items",
									new XElement("Item",
										new XElement("Comment", "system_object_id"),
										new XElement("Key", U_007_315_316Config.Custom.system_object_id),
										new XElement("Value", GetTag("UIDNFTN")),
										new XElement("Pk", true)
									),
									new XElement("Item",
										new XElement("Comment", "UIDNFTN"),
										new XElement("Key", U_007_315_316Config.Custom.UIDNFTN),
										new XElement("Value", GetTag("UIDNFTN"))
									),
									new XElement("Item",
										new XElement("Comment", "DOC_NUM"),
										new XElement("Key", U_007_315_316Config.Custom.DOC_NUM),
										new XElement("Value", GetTag("DOC_NUM"))
									),
									new XElement("Item",
										new XElement("Comment", "DOC_DATE"),
										new XElement("Key", U_007_315_316Config.Custom.DOC_DATE),
										new XElement("Value", GetTag("DOC_DATE"))
									),
									new XElement("Item",
										new XElement("Comment", "TIP_DOC"),
										new XElement("Key", U_007_315_316Config.Custom.TIP_DOC),
										new XElement("Value", GetTag("TIP_DOC"))
									),
									new XElement("Item",
										new XElement("Comment", "Location"),
										new XElement("Key", U_007_315_316Config.Custom.Location),
										new XElement("Value", GetTag("Location"))
									),
									new XElement("Item",
										new XElement("Comment", "Address"),
										new XElement("Key", U_007_315_316Config.Custom.Address),
										new XElement("Value", GetTag("Address"))
									),
									HasTag("ZAYAVITEL")
									? new XElement("Item",
											new XElement("Comment", "ZAYAVITEL"),
											new XElement("Key", U_007_315_316Config.Custom.ZAYAVITEL),
											new XElement("Value", GetTag("ZAYAVITEL"))
										)
									: null
								),
								//значения полей справочников документа
								new XElement("DicItems",
									new XElement("DicItem",
										new XElement("Comment", "AdmArea"),
										new XElement("Key", U_007_315_316Config.Custom.AdmArea),
										new XElement("Value", GetTag("AdmArea")),
										new XElement("DicId", U_007_315_316Config.Custom.AdmArea_DicId)
									),
									new XElement("DicItem",
										new XElement("Comment", "District"),
										new XElement("Key", U_007_315_316Config.Custom.District),
										new XElement("Value", GetTag("District")),
										new XElement("DicId", U_007_315_316Config.Custom.District_DicId)
									)
								)
							)
						)
					)
				)
			);

			return ODOPMXml;
		}
	}
}
