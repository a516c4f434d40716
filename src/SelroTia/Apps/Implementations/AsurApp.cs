/*
 * Sends a SOAP request by HTTP POST and logs the outcome inside a log scope, whether or not the
 * call succeeds. The XML goes out as the request body with a text/xml content type and the given
 * SOAPAction header. Any status other than 200 or 202 raises HttpRequestException. The finally
 * block runs after success, after that exception and after a transport failure alike, so the log
 * entry is written in each case and the exception then reaches the caller.
 */
using Common;
using SelroTia.Apps.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SelroTia.Apps.Implementations
{
    public class AsurApp : IAsurApp
    {
        private readonly ILogger _logger;

        private string AppName => "AsurApp";

        private EventId EventId => new EventId(StableHash.GetStableHashCode(AppName), AppName);

        public AsurApp(ILogger<AsurApp> logger)
        {
            _logger = logger;
        }

        public async Task Send(string url, string soapAction, string xml, IDictionary<string, object> logContext)
        {
            // These start as -1 and null so the log shows them unchanged when ExecuteTaskAsync
            // throws before a response is read.
            int statusCode = -1;
            string body = null;
            var request = new RestRequest(Method.POST);
            request.AddHeader("SOAPAction", soapAction);
            request.AddParameter("text/xml", xml, ParameterType.RequestBody);
            try
            {
                var client = new RestClient(url);
                var response = await client.ExecuteTaskAsync(request);
                statusCode = (int)response.StatusCode;
                body = response.Content;
                if (statusCode != 200 && statusCode != 202)
                {
                    throw new HttpRequestException($"Asur service {url} returned {statusCode} status code");
                }
            }
            finally
            {
                // Only header-type parameters are serialized, which here is the SOAPAction header
                // alone.
                using (_logger.BeginScope(logContext.Append(
                    new Dictionary<string, object>
                    {
                        ["url"] = url,
                        ["request_headers"] = JsonConvert.SerializeObject(new HeaderDictionary(request.Parameters.Where(p => p.Type == ParameterType.HttpHeader).ToDictionary(p => p.Name, p => new Microsoft.Extensions.Primitives.StringValues(p.Value.ToString())))),
                        ["request_body"] = xml,
                        ["response_statusCode"] = statusCode,
                        ["response_body"] = body
                    })))
                {
                    _logger.LogInformation(EventId, $"Sent to ASUR: {xml}");
                }
            }
        }
    }
}
