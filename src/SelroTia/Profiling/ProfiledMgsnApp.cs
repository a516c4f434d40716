/*
 * Adds MiniProfiler timing around GetDocument of a wrapped IMgsnApp. The constructor rejects a
 * null instance and caches its runtime class name for the step label.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledMgsnApp : IMgsnApp
    {
        private readonly IMgsnApp _wrapped;
        private readonly string _wrappedType;

        public ProfiledMgsnApp(IMgsnApp wrapped)
        {
            _wrapped = wrapped ?? throw new ArgumentNullException(nameof(wrapped));
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<FileDetail> GetDocument(string url, TimeSpan requestTimeout, int docType, string number, string docView, string date, IDictionary<string, object> logContext)
        {
            // docType, number, docView and date all go into the label. Here date is already a
            // string, so it is shown exactly as passed.
            using (MiniProfiler.Current.Step($"{_wrappedType}.GetDocument {url} {docType} {number} {docView} {date}"))
            {
                var result = await _wrapped.GetDocument(url, requestTimeout, docType, number, docView, date, logContext).ConfigureAwait(false);
                return result;
            }
        }

    }
}
