/*
 * Declares two calls, fetching data and confirming it, each taking a url, timeout, credentials and
 * request body and returning a string.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IDazuApp
    {
        Task<string> GetData(string url, TimeSpan requestTimeout, string username, string password, string requestBody, IDictionary<string, object> logContext);
        Task<string> Confirm(string url, TimeSpan requestTimeout, string username, string password, string requestBody, IDictionary<string, object> logContext);
    }
}
