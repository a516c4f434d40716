/*
 * Replies to any message put with the same fixed response XML, ignoring url, body, timeout and log
 * context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;

namespace SelroTia.Apps.Mocks
{
    public class MkaAppMock : IMkaApp
    {
        public Task<string> PutMessage(string url, string requestBody, TimeSpan requestTimeout, IDictionary<string, object> logContext)
        {
            // The reply carries messageID 000000 whatever the request was.
            return Task.FromResult(
                "<ns2:putMessageResponse xmlns:ns2=\"http://MessagingSystemLibrary/MessagingServiceInterface\">\r\n" +
                "    <messageID>000000</messageID>\r\n" + 
                "</ns2:putMessageResponse>");
        }
    }
}
