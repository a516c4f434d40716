/*
 * Receives HEAD, GET and POST requests at soap/{serviceName}, turns each into a ServiceRequest,
 * sends it over the RawRabbit bus as a request/response call and writes the reply to the HTTP
 * response. For POST, Process validates the SOAP envelope and takes the credentials from it; for
 * other verbs it takes them from the Authorization header. Any failure before the reply arrives is
 * logged and replaced by an InvalidRequest reply with status 500. A found service formats the body
 * and picks the status; otherwise a SOAP Fault or plain text is written, and file replies are
 * unpacked from FileDetail XML.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common;
using SelroTia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Configuration;
using RawRabbit.Configuration.Exchange;
using RawRabbit.Configuration.Request;

namespace SelroTia.Controllers
{
    [Route(Route)]
    public class SoapController : Controller
    {
        public const string Route = "soap";
        public const string EventName = "SoapController";
        public EventId EventId = new EventId(StableHash.GetStableHashCode(EventName), EventName);

        private readonly ILogger _logger;
        private readonly IBusClient _bus;
        private readonly ServiceContainer _serviceContainer;
        private readonly Dal.PostgreSQL.IDal _dal;
        private readonly System.Xml.XmlUrlResolver _xmlResolver;
        private readonly RawRabbitConfiguration _rawRabbitConfiguration;

       public SoapController(
            ILogger<SoapController> logger,
            ServiceContainer serviceContainer,
            IBusClient bus,
            Dal.PostgreSQL.IDal dal,
            System.Xml.XmlUrlResolver fileXmlUrlResolver,
            RawRabbitConfiguration rawRabbitConfiguration)
        {
            if (rawRabbitConfiguration == null) { throw new ArgumentNullException(nameof(rawRabbitConfiguration)); }

            _logger = logger;
            _bus = bus;
            _serviceContainer = serviceContainer;
            _dal = dal;
            _xmlResolver = fileXmlUrlResolver;
            _rawRabbitConfiguration = rawRabbitConfiguration;
        }


        [HttpHead]
        [Route("{serviceName}")]
        public async Task Head(string serviceName)
        {
            await Process(serviceName, "HEAD");
        }

        [HttpGet]
        [Route("{serviceName}")]
        public async Task Get(string serviceName)
        {
            await Process(serviceName, "GET");
        }

        /// <summary>
        /// POST needs one of these XML media types; MVC answers other content types itself without
        /// entering Process.
        /// </summary>
        [HttpPost]
        [Consumes("application/xml", "text/xml", "application/soap+xml")]
        [Route("{serviceName}")]
        public async Task Post(string serviceName)
        {
            await Process(serviceName, "POST");
        }

        private async Task Process(
            string serviceName,
            string requestMethod)
        {
            // A fresh GUID per call goes into HttpContext.Items, from which ToLogContext builds
            // the log context; it also tags the error reply.
            var requestId = Guid.NewGuid().ToString();
            HttpContext.Items.Add("request_id", requestId);

            // The reply reuses the request's content type unless a file reply overrides it further
            // down.
            Response.ContentType = Request.ContentType;

            if (Request.Headers.ContainsKey("SOAPAction"))
            {
                Response.Headers.Add("SOAPAction", Request.Headers["SOAPAction"]);
            }

            // Declared outside the try so the catch and the formatting below can use them; service
            // stays null when the lookup fails, which steers the reply to the fallback branches.
            ServiceResponse? response;
            IService? service = null;
            string? requestBody;
            string? requestType;
            ServiceRequest? serviceRequest = null;
            try
            {
                // Disposing the reader also disposes Request.Body.
                using (StreamReader reader = new StreamReader(Request.Body))
                {
                    requestBody = await reader.ReadToEndAsync();
                }

                service = _serviceContainer.GetServiceByName(serviceName);
                if (service == null)
                {
                    // Caught below and turned into an InvalidRequest reply with status 500, like
                    // any other exception in this block.
                    throw new ArgumentException($"Service with name {serviceName} not found");
                }

                string? requestContent = null;
                if (requestMethod == "POST")
                {
                    // The raw envelope is checked against the SOAP envelope and WS-Security
                    // schemas, resolved through the injected resolver, before anything is
                    // extracted from it.
                    Xsd.ValidateXsdSchemas(
                        requestBody,
                        new[]
                        {
                            "http://schemas.xmlsoap.org/soap/envelope/",
                            "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
                        },
                        _xmlResolver);

                    Soap.CheckIsSoap(requestBody);
                    (string userName, string password) userAndPass = Soap.ExtractUserNameAndPassword(requestBody);
                    requestContent = Soap.ExtractBody(requestBody);
                    // The request type is taken from the HTTP request headers, not from the
                    // envelope.
                    requestType = Soap.ParseSoapHeader(Request.Headers, true);
                    // Query keys are lowercased and each keeps all its values as an array.
                    serviceRequest = new ServiceRequest
                    {
                        RequestId = requestId,
                        RequestType = requestType,
                        Content = requestContent,
                        FullSoapMessage = requestBody,
                        UserName = userAndPass.userName,
                        Password = userAndPass.password,
                        LogContext = HttpContext.Items.ToLogContext(),
                        Query = Request.Query.Keys.ToDictionary(k => k.ToLower(), v => Request.Query[v].ToArray())
                    };
                }
                else
                {
                    (string userName, string password) userAndPass = Http.ExtractUserNameAndPassword(Request.Headers["Authorization"], "iso-8859-1");
                    // For HEAD and GET the credentials come from the Authorization header decoded
                    // as ISO-8859-1, the raw body becomes Content, FullSoapMessage is left null
                    // and the type is the lowercased verb, e.g. "get".
                    requestContent = requestBody;
                    requestBody = null;
                    requestType = requestMethod.ToLower();
                    serviceRequest = new ServiceRequest
                    {
                        RequestId = requestId,
                        RequestType = requestType,
                        Content = requestContent,
                        FullSoapMessage = requestBody,
                        UserName = userAndPass.userName,
                        Password = userAndPass.password,
                        LogContext = HttpContext.Items.ToLogContext(),
                        Query = Request.Query.Keys.ToDictionary(k => k.ToLower(), v => Request.Query[v].ToArray())
                    };
                }


                // The message goes to the durable topic exchange BRANOLIO.ROOT.SOAP with routing
                // key {service.Name}.inbound.sync, e.g. "orders.inbound.sync" for a service named
                // orders, and the awaited reply becomes response; service is non-null here because
                // a missing one threw above.
                response = await _bus.RequestAsync
                <ServiceRequest, ServiceResponse>(serviceRequest, default(Guid), cfg =>
                {
                    cfg.WithExchange(e => e.WithName("BRANOLIO.ROOT.SOAP")
                           .WithDurability(true)
                         .WithType(ExchangeType.Topic))
                       .WithRoutingKey($"{service.Name}.inbound.sync");
                });
            }
            catch (Exception ex)
            {
                // Logged inside a scope built from HttpContext.Items, which holds the request id.
                using (_logger.BeginScope(HttpContext.Items.ToLogContext()))
                {
                    _logger.LogError(EventId, ex, "Error");
                }
                // Failures become an InvalidRequest reply carrying the request id, the exception
                // message and status 500.
                response = ServiceResponse.InvalidRequest                   
                   .WithRequestId(requestId)
                   .WithDescription(ex.Message)
                   .WithHttpCode((int)HttpStatusCode.InternalServerError);
            }

            if (response.LogContext != null)
            {
                // The reply's log context replaces HttpContext.Items for any later logging.
                HttpContext.Items = response.LogContext.ToHttpContext();
            }

            string? result;
            // An empty reply writes no body; only the status code below is applied.
            if (response.IsEmptyResponse)
            {
                result = null;
            }
            else if (service != null)
            {
                // A found service formats its own reply, even one produced by the catch block.
                result = service.GetResponseContent(response);
            }
            else if (requestMethod == "POST")
            {
                // No service and a POST: the description is wrapped as a SOAP Fault with code
                // Server whose detail repeats the request id, result code and description.
                XNamespace SOAP_ENV = "http://schemas.xmlsoap.org/soap/envelope/";
                XNamespace NS1 = "http://octopus.ocean/000/Confirmation/v1.0";

                result = Soap.WrapIntoSoap(
                    headerElement: null,
                    bodyElement: new XElement(SOAP_ENV + "Fault",
                        new XElement("faultcode", "Server"),
                        new XElement("faultstring", response.ResultDescription),
                        new XElement("detail",
                            new XElement(NS1 + "systemEventNotification",
                                new XAttribute(XNamespace.Xmlns + "NS1", NS1.ToString()),
                                new XElement(NS1 + "requestID", response.RequestId),
                                new XElement(NS1 + "resultCode", response.ResultCode),
                                new XElement(NS1 + "resultDescription", response.ResultDescription)))));
            }
            else
            {
                // No service and HEAD or GET: the description is written as plain text.
                result = response.ResultDescription;
            }

            // A found service picks the status from request and reply; otherwise the reply's
            // HttpCode is used, and null keeps the framework default.
            var httpCode = service != null ? service.GetResponseCode(serviceRequest!, response) : response.HttpCode;
            if (httpCode != null)
            {
                HttpContext.Response.StatusCode = httpCode.Value;
            }

            if (result != null)
            {
                if (response.IsFile)
                {
					// File replies carry FileDetail XML; its constructor swallows parse errors, so
					// a null Content means the XML could not be read and the text is written as
					// is.
					var file = new Apps.FileDetail(result);
					if (file.Content != null)
					{
						if (!string.IsNullOrEmpty(file.ContentType))
						{
							Response.ContentType = file.ContentType;
						}
						if (!string.IsNullOrEmpty(file.ContentDisposition))
						{
							Response.Headers["Content-Disposition"] = file.ContentDisposition;
						}
						// Length comes from the XML and is 0 when contentLength is absent.
						Response.ContentLength = file.ContentLength;

						await Response.Body.WriteAsync(file.Content, 0, file.Content.Length);
					}
					else
					{
						await Response.WriteAsync(result, Encoding.UTF8);
					}
                }
                else
                {
                    await Response.WriteAsync(result, Encoding.UTF8);
                }
            }
        }
    }
}
