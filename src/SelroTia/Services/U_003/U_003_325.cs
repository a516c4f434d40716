/*
 * Adds one inbound/outbound pair to the standard pipeline. The inbound service stores the sender's
 * document ID and number from its payload on the Document. The outbound service is linked to it
 * through SupplierServiceName and returns that payload under its own root and requestID. Both
 * services turn some system-event result codes into confirmation-namespace SOAP notifications or
 * faults and leave every other case to the base class.
 */
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Common;
using Dal.PostgreSQL;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_003
{
	public class U_003_325_IN : StandardInService
	{
		protected override string PublishRequestType => "urn:publishData";

		public U_003_325_IN(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_003_325_IN> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		/// <summary>
		/// Builds the base Document first, then parses the raw content again to fill the outer ID
		/// and number. A missing element leaves its field null through ?.Value instead of throwing.
		/// </summary>
		protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
		{
			Dal.PostgreSQL.Entity.Document doc = base.GetDocument(content);

			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s", "http://esb.agency.example/003/U_003_325_IN/v1.0");

			XDocument xDoc = XDocument.Parse(content);
			doc.OuterDocumentID = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentID", nsManager)
				?.Value;

			doc.OuterDocumentNumber = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentNumber", nsManager)
				?.Value;

			return doc;
		}

		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (!serviceResponse.IsSystemEvent)
				return base.GetResponseContent(serviceResponse);

			// Only codes 000 and 002 get the confirmation notification. Any other system-event
			// code falls through to the base reply.
			if (serviceResponse.ResultCode == "000"
				|| serviceResponse.ResultCode == "002")
			{
				return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://esb.agency.example/000/Confirmation/v1.0"));
			}

			return base.GetResponseContent(serviceResponse);
		}
	}

	public class U_003_326_OUT : StandardOutService
	{
		public override string SupplierServiceName => "U_003_325_IN";

		public U_003_326_OUT(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage,
			ServiceXmlUrlResolver<U_003_326_OUT> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override string GetConfirmationRequestId(string content)
		{
			return GetConfirmationRequestId(content, "http://esb.agency.example/000/Confirmation/v1.0");
		}

		/// <summary>
		/// Swaps the content's root for infoWrapperOut in this service's output namespace and
		/// passes the stored ConfirmUID as the request identifier.
		/// </summary>
		protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
		{
			return ReplaceRootElement(content,
				"http://esb.agency.example/003/U_003_326_OUT/v1.0",
				"infoWrapperOut",
				document.ConfirmUID);
		}

		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (!serviceResponse.IsSystemEvent)
				return base.GetResponseContent(serviceResponse);

			// Contains runs only after the code equals 003, because && short-circuits. Each branch
			// edits the response object before GetFaultResponse reads it, so the new fault text,
			// description and HTTP 500 only reach the reply if they are set first.
			if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
			{
				serviceResponse.WithFaultDescription("Внутренняя ошибка");
				serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
				return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, "http://esb.agency.example/000/Confirmation/v1.0"));
			}

			if (serviceResponse.ResultCode == "004")
			{
				serviceResponse.WithFaultDescription("Внутренняя ошибка");
				serviceResponse.WithHttpCode(500);
				return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, "http://esb.agency.example/000/Confirmation/v1.0"));
			}

			if (serviceResponse.ResultCode == "000"
				|| serviceResponse.ResultCode == "002")
			{
				return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://esb.agency.example/000/Confirmation/v1.0"));
			}

			return base.GetResponseContent(serviceResponse);
		}
	}
}
