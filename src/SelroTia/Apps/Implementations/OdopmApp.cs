/*
 * Client for the ODOPM SOAP service. GetDictionary and SendCatalog post the caller's XML through
 * Send with different SOAPAction values and Username/Password headers, requiring status 200 and a
 * non-empty body. GetIdByNameFromDictionary works locally on a GetDictionary response, looking up
 * an entry's id by its name. Every Send call logs the headers with the password masked, the URL,
 * both bodies and the status.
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
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelroTia.Apps.Implementations
{
	public class OdopmApp : IOdopmApp
	{
		private readonly ILogger _logger;

		private string AppName => "OdopmApp";

		private EventId EventId => new EventId(Common.StableHash.GetStableHashCode(AppName), AppName);

		public OdopmApp(ILogger<OdopmApp> logger)
		{
			_logger = logger;
		}

		public async Task<string> GetDictionary(string url, string userName, string password, TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext)
		{
			return await Send(url, userName, password, requestTimeout, requestBody, logContext, "getDictItem");
		}

		public async Task<string> SendCatalog(string url, string userName, string password, TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext)
		{
			// An empty SOAPAction header is sent for catalog submission.
			return await Send(url, userName, password, requestTimeout, requestBody, logContext, "");
		}

		/// <summary>
		/// Parsing is synchronous and the result is wrapped in a completed Task. It returns the
		/// first matching entry's id text, or null when no entry matches; malformed XML throws from
		/// XDocument.Parse.
		/// </summary>
		public Task<string> GetIdByNameFromDictionary(string dictionary, string name)
		{
			var namespaceManager = new XmlNamespaceManager(new NameTable());
			namespaceManager.AddNamespace("S", "http://schemas.xmlsoap.org/soap/envelope/");
			namespaceManager.AddNamespace("ns2", "http://ehd.example/");

			var documnet = XDocument.Parse(dictionary);
			// translate lowercases Cyrillic capitals on both sides and folds Ё and ё into е, so
			// the match ignores Cyrillic case. Latin letters are not folded and must match in
			// case.
			var xpath = $"/S:Envelope/S:Body/ns2:getDictItemResponse/ns2:ehdDictionaryItems/ns2:ehdDictionary[translate(./ns2:name/text(), 'АБВГДЕЁёЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ', 'абвгдееежзийклмнопрстуфхцчшщъыьэюя')=translate({ToXPathLiteral(name)}, 'АБВГДЕЁёЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ', 'абвгдееежзийклмнопрстуфхцчшщъыьэюя')]/ns2:id";
			var result = documnet.XPathSelectElement(xpath, namespaceManager)?.Value;

			return Task.FromResult(result);
		}

		/// <summary>
		/// Quotes a string as an XPath literal: ab becomes 'ab', O'Neil becomes "O'Neil", and
		/// a'b"c, which holds both quote kinds, becomes concat('a', "'", 'b"c'). Null is treated as
		/// empty.
		/// </summary>
		private static string ToXPathLiteral(string value)
		{
			value = value ?? string.Empty;

			if (!value.Contains("'"))
			{
				return $"'{value}'";
			}

			if (!value.Contains("\""))
			{
				return $"\"{value}\"";
			}

			return "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		private async Task<string> Send(string url, string userName, string password, TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext, string soapaction)
		{
			var responseStatusCode = -1;
			var responseBody = (string)null;

			var request = new RestRequest(Method.POST)
				.AddHeader("Username", userName)
				.AddHeader("Password", password)
				.AddHeader("SOAPAction", soapaction)
				.AddParameter("text/xml; charset=utf-8", requestBody, ParameterType.RequestBody);
			request.Timeout = (int)requestTimeout.TotalMilliseconds;

			var client = new RestClient(url);

			try
			{
				var response = await client.ExecuteTaskAsync(request);
				responseStatusCode = (int)response.StatusCode;
				responseBody = response.Content;

				// Only 200 is accepted here, unlike MkaApp and DazuApp, which also take 202.
				if (responseStatusCode != 200)
				{
					throw new Exception($"ODOPM returned {responseStatusCode} status code");
				}

				if (string.IsNullOrEmpty(responseBody))
				{
					throw new Exception("ODOPM returned empty body");
				}

				return responseBody;
			}
			finally
			{
				using (_logger.BeginScope(logContext.Append(
					new Dictionary<string, object>
					{
						{ "request_headers", JsonConvert.SerializeObject(new HeaderDictionary(request.Parameters.Where(p => p.Type == ParameterType.HttpHeader).ToDictionary(p => p.Name, p => new Microsoft.Extensions.Primitives.StringValues(p.Name == "Password" ? "***" : $"{p.Value}")))) },
						{ "request_body", requestBody },
						{ "url", client.BuildUri(request) },
						{ "response_statusCode", responseStatusCode },
						{ "response_body", responseBody }
					})))
				{
					_logger.LogInformation(EventId, $"Sending to ODOPM: {requestBody}");
				}
			}
		}
	}
}
