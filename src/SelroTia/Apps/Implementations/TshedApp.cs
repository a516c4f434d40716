/*
 * Posts an Atom XML entry to a remote service with HTTP Basic credentials and document query
 * parameters, accepting only a 201 Created reply with a non-empty body, which it returns. The
 * finally block logs every attempt, successful or not, at information level with request and
 * response details, leaving out the Authorization header. No exception is caught, so each failure
 * reaches the caller after that log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Common;
using SelroTia.Apps.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using RestSharp;

namespace SelroTia.Apps.Implementations
{
    public class TshedApp : ITshedApp
    {
        private readonly ILogger _logger;

        private string AppName => nameof(TshedApp);
        private EventId EventId => new EventId(StableHash.GetStableHashCode(AppName), AppName);

        public TshedApp(ILogger<TshedApp> logger)
        {
            _logger = logger;
        }

        public async Task<string> SendView(string url, string userName, string password, TimeSpan requestTimeout,
            string number, DateTime date, int docView, string requestBody, IDictionary<string, object> logContext)
        {
            // These keep -1 and null when no response was read, as on a timeout or a failed call,
            // and are logged that way.
            int responseStatusCode = -1;
            string responseBody = null;

            // Credentials are joined as userName:password, UTF-8 encoded and then Base64 encoded
            // for the Basic scheme.
            var base64login = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(userName + ":" + password));
            var request = new RestRequest(Method.POST)
                .AddHeader("Authorization", "Basic " + base64login)
                .AddQueryParameter("DocType", "1")
                .AddQueryParameter("Number", number)
                .AddQueryParameter("Date", date.ToString("yyyy-MM-ddTHH:mm:ss"))
                .AddQueryParameter("DocView", docView.ToString())
                .AddHeader("Content-Type", "application/atom+xml;type=entry")
                .AddHeader("Accept", "application/atom+xml")
                .AddParameter("application/atom+xml;type=entry", requestBody, ParameterType.RequestBody);
            // TotalMilliseconds is cast to int, so a 30-second TimeSpan gives 30000 and any
            // fraction of a millisecond is dropped.
            request.Timeout = (int) requestTimeout.TotalMilliseconds;

            var client = new RestClient(url);
            try
            {
                var response = await client.ExecuteTaskAsync(request);
                // Checked before the status code, so a timeout surfaces as TimeoutException rather
                // than as a status error.
                if (response.ResponseStatus == ResponseStatus.TimedOut)
                    throw new TimeoutException("Request did not complete in " + requestTimeout);

                responseStatusCode = (int) response.StatusCode;
                responseBody = response.Content;
                // Only 201 Created counts as success; even 200 OK is rejected.
                if (responseStatusCode != (int) HttpStatusCode.Created)
                    throw new Exception($"Tshed returned {responseStatusCode} status code");
                if (string.IsNullOrEmpty(responseBody))
                    throw new Exception("Tshed returned empty body");

                return responseBody;
            }
            finally
            {
                using (_logger.BeginScope(logContext.Append(new Dictionary<string, object>
                {
                    { "request_headers", JsonConvert.SerializeObject(new HeaderDictionary(request.Parameters.Where(
                        p => p.Type == ParameterType.HttpHeader && p.Name != "Authorization").ToDictionary(
                        p => p.Name,
                        p => new StringValues(p.Value.ToString())))) },
                    { "request_body", requestBody },
                    { "url", client.BuildUri(request) },
                    { "response_statusCode", responseStatusCode },
                    { "response_body", responseBody }
                })))
                {
                    _logger.LogInformation(EventId, $"Sending to Tshed: {requestBody}");
                }
            }
        }
    }
}
