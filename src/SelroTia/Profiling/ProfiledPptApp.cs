/*
 * Times DownloadFile on a wrapped IPptApp as a MiniProfiler step. The downloaded bytes are
 * returned exactly as the inner call produced them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledPptApp : IPptApp
    {
        private readonly IPptApp _wrapped;
        private readonly string _wrappedType;

        public ProfiledPptApp(IPptApp wrapped)
        {
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        public async Task<byte[]> DownloadFile(string url, string act, string usr, string pwd, string fileName, IDictionary<string, object> logContext)
        {
            // Only url and fileName appear in the label; act, usr and pwd are passed on but not
            // recorded.
            using (MiniProfiler.Current.Step($"{_wrappedType}.DownloadFile {url} {fileName}"))
            {
                var result = await _wrapped.DownloadFile(url, act, usr, pwd, fileName, logContext).ConfigureAwait(false);
                return result;
            }
        }
    }
}
