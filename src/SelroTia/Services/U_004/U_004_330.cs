/*
 * Holds three inbound/outbound service pairs. Each inbound service copies identifying fields from
 * its payload onto the stored Document: always the document ID, and for two pairs also a number
 * and a date. The matching outbound service is found through SupplierServiceName and later turns
 * the same payload into its reply. It does this either with ReplaceRootElement or by building a
 * new root field by field from the stored Document and the payload. Most outbound
 * GetResponseContent overrides adjust the ServiceResponse for some system-event codes and then
 * defer to the base; U_004_345_Out leaves that step entirely to the base.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Common;
using Dal.PostgreSQL;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.U_004
{
	/// <summary>
	/// Reads only the document ID. It does not override PublishRequestType, so the base value
	/// applies.
	/// </summary>
	public class U_004_329_In : StandardInService
	{
		public U_004_329_In(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_004_329_In> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
		{
			Dal.PostgreSQL.Entity.Document doc = base.GetDocument(content);

			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s", "http://registry.agency.example/MGSN/StartupPermissionControlIn/v2.0");
			doc.OuterDocumentID = XDocument.Parse(content)
				.XPathSelectElement("/s:PermissionToStartupControlIn/s:documentID", nsManager)
				?.Value;

			return doc;
		}
	}

	public class U_004_330_Out : StandardOutService
	{
		public override string SupplierServiceName => "U_004_329_In";

		/// <summary>
		/// Used only for the code 000 notification; GetConfirmationRequestId passes the same
		/// namespace as a literal.
		/// </summary>
		private XNamespace _oldStyleNotification = "http://esb.agency.example/000/Confirmation/v1.0";

		public U_004_330_Out(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage,
			ServiceXmlUrlResolver<U_004_330_Out> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override string GetConfirmationRequestId(string content)
		{
			return GetConfirmationRequestId(content, "http://esb.agency.example/000/Confirmation/v1.0");
		}

		/// <summary>
		/// Builds the reply instead of renaming the root, because the output carries only selected
		/// fields plus a copy of the PermissionToStartupControl block.
		/// </summary>
		protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
		{
			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s", "http://registry.agency.example/MGSN/StartupPermissionControlIn/v2.0");

			XDocument result = XDocument.Parse(content);
			var el = result.XPathSelectElement("/s:PermissionToStartupControlIn/s:PermissionToStartupControl", nsManager);
			var nodes = el?.Nodes();
			string delete = result
				.XPathSelectElement("/s:PermissionToStartupControlIn/s:delete", nsManager)
				?.Value;

			// Builds the reply root from scratch in the output namespace with an "out" prefix.
			// Children are added in a fixed order: requestID, documentID, delete, then
			// PermissionToStartupControl.
			var uriOut = (XNamespace)"http://registry.agency.example/MGSN/StartupPermissionControlOut/v2.0";
			XElement res = new XElement(
				uriOut + "StartupPermissionControlOut",
				new XAttribute(XNamespace.Xmlns + "out", uriOut.ToString()),
				new XElement(uriOut + "requestID", document.ConfirmUID));
			// documentID comes from the stored Document filled by U_004_329_In, not from this
			// content, and is written only when non-empty.
			if (!string.IsNullOrEmpty(document.OuterDocumentID))
			{
				res.Add(new XElement(uriOut + "documentID", document.OuterDocumentID));
			}
			if (!string.IsNullOrEmpty(delete))
			{
				res.Add(new XElement(uriOut + "delete", delete));
			}

			// Any() counts every node, but only element children are copied. A block holding only
			// text therefore yields an empty PermissionToStartupControl element.
			if (nodes != null && nodes.Any())
			{
				// Each child element is serialised and reparsed into a detached copy that keeps
				// its input namespace; only the wrapper is renamed into the output namespace.
				res.Add(new XElement(uriOut + "PermissionToStartupControl",
					nodes.OfType<XElement>().Select(ew => XElement.Parse(ew.ToString()))));
			}

			return res.ToString();
		}
		/// <summary>
		/// Only code 000 gets the notification here; 002 is not special-cased and goes to the base.
		/// For 003 with the marker text, and for 004, the response is edited first and the base
		/// reply then reflects the new description or HTTP 500.
		/// </summary>
		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (!serviceResponse.IsSystemEvent)
				return base.GetResponseContent(serviceResponse);

			if (serviceResponse.ResultCode == "000")
			{
				return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _oldStyleNotification));
			}

			if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
			{
				serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
			}
			else if (serviceResponse.ResultCode == "004")
			{
				serviceResponse.WithHttpCode(500);
			}
			return base.GetResponseContent(serviceResponse);
		}
	}

	public class U_004_331_IN : StandardInService
	{
		public U_004_331_IN(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_004_331_IN> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
		{
			Dal.PostgreSQL.Entity.Document doc = base.GetDocument(content);

			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s1", "http://esb.agency.example/MGSN/ConditionIn/v1.0");
			nsManager.AddNamespace("s2", "http://xmlns.oracle.com/MSG_Condition_MGSN_v1");
			XDocument xDoc = XDocument.Parse(content);
			doc.OuterDocumentID = xDoc
				.XPathSelectElement("/s1:MGSN_ConditionIn/s1:documentID", nsManager)
				?.Value;

			// The stored number is ObjParentID from the condition content, not a field named
			// documentNumber.
			doc.OuterDocumentNumber = xDoc
				.XPathSelectElement("/s1:MGSN_ConditionIn/s1:MGSNCondition/s2:DocContent/s2:ObjParentID", nsManager)
				?.Value;

			string dateCondition = xDoc
				.XPathSelectElement("/s1:MGSN_ConditionIn/s1:MGSNCondition/s2:DocContent/s2:DateCondition", nsManager)
				?.Value;
			// A missing DateCondition leaves OuterDateTime untouched. A malformed one makes
			// DateTime.Parse throw. An offset is folded into UTC.
			if (dateCondition != null)
			{
				doc.OuterDateTime = DateTime.Parse(dateCondition, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
			}

			return doc;
		}
	}

	public class U_004_332_OUT : StandardOutService
	{
		public override string SupplierServiceName => "U_004_331_IN";

		/// <summary>
		/// These two request types replace the base getData and confirm actions with this service's
		/// ConditionOut values.
		/// </summary>
		protected override string GetDataRequestType => "http://esb.agency.example/MGSN/ConditionOut/v1.0/getData";

		protected override string ConfirmRequestType => "http://esb.agency.example/MGSN/ConditionOut/v1.0/confirm";

		private XNamespace _oldStyleNotification = "http://esb.agency.example/000/Confirmation/v1.0";

		public U_004_332_OUT(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_004_332_OUT> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override string GetConfirmationRequestId(string content)
		{
			return GetConfirmationRequestId(content, _oldStyleNotification);
		}

		protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
		{
			return ReplaceRootElement(content,
				"http://esb.agency.example/MGSN/ConditionOut/v1.0",
				"MGSN_ConditionOut",
				document.ConfirmUID);
		}

		/// <summary>
		/// Handles result codes the same way as U_004_330_Out: 000 becomes a notification, and 003
		/// with the marker text or 004 is edited before the base reply.
		/// </summary>
		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (!serviceResponse.IsSystemEvent)
				return base.GetResponseContent(serviceResponse);

			if (serviceResponse.ResultCode == "000")
			{
				return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _oldStyleNotification));
			}

			if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
			{
				serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
			}
			else if (serviceResponse.ResultCode == "004")
			{
				serviceResponse.WithHttpCode(500);
			}
			return base.GetResponseContent(serviceResponse);
		}
	}

	/// <summary>
	/// Reads documentID, documentNumber and documentDate, all directly under infoWrapperIn.
	/// </summary>
	public class U_004_342_In : StandardInService
	{
		protected override string PublishRequestType => "urn:publishData";

		public U_004_342_In(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_004_342_In> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
		{
			Dal.PostgreSQL.Entity.Document doc = base.GetDocument(content);

			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s", "http://esb.agency.example/004/U_004_342_IN/v1.0");

			XDocument xDoc = XDocument.Parse(content);
			doc.OuterDocumentID = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentID", nsManager)
				?.Value;

			doc.OuterDocumentNumber = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentNumber", nsManager)
				?.Value;

			string documentDate = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentDate", nsManager)
				?.Value;
			if (documentDate != null)
			{
				doc.OuterDateTime = DateTime.Parse(documentDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
			}
			return doc;
		}
	}

	public class U_004_343_Out : StandardOutService
	{
		public override string SupplierServiceName => "U_004_342_In";
		/// <summary>
		/// Used with LINQ to XML element lookup in GetDocumentResponse, where XPath prefixes don't
		/// apply.
		/// </summary>
		private XNamespace _in = "http://esb.agency.example/004/U_004_342_IN/v1.0";
		private XNamespace _oldStyleNotification = "http://esb.agency.example/000/Confirmation/v1.0";

		public U_004_343_Out(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage,
			ServiceXmlUrlResolver<U_004_343_Out> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override string GetConfirmationRequestId(string content)
		{
			return GetConfirmationRequestId(content, "http://esb.agency.example/000/Confirmation/v1.0");
		}

		/// <summary>
		/// Builds infoWrapperOut in the output namespace. Children are added in this order:
		/// requestID, documentID, documentNumber, documentDate, delete, document. Each optional
		/// part is skipped when its source is missing.
		/// </summary>
		protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
		{
			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s", "http://esb.agency.example/004/U_004_342_IN/v1.0");

			XDocument xDoc = XDocument.Parse(content);
			var el = xDoc.XPathSelectElement("/s:infoWrapperIn/s:document", nsManager);
			var nodes = el?.Nodes();

			string delete = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:delete", nsManager)
				?.Value;

			string documentDate = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentDate", nsManager)
				?.Value;

			var uri = (XNamespace)"http://esb.agency.example/004/U_004_343_OUT/v1.0";
			XElement res = new XElement(
				uri + "infoWrapperOut",
				new XAttribute(XNamespace.Xmlns + "out", uri.ToString()),
				new XElement(uri + "requestID", document.ConfirmUID));
			if (!string.IsNullOrEmpty(document.OuterDocumentID))
			{
				res.Add(new XElement(uri + "documentID", document.OuterDocumentID));
			}

			// Unlike documentID, the number is written whenever it is non-null, so an empty string
			// still produces an empty documentNumber element.
			if (document.OuterDocumentNumber != null)
			{
				res.Add(new XElement(uri + "documentNumber", document.OuterDocumentNumber));
			}

			// This direct lookup needs infoWrapperIn in the input namespace as the root element.
			// The string cast returns null when documentDate is absent, and the element is then
			// omitted. The date is copied as raw text, not from the parsed OuterDateTime.
			var documentDateNodeValue = (string)xDoc.Element(_in + "infoWrapperIn").Element(_in + "documentDate");
			if (documentDateNodeValue != null)
			{
				res.Add(new XElement(uri + "documentDate", documentDateNodeValue));
			}

			if (!string.IsNullOrEmpty(delete))
			{
				res.Add(new XElement(uri + "delete", delete));
			}

			// Here every child node is passed, text included. LINQ to XML clones nodes that
			// already have a parent, so the parsed input stays unchanged and each child keeps its
			// input namespace.
			if (nodes != null && nodes.Any())
			{
				res.Add(new XElement(uri + "document", nodes));
			}

			return res.ToString();
		}
		/// <summary>
		/// There is no 004 branch, so 004 reaches the base unchanged. Code 003 with the marker text
		/// gets its description rewritten and then also falls through to the base reply.
		/// </summary>
		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (!serviceResponse.IsSystemEvent)
				return base.GetResponseContent(serviceResponse);

			if (serviceResponse.ResultCode == "003" && serviceResponse.ResultDescription.Contains("Неверный requestID"))
			{
				serviceResponse.WithDescription("Incorrect result size: expected 1, actual 0");
			}
			else if (serviceResponse.ResultCode == "000")
			{
				return Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, _oldStyleNotification));
			}

			return base.GetResponseContent(serviceResponse);
		}
	}

	/// <summary>
	/// Reads the same three fields as U_004_342_In, under its own input namespace.
	/// </summary>
	public class U_004_344_In : StandardInService
	{
		protected override string PublishRequestType => "urn:publishData";

		public U_004_344_In(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_004_344_In> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override Dal.PostgreSQL.Entity.Document GetDocument(string content)
		{
			Dal.PostgreSQL.Entity.Document doc = base.GetDocument(content);

			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s", "http://esb.agency.example/004/U_004_344_IN/v1.0");

			XDocument xDoc = XDocument.Parse(content);
			doc.OuterDocumentID = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentID", nsManager)
				?.Value;

			doc.OuterDocumentNumber = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentNumber", nsManager)
				?.Value;

			string documentDate = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentDate", nsManager)
				?.Value;
			if (documentDate != null)
			{
				doc.OuterDateTime = DateTime.Parse(documentDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
			}
			return doc;
		}
	}

	/// <summary>
	/// Mirrors U_004_343_Out with the 344/345 namespaces. It has no GetResponseContent override, so
	/// every result code is shaped by StandardOutService.
	/// </summary>
	public class U_004_345_Out : StandardOutService
	{
		public override string SupplierServiceName => "U_004_344_In";
		private XNamespace _in = "http://esb.agency.example/004/U_004_344_IN/v1.0";

		public U_004_345_Out(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage,
			ServiceXmlUrlResolver<U_004_345_Out> xmlResolver)
			: base(bus, dal, logger, storage, xmlResolver)
		{
		}

		protected override string GetConfirmationRequestId(string content)
		{
			return GetConfirmationRequestId(content, "http://esb.agency.example/000/Confirmation/v1.0");
		}

		protected override string GetDocumentResponse(Dal.PostgreSQL.Entity.Document document, string content)
		{
			var nsManager = new XmlNamespaceManager(new NameTable());
			nsManager.AddNamespace("s", "http://esb.agency.example/004/U_004_344_IN/v1.0");

			XDocument xDoc = XDocument.Parse(content);
			var el = xDoc.XPathSelectElement("/s:infoWrapperIn/s:document", nsManager);
			var nodes = el?.Nodes();

			string delete = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:delete", nsManager)
				?.Value;

			string documentDate = xDoc
				.XPathSelectElement("/s:infoWrapperIn/s:documentDate", nsManager)
				?.Value;

			var uri = (XNamespace)"http://esb.agency.example/004/U_004_345_OUT/v1.0";
			XElement res = new XElement(
				uri + "infoWrapperOut",
				new XAttribute(XNamespace.Xmlns + "out", uri.ToString()),
				new XElement(uri + "requestID", document.ConfirmUID));
			if (!string.IsNullOrEmpty(document.OuterDocumentID))
			{
				res.Add(new XElement(uri + "documentID", document.OuterDocumentID));
			}

			if (document.OuterDocumentNumber != null)
			{
				res.Add(new XElement(uri + "documentNumber", document.OuterDocumentNumber));
			}

			// Needs infoWrapperIn as the root in the input namespace. A missing documentDate casts
			// to null and is skipped.
			var documentDateNodeValue = (string)xDoc.Element(_in + "infoWrapperIn").Element(_in + "documentDate");
			if (documentDateNodeValue != null)
			{
				res.Add(new XElement(uri + "documentDate", documentDateNodeValue));
			}

			if (!string.IsNullOrEmpty(delete))
			{
				res.Add(new XElement(uri + "delete", delete));
			}

			if (nodes != null && nodes.Any())
			{
				res.Add(new XElement(uri + "document", nodes));
			}

			return res.ToString();
		}
	}
}
