/*
 * Times each GetDocument call of a wrapped IGpzuApp as a MiniProfiler step. Every argument is
 * passed on unchanged, and the inner result is returned after the awaited call completes inside
 * the step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledGpzuApp : IGpzuApp
    {
        private readonly IGpzuApp _wrapped;
        private readonly string _wrappedType;

        public ProfiledGpzuApp(IGpzuApp wrapped)
        {
            _wrapped = wrapped ?? throw new ArgumentNullException(nameof(wrapped));
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, string act, string user, string password, string param1, string param2, IDictionary<string, object> logContext)
        {
            // The label joins url, act, user, param1 and param2 with spaces. Password and timeout
            // are left out, and a null value shows as nothing between two spaces.
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetDocument {url} {act} {user} {param1} {param2}"))
            {
                var result = await _wrapped.GetDocument(url, requestTimeout, act, user, password, param1, param2, logContext).ConfigureAwait(false);
                return result;
            }
        }

    }
}
