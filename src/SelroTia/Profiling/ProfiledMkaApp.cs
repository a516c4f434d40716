/*
 * Times PutMessage calls on a wrapped IMkaApp as MiniProfiler steps labelled with the inner class
 * name and URL. The inner response string is returned unchanged once its task completes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledMkaApp : IMkaApp
    {
        private readonly IMkaApp _wrapped;
        /// <summary>
        /// Holds the same runtime class name that the other profiling wrappers keep in a field
        /// named _wrappedType.
        /// </summary>
        private readonly string _wrappedName;

        public ProfiledMkaApp(IMkaApp wrapped)
        {
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            _wrappedName = wrapped.GetType().Name;
        }

        public async Task<string> PutMessage(string url, string requestBody, TimeSpan requestTimeout, IDictionary<string, object> logContext)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.PutMessage {url}"))
            {
                var result = await _wrapped.PutMessage(url, requestBody, requestTimeout, logContext).ConfigureAwait(false);
                return result;
            }
        }
    }
}
