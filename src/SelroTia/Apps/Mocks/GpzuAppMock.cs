/*
 * Answers a document request with a fixed FileDetail, chosen only from param1; no other argument
 * is read.
 */
using SelroTia.Apps.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace SelroTia.Apps.Mocks
{
    public class GpzuAppMock : IGpzuApp
    {
        public Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout,
            string act, string user, string password, string param1, string param2, 
            IDictionary<string, object> logContext)
        {
            byte[] content;

            // A param1 starting with test_non_existent still succeeds: the content is the UTF-8
            // not-found text, with ContentLength set to its byte count.
            if (param1.StartsWith("test_non_existent"))
            {
                content = Encoding.UTF8.GetBytes($"Requesting document N \"{param1}\" not found");
                return Task.FromResult(new FileDetail{ Content = content, ContentLength = content.Length});
            }

            return Task.FromResult(new FileDetail {Content = new byte[0]});
        }
    }
}
