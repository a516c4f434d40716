/*
 * Wraps an ITshedApp and times SendView as a MiniProfiler step. All nine arguments are passed on
 * in order, and the inner string result is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledTshedApp : ITshedApp
    {
        private readonly ITshedApp _wrapped;
        private readonly string _wrappedType;
        public ProfiledTshedApp(ITshedApp wrapped)
        {
            _wrapped = wrapped ?? throw new ArgumentNullException(nameof(wrapped));
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<string> SendView(string url, string userName, string password, TimeSpan requestTimeout, string number, DateTime date, int docView, string requestBody, IDictionary<string, object> logContext)
        {
            // date is a non-nullable DateTime, formatted in the label using the current culture.
            // userName, password and requestBody stay out of the label.
            using (MiniProfiler.Current.Step($"{_wrappedType}.SendView {url} {number} {date} {docView}"))
            {
                var result = await _wrapped.SendView(url, userName, password, requestTimeout, number, date, docView, requestBody, logContext).ConfigureAwait(false);
                return result;
            }
        }
    }
}
