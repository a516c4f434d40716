/*
 * Sends an XML message to the MKA service. PutMessage wraps the caller's fragment in a SOAP
 * envelope, posts it, and checks for status 200 or 202 and a non-empty body. It then returns the
 * inner XML of the response's SOAP Body. Each call, successful or not, logs the unwrapped request
 * body, headers, URL, status code and raw response.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SelroTia.Exceptions;

namespace SelroTia.Apps.Implementations
{
	public class MkaApp : IMkaApp
	{
		private readonly ILogger _logger;

		private string AppName => "MkaApp";

		private EventId EventId => new EventId(Common.StableHash.GetStableHashCode(AppName), AppName);

		public MkaApp(ILogger<MkaApp> logger)
		{
			_logger = logger;
		}

		public async Task<string> PutMessage(string url, string requestBody, TimeSpan requestTimeout, IDictionary<string, object> logContext)
		{
			var statusCode = -1;
			var content = (string)null;

			var request = new RestRequest(Method.POST)
				.AddParameter("text/xml", GetSoapMessage(requestBody), ParameterType.RequestBody);
			// Sets the read/write timeout rather than Timeout, so the limit applies to reading and
			// writing the request and response streams.
			request.ReadWriteTimeout = (int)requestTimeout.TotalMilliseconds;

			var client = new RestClient(url);

			try
			{
				var response = await client.ExecuteTaskAsync(request);
				statusCode = (int)response.StatusCode;
				content = response.Content;

				if (statusCode != 200 && statusCode != 202)
				{
					throw new Exception($"MKA returned {statusCode} status code");
				}

				if (string.IsNullOrEmpty(content))
				{
					throw new Exception("MKA returned empty body");
				}

				var namespaceManager = new XmlNamespaceManager(new NameTable());
				namespaceManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
				namespaceManager.AddNamespace("a", "http://ehd.example/");

				// XDocument.Parse throws on malformed XML, and that exception propagates after the
				// log entry is written.
				var documnet = XDocument.Parse(content);
				var body = documnet.XPathSelectElement("/s:Envelope/s:Body", namespaceManager);
				// Concatenates each child node of Body as XML text, so a single response element
				// comes back as its own markup; a missing Body yields null.
				var result = body?.Nodes()?.Aggregate("", (b, node) => b + node.ToString());

				return result;
			}
			finally
			{
				using (_logger.BeginScope(logContext.Append(
					new Dictionary<string, object>
					{
						{ "request_headers", JsonConvert.SerializeObject(new HeaderDictionary(request.Parameters.Where(p => p.Type == ParameterType.HttpHeader).ToDictionary(p => p.Name, p => new StringValues($"{p.Value}")))) },
						{ "request_body", requestBody },
						{ "url", client.BuildUri(request) },
						{ "response_statusCode", statusCode },
						{ "response_body", content }
					})))
				{
					_logger.LogInformation(EventId, $"Sent to MKA: {requestBody}");
				}
			}
		}

		/// <summary>
		/// The message is inserted verbatim, without escaping, so it must already be a well-formed
		/// XML fragment for the envelope to parse.
		/// </summary>
		private string GetSoapMessage(string message)
		{
			return $@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
    <s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
{message}
    </s:Body>
</s:Envelope>";
		}
	}
}
