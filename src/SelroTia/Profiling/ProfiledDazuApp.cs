/*
 * Wraps an IDazuApp so that each GetData and Confirm call is timed as a MiniProfiler step. The
 * step is labelled with the inner runtime class name, the method name and the target URL. It opens
 * before the inner call and stays open across the await, so it measures the full asynchronous
 * request rather than just the creation of the task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledDazuApp : IDazuApp
    {
        private readonly IDazuApp _wrapped;
        private readonly string _wrappedType;

        public ProfiledDazuApp(IDazuApp wrapped)
        {
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<string> GetData(string url, TimeSpan requestTimeout, string username, string password, string requestBody, IDictionary<string, object> logContext)
        {
            // Only the URL goes into the label; username, password and request body are left out.
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetData {url}"))
            {
                var result = await _wrapped.GetData(url, requestTimeout, username, password, requestBody, logContext).ConfigureAwait(false);
                return result;
            }
        }

        public async Task<string> Confirm(string url, TimeSpan requestTimeout, string username, string password, string requestBody, IDictionary<string, object> logContext)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Confirm {url}"))
            {
                var result = await _wrapped.Confirm(url, requestTimeout, username, password, requestBody, logContext).ConfigureAwait(false);
                return result;
            }
        }
    }
}
