/*
 * Turns an expertise conclusion request into a Transform document for the ODOPM catalog.
 * GetOdopmRequestDocuments parses the content and selects the root ExpertiseConclusionOdopm
 * element in the _conclusion namespace; the path is absolute, so the list holds at most one
 * document. WrapExpertiseConclusion reads the conclusion's direct children by namespaced name and
 * pairs each value with a key from the injected config. Unlike the billboard service, every item
 * is required and the action is always "added".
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
	public class U_ODOPM_383 : U_ODOPM_In
	{
		/// <summary>
		/// Settings whose Custom part supplies the catalog id and every Key; this field is public,
		/// unlike the private one in the billboard service.
		/// </summary>
		public ServiceConfig<U_ODOPM_383, U_ODOPM_383Config> U_ODOPM_383Config;

		protected override string OdopmRequestDocumentElementName
			=> "";

		private XNamespace _conclusion = "http://portal.example/bus/Expertise/ExpertiseConclusionOdopm/27167/v1.0";


		public U_ODOPM_383
			(
				IBusClient bus,
				IDal dal,
				IMemoryCache configCache,
				ILoggerFactory logger,
				StorageMongo storage,
				ServiceXmlUrlResolver<U_ODOPM_383> xmlResolver,
				ServiceConfig<U_ODOPM_383, U_ODOPM_383Config> serviceConfig
			)
			: base(bus, dal, configCache, logger, storage, xmlResolver)
		{
			U_ODOPM_383Config = serviceConfig;
		}

		protected override IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
		{
			var requestDocument = XDocument.Parse(request.Content);
			var ns = new XmlNamespaceManager(new NameTable());
			ns.AddNamespace("ns1", _conclusion.NamespaceName);

			// A root with another name or namespace yields an empty list, so nothing is wrapped.
			return requestDocument.XPathSelectElements("/ns1:ExpertiseConclusionOdopm", ns).Select(WrapExpertiseConclusion).ToList();
		}

		private XDocument WrapExpertiseConclusion(XElement expertiseConclusion)
		{
			// Looks only at direct children, matched by the namespace-qualified name. A missing
			// element throws, while an empty one returns "".
			Func<string, string> GetTag = (tagname) =>
			{
				var value = expertiseConclusion.Element(_conclusion + tagname)?.Value;
				if (value == null)
				{
					throw new ArgumentException($"{tagname} не задан в заключении");
				}

				return value;
			};

			// ID fills three places: DOC_NUM, the Pk item keyed by system_object_id, and its own
			// item. All nine values are required, and the first missing one in document order
			// aborts the whole conversion.
			var ODOPMXml = new XDocument(
				new XElement("Transform",
					new XElement("ServiceId", Id),
					new XElement("Data",
						new XElement("OdopmMessage",
							new XElement("DOC_NUM", GetTag("ID")),
							new XElement("Catalog",
								new XElement("CatalogId", U_ODOPM_383Config.Custom.OdopmCatalogId),
								new XElement("ItemAction", "added"),
								new XElement("Items",
									new XElement("Item",
										new XElement("Comment", "system_object_id"),
										new XElement("Key", U_ODOPM_383Config.Custom.system_object_id),
										new XElement("Value", GetTag("ID")),
										new XElement("Pk", true)
									),
									new XElement("Item",
										new XElement("Comment", "ID"),
										new XElement("Key", U_ODOPM_383Config.Custom.ID),
										new XElement("Value", GetTag("ID"))
									),
									new XElement("Item",
										new XElement("Comment", "RegisterNumber"),
										new XElement("Key", U_ODOPM_383Config.Custom.RegisterNumber),
										new XElement("Value", GetTag("RegisterNumber"))
									),
									new XElement("Item",
										new XElement("Comment", "CaseNumber"),
										new XElement("Key", U_ODOPM_383Config.Custom.CaseNumber),
										new XElement("Value", GetTag("CaseNumber"))
									),
									new XElement("Item",
										new XElement("Comment", "ObjectLocation"),
										new XElement("Key", U_ODOPM_383Config.Custom.ObjectLocation),
										new XElement("Value", GetTag("ObjectLocation"))
									),
									new XElement("Item",
										new XElement("Comment", "ObjectName"),
										new XElement("Key", U_ODOPM_383Config.Custom.ObjectName),
										new XElement("Value", GetTag("ObjectName"))
									),
									new XElement("Item",
										new XElement("Comment", "Applicant"),
										new XElement("Key", U_ODOPM_383Config.Custom.Applicant),
										new XElement("Value", GetTag("Applicant"))
									),
									new XElement("Item",
										new XElement("Comment", "ProjectOrganization"),
										new XElement("Key", U_ODOPM_383Config.Custom.ProjectOrganization),
										new XElement("Value", GetTag("ProjectOrganization"))
									),
									new XElement("Item",
										new XElement("Comment", "ExaminationResult"),
										new XElement("Key", U_ODOPM_383Config.Custom.ExaminationResult),
										new XElement("Value", GetTag("ExaminationResult"))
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
