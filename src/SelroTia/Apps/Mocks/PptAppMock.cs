/*
 * Implements IPptApp so that DownloadFile ignores its URL, credentials and file name and returns a
 * completed task holding an empty byte array.
 */
using SelroTia.Apps.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Mocks
{
    public class PptAppMock : IPptApp
    {
        public Task<byte[]> DownloadFile(string url, string act, string usr, string pwd, string fileName, IDictionary<string, object> logContext)
        {
            return Task.FromResult(new byte[] { });
        }
    }
}
