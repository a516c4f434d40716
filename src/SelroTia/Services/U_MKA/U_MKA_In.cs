/*
 * Base for services that forward a document to an external messaging endpoint and then record it.
 * ProcessRequestSync authenticates the caller and accepts only resolvePackage or publishData
 * commands. It then sends a putMessage built from the subclass's GetDocument through IMkaApp and
 * republishes an mkaDocument envelope holding the returned messageID and the document.
 * ProcessRequestAsync, bound to the exchange named by ListenToExchanges, stores a Document whose
 * outer id comes from GetDocumentNumber. Subclasses supply Config and GetDocument and may override
 * how ids are read.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.AspNetCore.Http;
using Storage.Mongo;
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace SelroTia.Services.U_MKA
{
	/// <summary>
	/// Connection settings for one forwarding service; ServiceTimeout is serialized through
	/// ServiceTimeoutString.
	/// </summary>
	public class U_MKA_Config
	{
		public string CaseType { get; set; }
		public string SystemID { get; set; }
		public string EndpointAddress { get; set; }

		/// <summary>
		/// The TimeSpan itself is excluded from XML; the string property below carries it.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public TimeSpan ServiceTimeout { get; set; }
		/// <summary>
		/// XmlConvert uses ISO 8601 durations, so an element value PT30S becomes 30 seconds; an
		/// invalid string throws FormatException when set.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		[System.Xml.Serialization.XmlElement("ServiceTimeout")]
		public string ServiceTimeoutString
		{
			get { return System.Xml.XmlConvert.ToString(ServiceTimeout); }
			set { ServiceTimeout = System.Xml.XmlConvert.ToTimeSpan(value); }
		}

	}

	public abstract class U_MKA_In : ServiceBase
	{
		protected readonly IMemoryCache _configCache;
		private readonly IMkaApp _mkaApp;
		protected abstract U_MKA_Config Config { get; }
		protected abstract object GetDocument(string request);
		/// <summary>
		/// Runtime type name, so each subclass gets its own name and exchange, e.g.
		/// U_MKA_395.process.
		/// </summary>
		public override string Name => GetType().Name;
		public override string SupplierServiceName => throw new NotImplementedException();
		protected override System.Collections.Generic.IEnumerable<string> ListenToExchanges => new [] {$"{Name}.process"};

		public U_MKA_In(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver xmlResolver, IMkaApp mkaApp)
            : base(bus, dal, logger, storage, xmlResolver)
        {
            _configCache = configCache;
		    _mkaApp = mkaApp;
		}
        /// <summary>
        /// Second stage: rejects messages without a UserId and records a Document whose outer id is
        /// GetDocumentNumber applied to the content. It then stores the new id on the message.
        /// Errors are logged within the message's log context and rethrown.
        /// </summary>
        protected override Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                if (!msg.UserId.HasValue)
                {
                    return Task.FromResult(ServiceResponse.Unauthorized
                        .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
                        .WithDescription("Для документа не задан UserID"));
                }

                // Adds the service name to the log context that travels with the message and
                // scopes any error log below.
                msg.LogContext["service_id"] = Name;
                var documentId = _dal.AddDocument(msg.RequestId, new Document() { 
                    ServiceID = Id, 
                    OuterDocumentID = GetDocumentNumber(msg.Content), 
                    cUserID = (short)msg.UserId.Value 
                });
                
                msg.DocumentId = documentId;

                return Task.FromResult(ServiceResponse.Ok.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext));
            }
            catch (System.Exception ex)
            {
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} async exception");
                }
                throw;
            }
        }

	    /// <summary>
	    /// First stage: authentication, command check, forwarding and republishing. Any exception
	    /// is logged and turned into an InvalidRequest carrying HTTP 500 and the exception message,
	    /// so this method returns a response instead of throwing.
	    /// </summary>
	    protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
	    {
		    try
		    {
			    // Credentials are checked against this service Id using an MD5 hash of the
			    // password; a null user means no access.
			    var user = _dal.AuthorizeByLoginAndPasswordHash((int) Id, msg.UserName, Common.Hasher.GetMD5(msg.Password));
			    if (user == null)
			    {
				    return ServiceResponse.Unauthorized.WithDescription(
					    $"Неверные параметры аутентификации [логин: {msg.UserName}]. У системы нет прав доступа к сервису {Id}");
			    }

			    // The resolved user id travels on the republished request, where the second stage
			    // requires it.
			    msg.UserId = user.ID;
			    msg.UserName = user.Name;
			    msg.LogContext["user_name"] = user.Name;
			    msg.LogContext["user_id"] = user.ID;

			    // An empty type, or one containing either word, is normalized to resolvePackage,
			    // so validation always runs with that type; anything else is rejected.
			    if (string.IsNullOrEmpty(msg.RequestType)
			        || msg.RequestType.Contains("resolvePackage")
			        || msg.RequestType.Contains("publishData"))
			    {
				    msg.RequestType = "resolvePackage";
			    }
			    else
			    {
				    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
					    .WithDescription("Неизвестная команда");
			    }

			    ValidateXsdForService(msg.Content, msg.RequestType);

			    // An empty putMessage is treated as an invalid request before anything is sent.
			    var mkaRequest = GetMkaRequest(msg.Content);

			    if (string.IsNullOrEmpty(mkaRequest))
			    {
				    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
					    .WithDescription("Некорректный запрос");
			    }

			    // Sends to the configured endpoint with the configured timeout; the reply is read
			    // as putMessageResponse XML.
			    var mkaResponse = await _mkaApp
				    .PutMessage(Config.EndpointAddress, mkaRequest, Config.ServiceTimeout, msg.LogContext);

			    // A reply without a messageID gives InvalidRequest with no description.
			    var messageID = GetMessageNumber(mkaResponse);

			    if (string.IsNullOrEmpty(messageID))
			    {
				    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
			    }

			    // Envelope read back by GetDocumentNumber in the second stage; GetDocument parses
			    // the original content again here.
			    var request = new XDocument(
				    new XElement("mkaDocument",
					    new XElement("messageID", messageID),
					    new XElement("document", GetDocument(msg.Content))
				    )
			    ).ToString();

			    var serviceRequest = new ServiceRequest
			    {
				    Content = request,
				    RequestId = msg.RequestId,
				    RequestType = "publishDoc",
				    UserId = msg.UserId,
				    LogContext = msg.LogContext
			    };

			    // Hands the envelope on as publishDoc before replying, so a publish failure falls
			    // into the catch and the caller gets the error response.
			    await PublishToProcess(serviceRequest);

			    // Marked as a system event so that GetResponseContent can return the SOAP
			    // confirmation.
			    return ServiceResponse.Ok.AsSystemEvent().WithRequestId(msg.RequestId).WithDescription("Ok")
				    .WithLogContext(msg.LogContext);
		    }
		    catch (System.Exception ex)
		    {
			    using (_logger.BeginScope(msg.LogContext))
			    {
				    _logger.LogError(EventId, ex, $"{Name} sync exception");
			    }

			    return ServiceResponse.InvalidRequest.WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
				    .WithDescription($"FAIL:{ex.Message}").WithHttpCode(StatusCodes.Status500InternalServerError);
		    }
	    }
		public override string GetResponseContent(ServiceResponse serviceResponse)
		{
			if (serviceResponse.IsSystemEvent)
			{
				if (serviceResponse.ResultCode == "000" || serviceResponse.ResultCode == "002")
				{
					return Common.Soap.WrapIntoSoap(null, GetSystemEventNotificationResponse(serviceResponse, "http://bus.cityplanning.example/000/Confirmation/v1.0"));
				}
			}
			return base.GetResponseContent(serviceResponse);
		}

		/// <summary>
		/// Wraps the subclass document in putMessage; only the root carries the messaging
		/// namespace, and the three children are unqualified.
		/// </summary>
		protected virtual string GetMkaRequest(string request)
		{
			var document = GetDocument(request);
			XNamespace messagingNamespace = "http://MessagingSystemLibrary/MessagingServiceInterface";
			return new XDocument(
				new XElement(messagingNamespace + "putMessage",
					new XElement("systemID", Config.SystemID),
					new XElement("document", document),
					new XElement("documentType", Config.CaseType)
				)
			).ToString();
		}

		/// <summary>
		/// Reads messageID under the putMessageResponse root, matching messageID without a
		/// namespace; returns null when it is absent, while malformed XML throws.
		/// </summary>
		protected virtual string GetMessageNumber(string xml)
		{
			var document = XDocument.Parse(xml);
			var namespaceManager = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
			namespaceManager.AddNamespace("s", "http://MessagingSystemLibrary/MessagingServiceInterface");
			return document
				.XPathSelectElement("/s:putMessageResponse/messageID", namespaceManager)
				?.Value;
		}

		/// <summary>
		/// Default outer id: the messageID stored in the mkaDocument envelope.
		/// </summary>
		protected virtual string GetDocumentNumber(string xml)
		{
			var document = XDocument.Parse(xml);
			return document
				.XPathSelectElement("/mkaDocument/messageID")
				?.Value;
		}
	}
}
