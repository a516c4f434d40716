/*
 * Declares fetching a document as FileDetail by document type, number, view and a date given as
 * text.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SelroTia.Apps.Interfaces
{
    public interface IMgsnApp
    {
        Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, int docType, string number,
            string docView, string date, IDictionary<string, object> logContext);
    }
}
