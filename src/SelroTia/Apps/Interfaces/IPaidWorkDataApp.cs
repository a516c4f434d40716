/*
 * Declares fetching documents as a string, taking a timeout, a tryCount and a request body.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IPaidWorkDataApp
    {
        Task<string> GetDocuments(string url, TimeSpan requestTimeout, int tryCount, string requestBody, IDictionary<string, object> logContext);
    }
}
