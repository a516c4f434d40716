/*
 * Logs each incoming request with its body, then lets the rest of the pipeline read that same
 * body. The request is copied into a memory stream, and a fresh trace id and the request fields
 * are stored in HttpContext.Items for later middleware such as the response logger. One log entry
 * is written with those fields as its scope. The buffered copy stands in for the request body
 * until the next delegate returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace SelroTia
{
    public class LogRequestMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<LogRequestMiddleware> _logger;
        /// <summary>
        /// The event id number comes from Common.StableHash over the type name, which also serves
        /// as the event name.
        /// </summary>
        public static readonly EventId EventId = new EventId(Common.StableHash.GetStableHashCode(typeof(LogRequestMiddleware).Name), typeof(LogRequestMiddleware).Name);

        private static readonly HashSet<string> SensitiveHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {"Authorization", "Cookie"};

        private Func<string, Exception, string> _defaultFormatter = (state, exception) => state;

        public LogRequestMiddleware(RequestDelegate next, ILogger<LogRequestMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        /// <summary>
        /// Интересующие значения:
        /// 
        /// Path
        /// TraceId
        /// Method
        /// Request IP 
        /// HTTP-заголовки запроса
        /// 
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            var requestBodyStream = new MemoryStream();
            var originalRequestBody = context.Request.Body;

            await context.Request.Body.CopyToAsync(requestBodyStream);
            requestBodyStream.Seek(0, SeekOrigin.Begin);

            // A new GUID replaces the trace identifier the host assigned. Items is replaced
            // wholesale, dropping anything stored there earlier.
            context.TraceIdentifier = Guid.NewGuid().ToString();

            // параметры запроса
            context.Items = new Dictionary<object, object>
            {
                {"method", context.Request.Method},
                {"url", context.Request.GetDisplayUrl()},
                {"request_ip", context.Connection.RemoteIpAddress?.ToString()},
                {"request_headers", JsonConvert.SerializeObject(context.Request.Headers.Where(h => !SensitiveHeaders.Contains(h.Key)).ToDictionary(h => h.Key, h => h.Value))},
                {"trace_id", context.TraceIdentifier}
            };

            // For "/soap/Orders" the remainder is "/Orders", so service_id is "Orders". A bare
            // "/soap" leaves the remainder empty and sets no service_id.
            if (context.Request.Path.StartsWithSegments("/soap", StringComparison.OrdinalIgnoreCase, out var remainingPath) && remainingPath.HasValue)
            {
                context.Items["service_id"] = remainingPath.Value.TrimStart('/');
            }

            var requestLog = context.Items.ToLogContext();
            // The reader is left undisposed, because disposing it would close the buffered stream
            // that becomes the request body below.
            requestLog["request_body"] = new StreamReader(requestBodyStream).ReadToEnd();
            
            using (_logger.BeginScope(requestLog))
            {
                _logger.LogInformation(EventId, "Request");
            }
            
            // ReadToEnd left the stream at its end, so it is rewound before downstream code reads
            // it. The original stream is put back once the pipeline returns.
            requestBodyStream.Seek(0, SeekOrigin.Begin);
            context.Request.Body = requestBodyStream;

            // Call the next delegate/middleware in the pipeline
            await this._next(context);
            context.Request.Body = originalRequestBody;
        }
    }
}
