/*
 * Follows the same in/out pattern with a payload that uses two namespaces. The inbound document's
 * number and update time sit inside a nested document element in a second namespace, so
 * GetDocument registers two prefixes. The outbound service keeps one confirmation namespace in a
 * field and uses it for the request-ID lookup, faults and notifications. Results that no branch
 * handles go to the base class.
 */
using System;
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
	public class U_003_340_IN : StandardInService
	{
		protected override string PublishRequestType => "urn:publishData";

		public U_003_340_IN(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_003_340_IN> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
		{
			Dal.PostgreSQL.Entity.Document doc = base.GetDocument(content);

			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s1", "http://esb.agency.example/003/U_003_340_IN/v1.0");
			nsManager.AddNamespace("s2", "http://esb.agency.example/003/U_003_340_341/v1.0");

			XDocument xDoc = XDocument.Parse(content);
			doc.OuterDocumentID = xDoc
				.XPathSelectElement("/s1:infoWrapperIn/s1:documentID", nsManager)
				?.Value;

			// The number is taken from PermissionToConstruction inside the nested document, which
			// is why both the s1 and s2 prefixes are registered above.
			doc.OuterDocumentNumber = xDoc
				.XPathSelectElement("/s1:infoWrapperIn/s1:document/s2:PermissionToConstruction/s2:DocumentNumber", nsManager)
				?.Value;

			string updateDateTime = xDoc
				.XPathSelectElement("/s1:infoWrapperIn/s1:document/s2:UpdateDateTime", nsManager)
				?.Value;
			// If UpdateDateTime is absent, OuterDateTime keeps whatever the base set. If it is
			// present but malformed, DateTime.Parse throws FormatException. AdjustToUniversal
			// folds in an offset, so 10:00+03:00 is stored as 07:00 UTC.
			if (updateDateTime != null)
			{
				doc.OuterDateTime = DateTime.Parse(updateDateTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
			}

			return doc;
		}

		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (!serviceResponse.IsSystemEvent)
				return base.GetResponseContent(serviceResponse);

			if (serviceResponse.ResultCode == "000"
				|| serviceResponse.ResultCode == "002")
			{
				return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://esb.agency.example/000/Confirmation/v1.0"));
			}

			return base.GetResponseContent(serviceResponse);
		}
	}

	public class U_003_341_OUT : StandardOutService
	{
		public override string SupplierServiceName => "U_003_340_IN";

		/// <summary>
		/// One namespace value is shared by GetConfirmationRequestId, the fault replies and the
		/// notification replies, so changing it moves all three together.
		/// </summary>
		private XNamespace _confirmation = "http://esb.agency.example/000/Confirmation/v1.0";

		public U_003_341_OUT(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage,
			ServiceXmlUrlResolver<U_003_341_OUT> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override string GetConfirmationRequestId(string content)
		{
			return GetConfirmationRequestId(content, _confirmation);
		}

		protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
		{
			return ReplaceRootElement(content,
				"http://esb.agency.example/003/U_003_341_OUT/v1.0",
				"infoWrapperOut",
				document.ConfirmUID);
		}

		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (!serviceResponse.IsSystemEvent)
				return base.GetResponseContent(serviceResponse);

			// Unlike U_003_326_OUT, this branch replaces only the description; the fault
			// description stays as the response already carries it.
			if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
			{
				serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
				return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _confirmation));
			}

			// Code 004 keeps its description and fault text but is sent with HTTP status 500.
			if (serviceResponse.ResultCode == "004")
			{
				serviceResponse.WithHttpCode(500);
				return Soap.WrapIntoSoap(null, GetFaultResponse(serviceResponse, _confirmation));
			}

			if (serviceResponse.ResultCode == "000"
				|| serviceResponse.ResultCode == "002")
			{
				return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _confirmation));
			}

			return base.GetResponseContent(serviceResponse);
		}
	}
}
