/*
 * Turns an incoming document-register XML into an ODOPM catalog publication document.
 * GetOdopmRequestDocuments parses the request and picks the root documentRegister element in the
 * register namespace. It passes that element to WrapDocumentRegister, which copies the element's
 * fields into Items keyed by the U_MKA_392Config settings. Every field is mandatory: a missing
 * child aborts the conversion with ArgumentException.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using SelroTia.Services.U_007;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_MKA
{
	/// <summary>
	/// СЭД ОДОПМ - сервис: Публикация данных по реестру документов
	/// </summary>
    public class U_MKA_392 : U_ODOPM_In
    {
	    /// <summary>
	    /// Settings whose Custom part supplies the catalog id and the item keys.
	    /// </summary>
	    private ServiceConfig<U_MKA_392, U_MKA_392Config> U_MKA_392Config;
	    /// <summary>
	    /// Request document name handed to the U_ODOPM_In base through this override.
	    /// </summary>
	    protected override string OdopmRequestDocumentElementName => "реестра документов";

	    /// <summary>
	    /// Namespace for the root element and for every field lookup.
	    /// </summary>
	    private XNamespace _documentRegisterNamespace =
			(XNamespace) "http://bus.cityplanning.example/MKA/DocumentRegister/v1.0";
		public U_MKA_392(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MKA_392> xmlResolver, ServiceConfig<U_MKA_392, U_MKA_392Config> serviceConfig)
            : base(bus, dal, configCache, logger, storage, xmlResolver)
        {
	        U_MKA_392Config = serviceConfig;
        }

	    protected override System.Collections.Generic.IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
	    {
		    var namespaceManager = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
		    // Binds the ns1 prefix used in the XPath below; without it the prefixed path cannot be
		    // resolved.
		    namespaceManager.AddNamespace("ns1", _documentRegisterNamespace.NamespaceName);

		    // Absolute path, so at most one element, the root, is selected; a differently named
		    // root gives an empty array.
		    return XDocument.Parse(request.Content)
			    .XPathSelectElements("/ns1:documentRegister", namespaceManager)
			    .Select(WrapDocumentRegister)
			    .ToArray();
	    }

	    private XDocument WrapDocumentRegister(XElement documentRegister)
	    {
		    Func<string, System.Collections.Generic.IEnumerable<XElement>> getChildren = (tagname) =>
			    documentRegister.Elements(_documentRegisterNamespace + tagname);

		    Func<string, bool> hasChild = (tagname) =>
			    !string.IsNullOrEmpty(documentRegister.Element(_documentRegisterNamespace + tagname)?.Value);


		    // A missing child throws ArgumentException naming the tag; an empty child yields an
		    // empty string, so presence is checked, not content.
		    Func<string, string> getChild = (tagname) =>
		    {
			    var value = documentRegister.Element(_documentRegisterNamespace + tagname)?.Value;
			    if (value == null)
			    {
				    throw new ArgumentException($"{tagname} не задан в реестре");
			    }
			    return value;
		    };
		

		    // Builds seven Items in fixed order. system_object_id (marked Pk) and ID both carry
		    // the register ID, which is also DOC_NUM. They are followed by DocumentNumber, Name,
		    // Type, RegistrationNumber and DateOfRegistration. There is no DicItems block and no
		    // optional item. Arguments are evaluated left to right, so the first missing field met
		    // is the one reported.
		    return new XDocument(
			    new XElement("Transform",
				    new XElement("ServiceId", Id),
				    new XElement("Data",
					    new XElement("OdopmMessage",
						    new XElement("DOC_NUM", getChild("ID")),
						    new XElement("Catalog",
							    new XElement("CatalogId", this.U_MKA_392Config.Custom.OdopmCatalogId),
							    new XElement("ItemAction", "added"),
							    new XElement("Items",
								    new XElement("Item",
									    new XElement("Comment", "system_object_id"),
									    new XElement("Key", this.U_MKA_392Config.Custom.system_object_id),
									    new XElement("Value", getChild("ID")),
									    new XElement("Pk", true)),
								    new XElement("Item",
									    new XElement("Comment", "ID"),
									    new XElement("Key", this.U_MKA_392Config.Custom.ID),
									    new XElement("Value", getChild("ID"))),
								    
								    new XElement("Item",
									    new XElement("Comment", "DocumentNumber"),
									    new XElement("Key", this.U_MKA_392Config.Custom.DocumentNumber),
									    new XElement("Value", getChild("DocumentNumber"))),
								    new XElement("Item",
									    new XElement("Comment", "Name"),
									    new XElement("Key", this.U_MKA_392Config.Custom.Name),
									    new XElement("Value", getChild("Name"))),
								    
								    new XElement("Item",
									    new XElement("Comment", "Type"),
									    new XElement("Key", this.U_MKA_392Config.Custom.Type),
									    new XElement("Value", getChild("Type"))),
								    new XElement("Item",
									    new XElement("Comment", "RegistrationNumber"),
									    new XElement("Key", this.U_MKA_392Config.Custom.RegistrationNumber),
									    new XElement("Value", getChild("RegistrationNumber"))),
								    new XElement("Item",
									    new XElement("Comment", "DateOfRegistration"),
									    new XElement("Key", this.U_MKA_392Config.Custom.DateOfRegistration),
									    new XElement("Value", getChild("DateOfRegistration")))
							    )
						    )
						    
					    ))));
	    }
    }

    /// <summary>
    /// Catalog id plus the field keys written into each Item's Key; property names match the
    /// Comment texts of the generated items.
    /// </summary>
    public class U_MKA_392Config
    {
	    public int OdopmCatalogId { get; set; }
	    public string system_object_id{ get; set; }
	    public string ID{ get; set; }
	    public string DocumentNumber{ get; set; }
	    public string Name{ get; set; }
	    public string Type{ get; set; }
	    public string RegistrationNumber{ get; set; }
	    public string DateOfRegistration{ get; set; }
    }
}
