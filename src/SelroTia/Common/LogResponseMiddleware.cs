/*
 * Captures the response produced by the rest of the pipeline, logs it together with the request
 * fields from HttpContext.Items, then copies it to the client. While the next delegate runs, the
 * real body stream is swapped for a memory stream, and a finally block restores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace SelroTia
{
    public class LogResponseMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<LogResponseMiddleware> _logger;
        
        public static readonly EventId EventId = new EventId(Common.StableHash.GetStableHashCode(typeof(LogResponseMiddleware).Name), typeof(LogResponseMiddleware).Name);

        private static readonly HashSet<string> SensitiveHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {"Set-Cookie"};

        private Func<string, Exception, string> _defaultFormatter = (state, exception) => state;

        public LogResponseMiddleware(RequestDelegate next, ILogger<LogResponseMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        /// <summary>
        /// Интересующие значения:
        /// STATUS CODE (HTTP) ответа сервера (200, 404, 500, ...)
        /// HTTP-заголовки ответа
        /// 
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            // A 304 already set on entry ends the call here, without running the next delegate.
            if (context.Response.StatusCode == 304)
            {
                return;
            }
            var bodyStream = context.Response.Body;
            var responseBodyStream = new MemoryStream();
            context.Response.Body = responseBodyStream;

            try
            {
                // Call the next delegate/middleware in the pipeline
                await this._next(context);
            }
            finally
            {
                // The stream is restored even when the pipeline throws. The exception then
                // propagates, so nothing is logged and the buffered output is not copied.
                context.Response.Body = bodyStream;
            }

            responseBodyStream.Seek(0, SeekOrigin.Begin);

            // Only string keys are kept, as in ToLogContext, so request fields such as trace_id
            // appear in this entry too. Set-Cookie is left out of the logged headers.
            var log = context.Items.Where(pair => pair.Key is string).ToDictionary(pair => (string) pair.Key, pair => pair.Value);
            log["response_statusCode"] = context.Response.StatusCode;
            log["response_headers"] = JsonConvert.SerializeObject(context.Response.Headers.Where(h => !SensitiveHeaders.Contains(h.Key)).ToDictionary(h => h.Key, h => h.Value));
            log["response_body"] = new StreamReader(responseBodyStream).ReadToEnd();
            
            using (_logger.BeginScope(log))
            {
                _logger.LogInformation(EventId, "Response");
            }
            // Reading the body for the log moved the buffer to its end; rewinding lets the full
            // body be copied to the original stream.
            responseBodyStream.Seek(0, SeekOrigin.Begin);
            await responseBodyStream.CopyToAsync(bodyStream);
        }
    }
}
