/*
 * Implements IAsurApp with a Send that ignores its arguments and returns an already completed
 * task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;

namespace SelroTia.Apps.Mocks
{
    public class AsurAppMock : IAsurApp
    {
        public Task Send(string url, string soapAction, string xml, IDictionary<string, object> logContext)
        {
            return Task.FromResult(0);
        }
    }
}
