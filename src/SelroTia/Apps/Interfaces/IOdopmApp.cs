/*
 * Declares two credentialed calls with a timeout and a request body, one getting a dictionary and
 * one sending a catalog, plus a lookup of an id by name inside a dictionary string.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IOdopmApp
    {
        Task<string> GetDictionary(string url, string userName, string password,
            TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext);

        Task<string> SendCatalog(string url, string userName, string password,
            TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext);

        Task<string> GetIdByNameFromDictionary(string dictionary, string name);
    }
}
