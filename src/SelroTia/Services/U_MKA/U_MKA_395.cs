/*
 * Configures U_MKA_In for order documents in the orders namespace. GetDocument extracts the root
 * document element and returns it as CDATA, so it travels as text inside both the outgoing
 * putMessage and the stored mkaDocument envelope. GetDocumentNumber later reads the order id back
 * out of that CDATA.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Storage.Mongo;

namespace SelroTia.Services.U_MKA
{
	/// <summary>
	/// Направление данных по проектированию и утверждению документов по планировке территории
	/// </summary>
	public class U_MKA_395 : U_MKA_In
	{
		private readonly ServiceConfig<U_MKA_395, U_MKA_Config> U_MKA_395_Config;
		/// <summary>
		/// Supplies the endpoint, system id, case type and timeout that the base uses when
		/// forwarding.
		/// </summary>
		protected override U_MKA_Config Config => U_MKA_395_Config.Custom;

		private XNamespace _inNamespace = "http://cityplanning.example/orders";

		public U_MKA_395(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_MKA_395> xmlResolver, IMkaApp mkaApp, ServiceConfig<U_MKA_395, U_MKA_Config> serviceConfig)
			: base(bus, dal, configCache, logger, storage, xmlResolver, mkaApp)
		{
			U_MKA_395_Config = serviceConfig;
		}

		protected override object GetDocument(string request)
		{
			// Element on an XDocument matches only the root, so the root must be document in the
			// orders namespace.
			var reportOrderProjectSync = XDocument.Parse(request).Element(_inNamespace + "document");
			if (reportOrderProjectSync == null)
			{
				throw new System.ArgumentException($"Не задан документ");
			}
			return new XCData(reportOrderProjectSync.ToString());
		}

		protected override string GetDocumentNumber(string xml)
		{
			var document = XDocument.Parse(xml);

			// In the envelope built by U_MKA_In, the document element holds the CDATA from
			// GetDocument; without it the base falls back to messageID. With CDATA but no
			// Order/OrderID path, the result is null.
			var xCdata = document
					.XPathSelectElement("/mkaDocument/document")
					?.FirstNode
					as XCData;

			return xCdata == null
				?
				base.GetDocumentNumber(xml)
				:
				XDocument.Parse(xCdata.Value).Element(_inNamespace + "document")?.Element(_inNamespace + "Order")?.Element(_inNamespace + "OrderID")?.Value;
		}
	}
}
