/*
 * Passes GetDocument on to a wrapped IMgeApp inside a MiniProfiler step. The inner task is awaited
 * with ConfigureAwait(false), and the step spans the whole request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledMgeApp : IMgeApp
    {
        private readonly IMgeApp _wrapped;
        private readonly string _wrappedType;

        public ProfiledMgeApp(IMgeApp wrapped)
        {
            _wrapped = wrapped ?? throw new ArgumentNullException(nameof(wrapped));
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, string number, DateTime? date, int docView, IDictionary<string, object> logContext)
        {
            // A null date renders as an empty string. For example, number "12", no date and
            // docView 3 give a label ending "12  3", with two spaces.
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetDocument {url} {number} {date} {docView}"))
            {
                var result = await _wrapped.GetDocument(url, requestTimeout, number, date, docView, logContext).ConfigureAwait(false);
                return result;
            }
        }
    }
}
