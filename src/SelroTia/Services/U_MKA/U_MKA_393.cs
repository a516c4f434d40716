/*
 * Maps an incoming order report onto a stored Document and picks the reply format for it.
 * GetDocument lets StandardInService build the Document, then fills the outer id, number and date
 * from fixed paths under document/Report. GetResponseContent swaps in a SOAP confirmation for
 * successful system events.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_MKA
{
	/// <summary>
	/// Направление данных по проектированию и утверждению документов по планировке территории
	/// </summary>
	public class U_MKA_393_In : StandardInService
	{
		private XNamespace _inNamespace = "http://cityplanning.example/orders";

		public U_MKA_393_In(IBusClient bus, IDal dal,  ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MKA_393_In> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override Document GetDocument(string content)
		{
			var namespaceManager = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
			namespaceManager.AddNamespace("ns1", "http://cityplanning.example/orders");
			var xDocument = XDocument.Parse(content);
			var document = base.GetDocument(content);
			// Paths are absolute in the orders namespace; a missing element leaves the field null
			// rather than failing.
			document.OuterDocumentID = xDocument
				.XPathSelectElement("/ns1:document/ns1:Report/ns1:OrderID", namespaceManager)
				?.Value;

			document.OuterDocumentNumber = xDocument
					.XPathSelectElement("/ns1:document/ns1:Report/ns1:Reports/ns1:ReportID", namespaceManager)
					?.Value;
			// When the ReportDare element is absent, OuterDateTime keeps whatever the base set.
			var dateString = xDocument
				.XPathSelectElement("/ns1:document/ns1:Report/ns1:Reports/ns1:ReportDare", namespaceManager)
				?.Value;
			if (dateString != null)
			{
				// Invariant culture plus AdjustToUniversal: a value carrying an offset such as
				// +03:00 is converted to UTC. An unparseable value throws FormatException.
				document.OuterDateTime = DateTime.Parse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			}
			return document;
		}
		
		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (serviceResponse.IsSystemEvent)
			{
				// Codes 000 and 002 get a SOAP-wrapped confirmation; other codes and non-system
				// events use the base format.
				if (serviceResponse.ResultCode == "000" || serviceResponse.ResultCode == "002")
				{
					return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://bus.cityplanning.example/000/Confirmation/v1.0"));
				}
			}
			return base.GetResponseContent(serviceResponse);
		}
	}
}
