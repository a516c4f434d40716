/*
 * Sends XML to remote HTTP services for verification, signing, PEM signing and digest retrieval,
 * each call POSTing the xml as a text/xml body to the given url through a new RestClient. Every
 * public method takes the same path: execute, throw on any status other than 200, interpret the
 * body, write an information log, and return. Any exception along the way is logged at error level
 * inside a scope from BeginLoggerScope and then rethrown with throw, so callers receive the same
 * exception object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RestSharp;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System;
using Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using SelroTia.Apps.Interfaces;

namespace SelroTia.Apps.Implementations
{
    public class SigningApp : ISigningApp
    {
        private readonly ILogger<SigningApp> _logger;

        private string AppName => nameof(SigningApp);
        /// <summary>
        /// Rebuilt on every access; both the id, taken from StableHash.GetStableHashCode, and the
        /// name come from the class name.
        /// </summary>
        private EventId EventId => new EventId(StableHash.GetStableHashCode(AppName), AppName);

        public SigningApp(ILogger<SigningApp> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Opens a logging scope built from the caller's logContext plus the full URL, the request
        /// headers as JSON, the first request-body parameter value and the response status and
        /// content. When the exception came before response was assigned, response is null and both
        /// response entries are null.
        /// </summary>
        private static IDisposable BeginLoggerScope(ILogger logger, IRestClient client, IRestRequest request, IRestResponse response, IDictionary<string, object> logContext)
        {
            return logger.BeginScope(logContext.Append(new Dictionary<string, object>
            {
                { "url", client.BuildUri(request) },
                { "request_headers", JsonConvert.SerializeObject(new HeaderDictionary(request.Parameters.Where(
                        p => p.Type == ParameterType.HttpHeader).ToDictionary(
                        p => p.Name,
                        p => new StringValues(p.Value.ToString())))) },
                { "request_body", request.Parameters.FirstOrDefault(
                        p => p.Type == ParameterType.RequestBody)?.Value },
                { "response_statusCode", response?.StatusCode },
                { "response_body", response?.Content }
            }));
        }

        /// <summary>
        /// Returns true only for a 200 reply whose body deserializes to VerifyResult.Ok. An Error
        /// result returns false, while a non-200 status or an unreadable body throws.
        /// </summary>
        public async Task<bool> VerifyXml(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            var client = new RestClient(url);
            var request = new RestRequest(Method.POST)
                .AddParameter("text/xml", xml, ParameterType.RequestBody);

            IRestResponse response = null;
            try
            {
                response = await client.ExecuteTaskAsync(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"Verifying service returned {response.StatusCode} status code");

                var xmlSerializer = new XmlSerializer(typeof(VerifyResult));
                VerifyResult verifyResult;
                // Any deserialization failure, whatever its type, is wrapped as
                // XmlSchemaException, which the outer catch then logs and rethrows.
                try
                {
                    using (StringReader sr = new StringReader(response.Content))
                    verifyResult = (VerifyResult) xmlSerializer.Deserialize(sr);
                }
                catch (Exception ex)
                {
                    throw new XmlSchemaException("Verifying service returned bad xml", ex);
                }

                // The outcome is upper-cased, e.g. VerifyResult.Failed is logged as FAILED.
                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogInformation(EventId, "Verification " + verifyResult.ToString().ToUpperInvariant());
                return verifyResult == VerifyResult.Ok;
            }
            catch (Exception ex)
            {
                // Catches the transport and status errors as well as the exceptions thrown above.
                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogError(EventId, ex, "Verifying exception");
                throw;
            }
        }

        /// <summary>
        /// signIds are sent comma-joined in the signids header, so { "a", "b" } becomes "a,b". A
        /// null array makes string.Join throw before the try, so that failure is not logged. The
        /// signed document is returned as the raw response body.
        /// </summary>
        public async Task<string> SignXml(string requestId, string url, string xml, string[] signIds, IDictionary<string, object> logContext)
        {
            var client = new RestClient(url);
            var request = new RestRequest(Method.POST)
                .AddParameter("text/xml", xml, ParameterType.RequestBody)
                .AddHeader("signids", string.Join(",", signIds));

            IRestResponse response = null;
            try
            {
                response = await client.ExecuteTaskAsync(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"Signing service returned {response.StatusCode} status code");

                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogInformation(EventId, "Signing success");

                return response.Content;
            }
            catch (Exception ex)
            {
                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogError(EventId, ex, "Signing exception");
                throw;
            }
        }

        /// <summary>
        /// Same exchange as SignXml but without the signids header; the 200 response body is
        /// returned as is.
        /// </summary>
        public async Task<string> CreatePemSign(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            var client = new RestClient(url);
            var request = new RestRequest(Method.POST)
                .AddParameter("text/xml", xml, ParameterType.RequestBody);

            IRestResponse response = null;
            try
            {
                response = await client.ExecuteTaskAsync(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"Signing service returned {response.StatusCode} status code");

                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogInformation(EventId, "Signing success");

                return response.Content;
            }
            catch (Exception ex)
            {
                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogError(EventId, ex, "Signing exception");
                throw;
            }
        }

        /// <summary>
        /// Expects the body to be a single element named Digest with no child elements and returns
        /// its text, e.g. &lt;Digest&gt;q1w2=&lt;/Digest&gt; yields q1w2=.
        /// </summary>
        public async Task<string> GetDigestBase64(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            var client = new RestClient(url);
            var request = new RestRequest(Method.POST)
                .AddParameter("text/xml", xml, ParameterType.RequestBody);

            IRestResponse response = null;
            try
            {
                response = await client.ExecuteTaskAsync(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"Signing service returned {response.StatusCode} status code");

                XElement element;
                try
                {
                    element = XElement.Parse(response.Content);
                }
                catch (System.Xml.XmlException ex)
                {
                    throw new XmlSchemaException("Digest service returned bad xml", ex);
                }

                // XName comparison includes the namespace, so a Digest element in any XML
                // namespace is rejected as well; the raw body goes into the message.
                if (element.Name != "Digest" || element.Elements().Count() != 0)
                    throw new XmlSchemaException("Digest service returned bad xml. Expect single Digest node. Actual XML: " + response.Content);
                
                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogInformation(EventId, "Signing success");

                return element.Value;
            }
            catch (Exception ex)
            {
                using (BeginLoggerScope(_logger, client, request, response, logContext))
                    _logger.LogError(EventId, ex, "Signing exception");
                throw;
            }
        }

        /// <summary>
        /// Read from a root element named result whose text is Ok or Error; Error maps to Failed.
        /// </summary>
        [Serializable]
        [XmlRoot("result")]
        public enum VerifyResult
        {
            [XmlEnum(Name = "Ok")]
            Ok,

            [XmlEnum(Name = "Error")]
            Failed
        }
    }
}
