/*
 * Turns an incoming request into "Transform" XML documents that describe catalog records, with
 * catalog ids, item keys and dictionary ids taken from the injected configuration.
 * GetOdopmRequestDocuments parses the request content and passes each matching infoWrapperIn
 * element to WrapInfoIn. WrapInfoIn builds a main catalog and adds catalogs for developer info,
 * for each permission and for each group of permission files when the input has them. GetDocument
 * then adds an outer document id and number to the base document. A missing required tag, an
 * unknown action code or a badly formatted date throws, so no partial document is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Storage.Mongo;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using RawRabbit;
using Microsoft.Extensions.Options;

namespace SelroTia.Services.U_007
{
	/// <summary>
	/// Overrides three hooks of the U_ODOPM_In base: the request element name, how request
	/// documents are split out and built, and how the resulting Document is extended.
	/// </summary>
	public class U_003_322_323 : U_ODOPM_In
	{
		/// <summary>
		/// Supplies, through Custom, every catalog id, item key, dictionary id and permission-file
		/// name and extension written into the transform.
		/// </summary>
		public readonly ServiceConfig<U_003_322_323, U_003_322_323Config> U_003_322_323Config;

		/// <summary>
		/// Gives the base class a fixed element name; the value is a constant, not read from
		/// configuration.
		/// </summary>
		protected override string OdopmRequestDocumentElementName
		{
			get
			{
				return "ППТ";
			}
		}

		/// <summary>
		/// Namespace of the incoming wrapper elements, bound to the "ns1" prefix in the XPath
		/// queries below.
		/// </summary>
		private XNamespace _docIn = "http://bus.registry.example/003/U_003_322_IN/v1.1";
		/// <summary>
		/// Namespace of the nested document, developer-info and permission elements, bound to the
		/// "inc" prefix.
		/// </summary>
		private XNamespace _doc = "http://bus.registry.example/003/U_003_322_323/v1.1";

		/// <summary>
		/// Passes the shared infrastructure to the base class and keeps only the service-specific
		/// configuration here.
		/// </summary>
		public U_003_322_323(
			IBusClient bus,
			IDal dal,
			IMemoryCache configCache,
			ILoggerFactory logger,
			StorageMongo storage,
			ServiceXmlUrlResolver<U_003_322_323> xmlResolver,
			ServiceConfig<U_003_322_323, U_003_322_323Config> serviceConfig
		) : base(bus, dal, configCache, logger, storage, xmlResolver)
		{
			U_003_322_323Config = serviceConfig;
		}

		/// <summary>
		/// Reads the two outer values by absolute path from the root of the given request document.
		/// The null-conditional Value leaves a property null, rather than throwing, when an element
		/// is absent.
		/// </summary>
		protected override Document GetDocument(AsyncRequest asyncRequest, XDocument odopmRequest)
		{
			var document = base.GetDocument(asyncRequest, odopmRequest);
			document.OuterDocumentID = odopmRequest.XPathSelectElement("/OdopmDocument/DocumentId")?.Value;
			document.OuterDocumentNumber = odopmRequest.XPathSelectElement("/OdopmDocument/DocumentNumber")?.Value;
			return document;
		}
		/// <summary>
		/// The path is absolute, so it matches at most one element: the document element, and only
		/// when it is infoWrapperIn in the input namespace. Any other root gives an empty list.
		/// Malformed content makes XDocument.Parse throw.
		/// </summary>
		protected override IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
		{
			// XPath cannot match namespaced names without a prefix mapping, so "ns1" is bound to
			// the input namespace.
			var namespaceManager = new XmlNamespaceManager(new NameTable());
			namespaceManager.AddNamespace("ns1", _docIn.NamespaceName);
			return XDocument.Parse(request.Content).XPathSelectElements("/ns1:infoWrapperIn", namespaceManager).Select(WrapInfoIn).ToList();
		}

		/// <summary>
		/// Defines small lookup helpers first and then builds the whole tree in one expression.
		/// Arguments are evaluated in order, so the first missing required tag stops the build with
		/// its ArgumentException.
		/// </summary>
		private XDocument WrapInfoIn(XElement infoWrapperIn)
		{
			// "ns1" addresses the wrapper's own children and "inc" addresses elements inside the
			// nested document.
			var namespaceManager = new XmlNamespaceManager(new NameTable());
			namespaceManager.AddNamespace("ns1", _docIn.NamespaceName);
			namespaceManager.AddNamespace("inc", _doc.NamespaceName);

			// Maps the input delete flag to the ItemAction text: "1" gives "deleted", "0" gives
			// "added", and any other value, including "true", throws.
			Func<string, string> convertAction = (action) =>
			{
				switch (action)
				{
					case "1":
						return "deleted";
					case "0":
						return "added";
					default:
						throw new ArgumentException(string.Format("Действие {0} не поддерживается", action));
				}
			};

			// Reads a direct ns1 child of the wrapper. A missing element throws, but an empty
			// element returns an empty string.
			Func<string, string> getTagValue = (tagname) =>
			{
				var val = infoWrapperIn.XPathSelectElement($"ns1:{tagname}", namespaceManager)?.Value;
				if (val == null)
				{
					throw new ArgumentException($"{tagname} не задан в объекте");
				}
				return val;
			};

			// Matches by local name at any depth and in any namespace, so ParentEntries or
			// ChildEntries elements nested anywhere in the wrapper are all collected in document
			// order.
			Func<string, IEnumerable<XElement>> getTags =
			(tagname) => infoWrapperIn.Descendants().Where(e => e.Name.LocalName == tagname);

			// True only when the element exists and has non-empty text. Optional items are
			// therefore left out for empty tags, while required items read through getDocTag keep
			// an empty Value.
			Func<string, bool> hasDocTag =
			(tagname) =>
				!string.IsNullOrEmpty(infoWrapperIn.XPathSelectElement($"ns1:document/inc:{tagname}", namespaceManager)?.Value);

			// Required-field reader for the nested document. It throws only when the element is
			// absent, so empty text passes through.
			Func<string, string> getDocTag =
			(tagname) =>
			{
				var val = infoWrapperIn.XPathSelectElement($"ns1:document/inc:{tagname}", namespaceManager)?.Value;
				if (val == null)
				{
					throw new ArgumentException($"{tagname} не задан в документе");
				}
				return val;
			};

			// Same non-empty test as hasDocTag, one level deeper under DeveloperInfo; it gates the
			// optional OrgForm dictionary item.
			Func<string, bool> hasDevInfoTag =
			(tagname) =>
				!string.IsNullOrEmpty(infoWrapperIn.XPathSelectElement($"ns1:document/inc:DeveloperInfo/inc:{tagname}", namespaceManager)?.Value);

			// Unlike the other getters, this never throws and returns null for a missing tag,
			// which yields an empty Value element.
			Func<string, string> getDevInfoTag =
			(tagname) =>
			{
				return infoWrapperIn.XPathSelectElement($"ns1:document/inc:DeveloperInfo/inc:{tagname}", namespaceManager)?.Value;
			};

			// Gates the whole developer-info catalog. Without a non-empty OrgName, no developer
			// catalog is emitted, even if other DeveloperInfo fields are present.
			var isOrgExists = !string.IsNullOrEmpty(infoWrapperIn.XPathSelectElement($"ns1:document/inc:DeveloperInfo/inc:OrgName", namespaceManager)?.Value);
			// Each element here becomes its own permission catalog, in document order.
			var permissions = infoWrapperIn.XPathSelectElements($"ns1:document/inc:Permission", namespaceManager).ToArray();
			// Collects file elements from all permissions together; they are regrouped below by
			// their parent's PermissionNumber.
			var permissionFiles = infoWrapperIn.XPathSelectElements($"ns1:document/inc:Permission/inc:PermissionFile", namespaceManager).ToArray();

			// Reads a required child of a given permission element rather than of the wrapper, so
			// the same helper serves both permissions and, through Parent, permission files.
			Func<XElement, string, string> getTagPermission =
			(parentElement, tagname) =>
			{
				var val = parentElement.XPathSelectElement($"inc:{tagname}", namespaceManager)?.Value;
				if (val == null)
				{
					throw new ArgumentException($"{tagname} не задан в разрешении");
				}
				return val;
			};

			// Rewrites an ISO-style yyyy-MM-dd value into day.month.year order. Any other shape,
			// including a time part, throws FormatException.
			Func<string, string> convertDate =
				(d) => DateTime.ParseExact(d, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("dd.MM.yyyy");

			// The same id fills DOC_NUM, the main catalog's primary key and the global key of each
			// child catalog, linking them together.
			var documentId = getTagValue("documentID");
			// Computed once and copied into the ItemAction of every catalog, so all parts of one
			// wrapper are added or deleted together.
			var action = convertAction(getTagValue("delete"));
			// LINQ to XML skips null content, so each "? … : null" branch simply drops an item,
			// and sequences from Select are flattened in as sibling elements. Data holds, in
			// order, the main catalog, the optional developer catalog, one catalog per permission
			// and one per permission-file group. A permission catalog's key is its
			// PermissionNumber and its global key is documentId. File catalogs are keyed by the
			// number plus "-file". For example, two Permission elements numbered A (two files) and
			// B (one file) give two file catalogs, with A's FileInfo holding two File entries,
			// each taking its Content from the file element's text.
			var transformDocument = new XDocument(
					new XElement("Transform",
						new XElement("ServiceId", Id),
						new XElement("DocumentId", documentId),
						new XElement("DocumentNumber", getTagValue("documentNumber")),
						new XElement("Data",
							new XElement("OdopmMessage",
								new XElement("DOC_NUM", documentId),
								new XElement("Catalog",
									new XElement("CatalogId", U_003_322_323Config.Custom.OdopmCatalogId),
									new XElement("ItemAction", action),
									new XElement("Items",
										/* {U_003_322_323Config.Custom.system_object_id} */
										new XElement("Item",
											new XElement("Comment", "system_object_id"),
											new XElement("Key", U_003_322_323Config.Custom.system_object_id),
											new XElement("Value", documentId),
											new XElement("Pk", true)
										),
										/* {U_003_322_323Config.Custom.ID} */
										new XElement("Item",
											new XElement("Comment", "ID"),
											new XElement("Key", U_003_322_323Config.Custom.ID),
											new XElement("Value", getDocTag("ID")),
											new XElement("Type", "INT")
										),
										/* {U_003_322_323Config.Custom.ObjectName} */
										new XElement("Item",
											new XElement("Comment", "ObjectName"),
											new XElement("Key", U_003_322_323Config.Custom.ObjectName),
											new XElement("Value", getDocTag("ObjectName"))
										),
										/* {U_003_322_323Config.Custom.ObjectAddress} */
										new XElement("Item",
											new XElement("Comment", "ObjectAddress"),
											new XElement("Key", U_003_322_323Config.Custom.ObjectAddress),
											new XElement("Value", getDocTag("ObjectAddress"))
										),
										/* {U_003_322_323Config.Custom.Coordinates} */
										new XElement("Item",
											new XElement("Comment", "Coordinates"),
											new XElement("Key", U_003_322_323Config.Custom.Coordinates),
											new XElement("Value", getDocTag("Coordinates"))
										),
										/* {U_003_322_323Config.Custom.DevelopmentArea} */
										hasDocTag("DevelopmentArea") ?
											new XElement("Item",
												new XElement("Comment", "DevelopmentArea"),
												new XElement("Key", U_003_322_323Config.Custom.DevelopmentArea),
												new XElement("Value", getDocTag("DevelopmentArea")),
												new XElement("Type", "INTEGER")
											) : null,
										/* {U_003_322_323Config.Custom.FloorsAmount} */
										hasDocTag("FloorsAmount") ?
											new XElement("Item",
												new XElement("Comment", "FloorsAmount"),
												new XElement("Key", U_003_322_323Config.Custom.FloorsAmount),
												new XElement("Value", getDocTag("FloorsAmount"))
											) : null,
										/* {U_003_322_323Config.Custom.CadastralNumber} */
										hasDocTag("CadastralNumber") ?
											new XElement("Item",
												new XElement("Comment", "CadastralNumber"),
												new XElement("Key", U_003_322_323Config.Custom.CadastralNumber),
												new XElement("Value", getDocTag("CadastralNumber"))
											) : null,
										/* {U_003_322_323Config.Custom.AreaCoordinates} */
										new XElement("Item",
											new XElement("Comment", "AreaCoordinates"),
											new XElement("Key", U_003_322_323Config.Custom.AreaCoordinates),
											new XElement("Value", getDocTag("AreaCoordinates"))
										),
										/* {U_003_322_323Config.Custom.GPZUDocumentNumber} */
										hasDocTag("GPZUDocumentNumber") ?
											new XElement("Item",
												new XElement("Comment", "GPZUDocumentNumber"),
												new XElement("Key", U_003_322_323Config.Custom.GPZUDocumentNumber),
												new XElement("Value", getDocTag("GPZUDocumentNumber"))
											) : null,
										/* {U_003_322_323Config.Custom.GPZUDocumentDate} */
										hasDocTag("GPZUDocumentDate") ?
											new XElement("Item",
												new XElement("Comment", "GPZUDocumentDate"),
												new XElement("Key", U_003_322_323Config.Custom.GPZUDocumentDate),
												new XElement("Value", convertDate(getDocTag("GPZUDocumentDate"))),
												new XElement("Type", "DATE")
											) : null,
										/* {U_003_322_323Config.Custom.EntryModifyReason} */
										hasDocTag("EntryModifyReason") ?
											new XElement("Item",
												new XElement("Comment", "EntryModifyReason"),
												new XElement("Key", U_003_322_323Config.Custom.EntryModifyReason),
												new XElement("Value", getDocTag("EntryModifyReason"))
											) : null
									),
									new XElement("LinkItems",
										/* {U_003_322_323Config.Custom.ParentEntries} */
										!getTags("ParentEntries").Any() ? null : new XElement("LinkItem",
											new XElement("Comment", "ParentEntries"),
											new XElement("Key", U_003_322_323Config.Custom.ParentEntries),
											getTags("ParentEntries").Select(item => new XElement("Value", item.Value))
										),
										/* {U_003_322_323Config.Custom.ChildEntries} */
										!getTags("ChildEntries").Any() ? null : new XElement("LinkItem",
											new XElement("Comment", "ChildEntries"),
											new XElement("Key", U_003_322_323Config.Custom.ChildEntries),
											getTags("ChildEntries").Select(item => new XElement("Value", item.Value))
										)
									),
									new XElement("DicItems",
										/* {U_003_322_323Config.Custom.AdmArea} */
										new XElement("DicItem",
											new XElement("Comment", "AdmArea"),
											new XElement("Key", U_003_322_323Config.Custom.AdmArea),
											new XElement("Value", getDocTag("AdmArea")),
											new XElement("DicId", U_003_322_323Config.Custom.AdmArea_DicId)
										),
										/* {U_003_322_323Config.Custom.District} */
										new XElement("DicItem",
											new XElement("Comment", "District"),
											new XElement("Key", U_003_322_323Config.Custom.District),
											new XElement("Value", getDocTag("District")),
											new XElement("DicId", U_003_322_323Config.Custom.District_DicId)
										),
										/* {U_003_322_323Config.Custom.ConstructionWorkType} */
										new XElement("DicItem",
											new XElement("Comment", "ConstructionWorkType"),
											new XElement("Key", U_003_322_323Config.Custom.ConstructionWorkType),
											new XElement("Value", getDocTag("ConstructionWorkType")),
											new XElement("DicId", U_003_322_323Config.Custom.ConstructionWorkType_DicId)
										),
										/* {U_003_322_323Config.Custom.FunctionalForNG} */
										hasDocTag("FunctionalForNG") ?
											new XElement("DicItem",
												new XElement("Comment", "FunctionalForNG"),
												new XElement("Key", U_003_322_323Config.Custom.FunctionalForNG),
												new XElement("Value", getDocTag("FunctionalForNG")),
												new XElement("DicId", U_003_322_323Config.Custom.FunctionalForNG_DicId)
											) : null,
										/* {U_003_322_323Config.Custom.MainFunctional} */
										new XElement("DicItem",
											new XElement("Comment", "MainFunctional"),
											new XElement("Key", U_003_322_323Config.Custom.MainFunctional),
											new XElement("Value", getDocTag("MainFunctional")),
											new XElement("DicId", U_003_322_323Config.Custom.MainFunctional_DicId)
										),
										/* {U_003_322_323Config.Custom.SourceOfFinance} */
										new XElement("DicItem",
											new XElement("Comment", "SourceOfFinance"),
											new XElement("Key", U_003_322_323Config.Custom.SourceOfFinance),
											new XElement("Value", getDocTag("SourceOfFinance")),
											new XElement("DicId", U_003_322_323Config.Custom.SourceOfFinance_DicId)
										),
										/* {U_003_322_323Config.Custom.ObjectStatus} */
										new XElement("DicItem",
											new XElement("Comment", "ObjectStatus"),
											new XElement("Key", U_003_322_323Config.Custom.ObjectStatus),
											new XElement("Value", getDocTag("ObjectStatus")),
											new XElement("DicId", U_003_322_323Config.Custom.ObjectStatus_DicId)
										),
										/* {U_003_322_323Config.Custom.GPZUDocumentStatus} */
										hasDocTag("GPZUDocumentStatus") ? 
											new XElement("DicItem",
												new XElement("Comment", "GPZUDocumentStatus"),
												new XElement("Key", U_003_322_323Config.Custom.GPZUDocumentStatus),
												new XElement("Value", getDocTag("GPZUDocumentStatus")),
												new XElement("DicId", U_003_322_323Config.Custom.GPZUDocumentStatus_DicId)
											) : null,
										/* {U_003_322_323Config.Custom.EntryState} */
										new XElement("DicItem",
											new XElement("Comment", "EntryState"),
											new XElement("Key", U_003_322_323Config.Custom.EntryState),
											new XElement("Value", getDocTag("EntryState")),
											new XElement("DicId", U_003_322_323Config.Custom.EntryState_DicId)
										),
										/* {U_003_322_323Config.Custom.EntryAddReason} */
										hasDocTag("EntryAddReason") ?
											new XElement("DicItem",
												new XElement("Comment", "EntryAddReason"),
												new XElement("Key", U_003_322_323Config.Custom.EntryAddReason),
												new XElement("Value", getDocTag("EntryAddReason")),
												new XElement("DicId", U_003_322_323Config.Custom.EntryAddReason_DicId)
											) : null,
										/* {U_003_322_323Config.Custom.EntryDeleteReason} */
										hasDocTag("EntryDeleteReason") ?
											new XElement("DicItem",
												new XElement("Comment", "EntryDeleteReason"),
												new XElement("Key", U_003_322_323Config.Custom.EntryDeleteReason),
												new XElement("Value", getDocTag("EntryDeleteReason")),
												new XElement("DicId", U_003_322_323Config.Custom.EntryDeleteReason_DicId)
											) : null
									)),
									/* {U_003_322_323Config.Custom.ID_DeveloperInfo } */
									isOrgExists ? 
										new XElement("Catalog",
											new XElement("ParentCatalogId", U_003_322_323Config.Custom.OdopmCatalogId),
											new XElement("CatalogId", U_003_322_323Config.Custom.ID_DeveloperInfo),
											new XElement("ItemAction", action),
											new XElement("Items",
												/* {U_003_322_323Config.Custom.system_object_id} */
												new XElement("Item",
													new XElement("Comment", "system_object_id"),
													new XElement("Key", U_003_322_323Config.Custom.system_object_id),
													new XElement("Value", documentId),
													new XElement("Pk", true)
												),
												/* {U_003_322_323Config.Custom.system_global_object_id} */
												new XElement("Item",
													new XElement("Comment", "system_global_object_id"),
													new XElement("Key", U_003_322_323Config.Custom.system_global_object_id),
													new XElement("Value", documentId),
													new XElement("Pk", true)
												),
												/* { U_003_322_323Config.Custom.OrgName } */
												new XElement("Item",
													new XElement("Comment", "OrgName"),
													new XElement("Key", U_003_322_323Config.Custom.OrgName),
													new XElement("Value", getDevInfoTag("OrgName"))
												)
											),
											new XElement("DicItems",
												/* { U_003_322_323Config.Custom.OrgForm } */
												!hasDevInfoTag("OrgForm") ? null :
													new XElement("DicItem",
														new XElement("Comment", "OrgForm"),
														new XElement("Key", U_003_322_323Config.Custom.OrgForm),
														new XElement("Value", getDevInfoTag("OrgForm")),
														new XElement("DicId", U_003_322_323Config.Custom.OrgForm_DicId)
													)
											)
										) : null,
									permissions.Any() ? permissions.Select(permission => new XElement("Catalog",
										new XElement("ParentCatalogId", U_003_322_323Config.Custom.OdopmCatalogId),
										new XElement("CatalogId", U_003_322_323Config.Custom.ID_Permission),
										new XElement("ItemAction", action),
										new XElement("Items",
											/* { U_003_322_323Config.Custom.system_object_id } */
											new XElement("Item",
												new XElement("Comment", "system_object_id"),
												new XElement("Key", U_003_322_323Config.Custom.system_object_id),
												new XElement("Value", getTagPermission(permission, "PermissionNumber")),
												new XElement("Pk", true)
											),
											/* { U_003_322_323Config.Custom.system_global_object_id } */
											new XElement("Item",
												new XElement("Comment", "system_global_object_id"),
												new XElement("Key", U_003_322_323Config.Custom.system_global_object_id),
												new XElement("Value", documentId),
												new XElement("Pk", true)
											),
											/* { U_003_322_323Config.Custom.PermissionNumber } */
											new XElement("Item",
												new XElement("Comment", "PermissionNumber"),
												new XElement("Key", U_003_322_323Config.Custom.PermissionNumber),
												new XElement("Value", getTagPermission(permission, "PermissionNumber"))
											),
											/* { U_003_322_323Config.Custom.PermissionBeginDate } */
											new XElement("Item",
												new XElement("Comment", "PermissionBeginDate"),
												new XElement("Key", U_003_322_323Config.Custom.PermissionBeginDate),
												new XElement("Value", convertDate(getTagPermission(permission, "PermissionBeginDate"))),
												new XElement("Type", "DATE")
											),
											/* { U_003_322_323Config.Custom.PermissionEndDate } */
											new XElement("Item",
												new XElement("Comment", "PermissionEndDate"),
												new XElement("Key", U_003_322_323Config.Custom.PermissionEndDate),
												new XElement("Value", convertDate(getTagPermission(permission, "PermissionEndDate"))),
												new XElement("Type", "DATE")
											)
										),
										new XElement("DicItems",
											/* { U_003_322_323Config.Custom.PermissionStatus } */
											new XElement("DicItem",
												new XElement("Comment", "PermissionStatus"),
												new XElement("Key", U_003_322_323Config.Custom.PermissionStatus),
												new XElement("Value", getTagPermission(permission, "PermissionStatus")),
												new XElement("DicId", U_003_322_323Config.Custom.PermissionStatus_DicId)
											)
										)
									)) : null,
									permissionFiles.Any() ? permissionFiles.GroupBy(permission => getTagPermission(permission.Parent, "PermissionNumber")).Select(permission =>
										new XElement("Catalog",
											new XElement("ParentCatalogId", U_003_322_323Config.Custom.ID_Permission),
											new XElement("CatalogId", U_003_322_323Config.Custom.ID_PermissionFile),
											new XElement("ItemAction", action),
											new XElement("Items",
												/* { U_003_322_323Config.Custom.system_object_id } */
												new XElement("Item",
													new XElement("Comment", "system_object_id"),
													new XElement("Key", U_003_322_323Config.Custom.system_object_id),
													new XElement("Value", $"{permission.Key}-file"),
													new XElement("Pk", true)
												),
												/* { U_003_322_323Config.Custom.system_global_object_id } */
												new XElement("Item",
													new XElement("Comment", "system_global_object_id"),
													new XElement("Key", U_003_322_323Config.Custom.system_global_object_id),
													new XElement("Value", permission.Key),
													new XElement("Pk", true)
												)
											),
											new XElement("FileInfo",
												/* {U_003_322_323Config.Custom.PermissionFile} */
												new XElement("Key", U_003_322_323Config.Custom.PermissionFile),
												permission.Select(permissionFile =>
													new XElement("File",
														new XElement("FileName", U_003_322_323Config.Custom.PermissionFileName),
														new XElement("Extension", U_003_322_323Config.Custom.PermissionFileExtension),
														new XElement("Content", permissionFile.Value)
													)
												)
											)
										)
									) : null
							)
						)
					)
				);
			// The caller collects one such transform per wrapper into the list returned by
			// GetOdopmRequestDocuments.
			return transformDocument;
		}
	}
}
