/*
 * Declares fetching a document as FileDetail by number, optional date and document view, within a
 * timeout.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IMgeApp
    {
        Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, string number, DateTime? date, int docView, IDictionary<string, object> logContext);
    }
}
