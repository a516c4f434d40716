/*
 * Answers a document request after a ten-second pause. Numbers starting with test_non_existent
 * fail, and any other number gets empty content; only number is read.
 */
using SelroTia.Apps.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelroTia.Apps.Mocks
{
    public class MgeAppMock : IMgeApp
    {
        public Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, string number, DateTime? date, int docView, IDictionary<string, object> logContext)
        {
            // The sleep blocks the calling thread before any task is returned, so the wait is not
            // asynchronous.
            Thread.Sleep(TimeSpan.FromSeconds(10));

            if (number.StartsWith("test_non_existent"))
            {
                return Task.FromException<FileDetail>(new SelroTia.Exceptions.DocumentNotFoundException($"Requesting document N \"{number}\" not found"));
            }

            return Task.FromResult(new FileDetail { Content = new byte[0] });
        }
    }
}
