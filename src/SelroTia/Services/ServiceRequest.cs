/*
 * Request data carried over the bus to a service's sync or async handler: the caller's
 * credentials, identifiers, the SOAP body and header, the full message, and logging context.
 */
using System;
using System.Collections.Generic;

namespace SelroTia.Services
{
    public class ServiceRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string RequestId { get; set; }
        public long? AsyncRequestId { get; set; }
        public string RequestType { get; set; }
        public string CorrelationId { get; set; }
        public int DocumentId { get; set; }
        public string Content { get; set; }
        public int? UserId { get; set; }
        public string Header { get; set; }
        public string FullSoapMessage { get; set; }
        public DateTime TimeoutHintUtc { get; set; }
        public IDictionary<string, object> LogContext { get; set; }
        /// <summary>
        /// Each key maps to an array, so a repeated query key keeps all its values.
        /// </summary>
        public IDictionary<string, string[]> Query { get; set; }
    }
}
