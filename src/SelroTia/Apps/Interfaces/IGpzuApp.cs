/*
 * Declares fetching a document as FileDetail using an act, credentials and two extra parameters,
 * within a timeout.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IGpzuApp
    {
        Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, string act, string user, string password, string param1, string param2, IDictionary<string, object> logContext);
    }
}
