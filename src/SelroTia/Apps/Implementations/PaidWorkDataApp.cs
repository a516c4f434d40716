/*
 * Posts an XML request to the paid work data provider and returns the raw response body. A failed
 * attempt is retried immediately, up to tryCount extra times. An attempt fails on a non-200
 * status, an empty body or an exception from the call itself.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelroTia.Apps.Implementations
{
	public class PaidWorkDataApp : IPaidWorkDataApp
	{
		private readonly ILogger _logger;

		private string AppName => "PaidWorkDataProvider";

		private EventId EventId => new EventId(Common.StableHash.GetStableHashCode(AppName), AppName);

		public PaidWorkDataApp(ILogger<PaidWorkDataApp> logger)
		{
			_logger = logger;
		}

		public async Task<string> GetDocuments(string url, TimeSpan requestTimeout, int tryCount, string requestBody, IDictionary<string, object> logContext)
		{
			var responseStatusCode = -1;
			var responseBody = (string)null;

			// The same request and client are reused for every attempt.
			var request = new RestRequest(Method.POST)
				.AddParameter("text/xml; charset=utf-8", requestBody, ParameterType.RequestBody);
			request.Timeout = (int)requestTimeout.TotalMilliseconds;

			var client = new RestClient(url);

			// Each pass of the loop is one attempt. The finally block runs on return, continue and
			// throw alike, so every attempt writes its own log entry.
			while (true)
			{
				try
				{
					var response = await client.ExecuteTaskAsync(request);
					responseStatusCode = (int)response.StatusCode;
					responseBody = response.Content;

					if (responseStatusCode != 200)
					{
						throw new Exception($"{AppName} returned {responseStatusCode} status code");
					}

					if (string.IsNullOrEmpty(responseBody))
					{
						throw new Exception($"{AppName} returned empty body");
					}

					return responseBody;
				}
				catch (Exception ex)
				{
					// Post-decrement allows tryCount retries: with 2, failures continue at 2 and 1
					// and the third failure rethrows, giving three attempts; zero or negative
					// gives one.
					if (tryCount-- > 0)
					{
						continue;
					}

					throw ex;
				}
				finally
				{
					using (_logger.BeginScope(logContext.Append(
						new Dictionary<string, object>
						{
							{ "request_headers", JsonConvert.SerializeObject(new HeaderDictionary(request.Parameters.Where(p => p.Type == ParameterType.HttpHeader).ToDictionary(p => p.Name, p => new Microsoft.Extensions.Primitives.StringValues($"{p.Value}")))) },
							{ "request_body", requestBody },
							{ "url", client.BuildUri(request) },
							{ "response_statusCode", responseStatusCode },
							{ "response_body", responseBody }
						})))
					{
						_logger.LogInformation(EventId, $"Sending to {AppName}: {requestBody}");
					}
				}
			}
		}
	}
}
