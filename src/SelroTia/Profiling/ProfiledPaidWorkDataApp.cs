/*
 * Wraps an IPaidWorkDataApp so each GetDocuments call is measured as a MiniProfiler step labelled
 * with the inner class name and the URL. The result is returned only after the awaited inner call
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledPaidWorkDataApp : IPaidWorkDataApp
    {
        private readonly IPaidWorkDataApp _wrapped;
        private readonly string _wrappedType;

        public ProfiledPaidWorkDataApp(IPaidWorkDataApp wrapped)
        {
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<string> GetDocuments(string url, TimeSpan requestTimeout, int tryCount, string requestBody, IDictionary<string, object> logContext)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetDocuments {url}"))
            {
                // tryCount is passed on untouched. If the inner implementation retries, all
                // attempts fall inside this one step.
                var result = await _wrapped.GetDocuments(url, requestTimeout, tryCount, requestBody, logContext).ConfigureAwait(false);
                return result;
            }
        }
    }
}
