/*
 * Turns an incoming land-use and development rule XML into ODOPM catalog publication documents.
 * GetOdopmRequestDocuments parses the request content and takes the root landUseDevelopmentRule
 * element in the rule namespace. WrapRuleList then builds a Transform/Data/OdopmMessage document
 * whose catalog items pair keys configured in U_MKA_391Config with values read from the rule. The
 * resulting list is returned to the U_ODOPM_In base. WrapRuleList throws ArgumentException when a
 * required child is absent.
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
	/// СЭД ОДОПМ - сервис: Публикация данных по правилам землепользования и застройки
	/// </summary>
    public class U_MKA_391 : U_ODOPM_In
    {
	    /// <summary>
	    /// Service settings whose Custom part supplies the catalog id, each item key and the
	    /// AdmArea dictionary id written into every generated message.
	    /// </summary>
	    private ServiceConfig<U_MKA_391, U_MKA_391Config> U_MKA_391Config;
	    /// <summary>
	    /// Name of the request document, handed to the U_ODOPM_In base through this override.
	    /// </summary>
	    protected override string OdopmRequestDocumentElementName => "правила замлепользования и застройки";

	    /// <summary>
	    /// Namespace of all rule elements; both the XPath prefix and every child lookup in
	    /// WrapRuleList use it, so a rule in another namespace yields no documents or missing-field
	    /// errors.
	    /// </summary>
	    private XNamespace _ruleNamespace =
			(XNamespace) "http://bus.cityplanning.example/MKA/LandUseDevelopmentRule/v1.0";
		public U_MKA_391(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MKA_391> xmlResolver, ServiceConfig<U_MKA_391, U_MKA_391Config> serviceConfig)
            : base(bus, dal, configCache, logger, storage, xmlResolver)
        {
	        U_MKA_391Config = serviceConfig;
        }

	    protected override System.Collections.Generic.IList<XDocument> GetOdopmRequestDocuments(ServiceRequest request)
	    {
		    // XPath prefixes must be bound explicitly; ns1 is only a local alias for the rule
		    // namespace.
		    var namespaceManager = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
		    namespaceManager.AddNamespace("ns1", _ruleNamespace.NamespaceName);

		    // The path is absolute, so only a root landUseDevelopmentRule matches: the array holds
		    // one document, or is empty when the root has another name. Malformed content throws
		    // from XDocument.Parse.
		    return XDocument.Parse(request.Content)
			    .XPathSelectElements("/ns1:landUseDevelopmentRule", namespaceManager)
			    .Select(WrapRuleList)
			    .ToArray();
	    }

	    private XDocument WrapRuleList(XElement rule)
	    {
		    // Returns every direct child with the given local name in the rule namespace; used for
		    // the repeatable AdmArea element.
		    Func<string, System.Collections.Generic.IEnumerable<XElement>> getChildren = (tagname) =>
			    rule.Elements(_ruleNamespace + tagname);

		    // False both when the child is missing and when its text is empty, so an optional item
		    // is skipped in either case.
		    Func<string, bool> hasChild = (tagname) =>
			    !string.IsNullOrEmpty(rule.Element(_ruleNamespace + tagname)?.Value);


		    // Required-field reader: a missing child throws ArgumentException naming the tag,
		    // while a present but empty child returns an empty string and passes.
		    Func<string, string> getChild = (tagname) =>
		    {
			    var value = rule.Element(_ruleNamespace + tagname)?.Value;
			    if (value == null)
			    {
				    throw new ArgumentException($"{tagname} не задан в правиле");
			    }
			    return value;
		    };
		

		    // XElement ignores null content, so conditional items and a DicItems block that
		    // evaluate to null leave no element. The rule ID appears three times: as DOC_NUM, as
		    // the system_object_id item marked Pk, and as the ID item. For example, a rule with
		    // DocTitle, without Notes and with two AdmArea children gives six Items plus a
		    // DicItems block with two DicItem entries, each carrying AdmArea_DicId.
		    return new XDocument(
			    new XElement("Transform",
				    new XElement("ServiceId", Id),
				    new XElement("Data",
					    new XElement("OdopmMessage",
						    new XElement("DOC_NUM", getChild("ID")),
						    new XElement("Catalog",
							    new XElement("CatalogId", this.U_MKA_391Config.Custom.OdopmCatalogId),
							    new XElement("ItemAction", "added"),
							    new XElement("Items",
								    new XElement("Item",
									    new XElement("Comment", "system_object_id"),
									    new XElement("Key", this.U_MKA_391Config.Custom.system_object_id),
									    new XElement("Value", getChild("ID")),
									    new XElement("Pk", true)),
								    new XElement("Item",
									    new XElement("Comment", "ID"),
									    new XElement("Key", this.U_MKA_391Config.Custom.ID),
									    new XElement("Value", getChild("ID"))),
								    
								    new XElement("Item",
									    new XElement("Comment", "DocNumber"),
									    new XElement("Key", this.U_MKA_391Config.Custom.DocNumber),
									    new XElement("Value", getChild("DocNumber"))),
								    new XElement("Item",
									    new XElement("Comment", "DocDate"),
									    new XElement("Key", this.U_MKA_391Config.Custom.DocDate),
									    new XElement("Value", getChild("DocDate"))),
								    hasChild("DocTitle") ? new XElement("Item",
										    new XElement("Comment", "DocTitle"),
										    new XElement("Key", this.U_MKA_391Config.Custom.DocTitle),
										    new XElement("Value", getChild("DocTitle"))):null,
								    
								    new XElement("Item",
									    new XElement("Comment", "Link"),
									    new XElement("Key", this.U_MKA_391Config.Custom.Link),
									    new XElement("Value", getChild("Link"))),
								    hasChild("Notes") ? new XElement("Item",
										    new XElement("Comment", "Notes"),
										    new XElement("Key", this.U_MKA_391Config.Custom.Notes),
										    new XElement("Value", getChild("Notes"))):null
							    )
						    ,
						    getChildren("AdmArea").Any()
							    ?
							    new XElement("DicItems",getChildren("AdmArea").Select(admArea=>
								    new XElement("DicItem",
									    new XElement("Comment", "AdmArea"),
									    new XElement("Key", this.U_MKA_391Config.Custom.AdmArea),
									    new XElement("Value", admArea.Value),
									    new XElement("DicId", this.U_MKA_391Config.Custom.AdmArea_DicId)
								    )))
							    : null
					    )))));
	    }
    }

    /// <summary>
    /// Each string property is the catalog field key written into the matching Item or DicItem Key;
    /// OdopmCatalogId fills CatalogId and AdmArea_DicId fills each DicItem's DicId.
    /// </summary>
    public class U_MKA_391Config
    {
	    public int OdopmCatalogId { get; set; }
	    public string system_object_id{ get; set; }
	    public string ID{ get; set; }
	    public string DocNumber{ get; set; }
	    public string DocDate{ get; set; }
	    public string DocTitle{ get; set; }
	    public string Link{ get; set; }
	    public string AdmArea{ get; set; }
	    public int AdmArea_DicId{ get; set; }
	    public string Notes{ get; set; }
    }
}
