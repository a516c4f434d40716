/*
 * Declares putting a message body to a url within a timeout and returning the reply string.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IMkaApp
    {
        Task<string> PutMessage(string url, string requestBody, TimeSpan requestTimeout, IDictionary<string, object> logContext);
    }
}
