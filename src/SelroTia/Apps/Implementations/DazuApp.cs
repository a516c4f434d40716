/*
 * Client for a SOAP queue service reached over HTTP POST. GetData and Confirm differ only in the
 * SOAPAction header they pass to Send, which adds an Authorization header built from the username
 * and password and posts the caller's XML as text/xml. Send accepts status 200 or 202 and returns
 * the raw response body; any other status raises HttpRequestException. Each call logs one entry
 * with the headers (Authorization masked), URL, request and response bodies and status code.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SelroTia.Apps.Implementations
{
	public class DazuApp : IDazuApp
	{
		private readonly ILogger _logger;

		private string AppName => "DAZU";

		private EventId EventId => new EventId(Common.StableHash.GetStableHashCode(AppName), AppName);

		public DazuApp(ILogger<DazuApp> logger)
		{
			_logger = logger;
		}

		public async Task<string> GetData(string url, TimeSpan requestTimeout, string username, string password, string requestBody, IDictionary<string, object> logContext)
		{
			return await Send(url, "http://tempuri.org/IXMLQueueService/GetData", requestTimeout, username, password, requestBody, logContext);
		}

		public async Task<string> Confirm(string url, TimeSpan requestTimeout, string username, string password, string requestBody, IDictionary<string, object> logContext)
		{
			return await Send(url, "http://tempuri.org/IXMLQueueService/Confirm", requestTimeout, username, password, requestBody, logContext);
		}

		private async Task<string> Send(string url, string soapAction, TimeSpan requestTimeout, string username, string password, string requestBody, IDictionary<string, object> logContext)
		{
			// -1 stays in the log when no response was received before an exception.
			var statusCode = -1;
			var body = (string)null;

			// Built before the try block so the finally block can read its header parameters for
			// logging.
			var request = new RestRequest(Method.POST)
				.AddHeader("SOAPAction", soapAction)
				.AddHeader("Authorization", Common.Http.GetAuthorizationHeader(username, password, "utf-8"))
				.AddParameter("text/xml; charset=utf-8", requestBody, ParameterType.RequestBody);
			// RestSharp timeout in milliseconds; a 30-second TimeSpan becomes 30000.
			request.Timeout = (int)requestTimeout.TotalMilliseconds;

			try
			{
				var client = new RestClient(url);

				var response = await client.ExecuteTaskAsync(request);
				statusCode = (int)response.StatusCode;
				body = response.Content;

				// 202 is accepted as well as 200, and the body is returned as received, even when
				// empty.
				if (statusCode != 200 && statusCode != 202)
				{
					throw new HttpRequestException(string.Format("{0} service {1} returned {2} status code", AppName, url, statusCode));
				}

				return body;
			}
			finally
			{
				// Header values are copied into a HeaderDictionary for JSON serialization, with
				// the Authorization value replaced by *** so credentials do not reach the log.
				using (_logger.BeginScope(logContext.Append(
					new Dictionary<string, object>
					{
						{ "request_headers", JsonConvert.SerializeObject(new Microsoft.AspNetCore.Http.HeaderDictionary(request.Parameters.Where(p => p.Type == ParameterType.HttpHeader).ToDictionary(p => p.Name, p => new Microsoft.Extensions.Primitives.StringValues(p.Name == "Authorization" ? "***" : $"{p.Value}")))) },
						{ "url", url },
						{ "request_body", requestBody },
						{ "response_statusCode", statusCode },
						{ "response_body", body }
					})))
				{
					_logger.LogInformation(EventId, $"Sent to {AppName}: {requestBody}");
				}
			}
		}
	}
}
