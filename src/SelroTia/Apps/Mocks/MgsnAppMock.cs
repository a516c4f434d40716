/*
 * Answers a document request at once from number alone: a test_non_existent prefix gives a faulted
 * task, and anything else gets empty content.
 */
using System;
using System.Collections.Generic;
using SelroTia.Apps.Interfaces;
using System.Threading.Tasks;

namespace SelroTia.Apps.Mocks
{
    public class MgsnAppMock : IMgsnApp
    {
        public Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, int docType, string number,
            string docView, string date, IDictionary<string, object> logContext)
        {
            if (number.StartsWith("test_non_existent"))
            {
                // The exception is carried in the task, so it surfaces when the caller awaits, not
                // at the call.
                return Task.FromException<FileDetail>(new SelroTia.Exceptions.DocumentNotFoundException($"Requesting document N \"{number}\" not found"));
            }

            return Task.FromResult(new FileDetail { Content = new byte[0] });
        }
    }
}
