/*
 * Wraps an IOdopmApp with MiniProfiler steps around each of its three asynchronous calls. Each
 * call is awaited inside its own step, so the timing spans the full operation. GetDictionary and
 * SendCatalog include the URL in their labels, while GetIdByNameFromDictionary has only the method
 * name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledOdopmApp : IOdopmApp
    {
        private readonly IOdopmApp _wrapped;
        private readonly string _wrappedType;

        public ProfiledOdopmApp(IOdopmApp wrapped)
        {
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<string> GetDictionary(string url, string userName, string password, TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext)
        {
            // userName, password and requestBody are passed on but kept out of the label.
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetDictionary {url}"))
            {
                var result = await _wrapped.GetDictionary(url, userName, password, requestTimeout, requestBody, logContext).ConfigureAwait(false);
                return result;
            }
        }

        public async Task<string> GetIdByNameFromDictionary(string dictionary, string name)
        {
            // Neither dictionary nor name appears in this label, so repeated lookups all show up
            // under one identical step name.
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetIdByNameFromDictionary"))
            {
                var result = await _wrapped.GetIdByNameFromDictionary(dictionary, name).ConfigureAwait(false);
                return result;
            }
        }

        public async Task<string> SendCatalog(string url, string userName, string password, TimeSpan requestTimeout, string requestBody, IDictionary<string, object> logContext)
        {
            // This follows the same pattern as GetDictionary: one step per call, labelled with the
            // URL, returning whatever the inner call returns.
            using (MiniProfiler.Current.Step($"{_wrappedType}.SendCatalog {url}"))
            {
                var result = await _wrapped.SendCatalog(url, userName, password, requestTimeout, requestBody, logContext).ConfigureAwait(false);
                return result;
            }
        }
    }
}
