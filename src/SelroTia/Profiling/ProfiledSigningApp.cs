/*
 * Wraps an ISigningApp so that verifying, signing, PEM signing and digest calls are each timed as
 * a MiniProfiler step. Each step is labelled with the inner class name, the method name and the
 * URL. The XML payload, requestId and signIds are passed on but never put in a label. Each step
 * stays open until the awaited inner task finishes, so timings cover the full operation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelroTia.Apps.Interfaces;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledSigningApp : ISigningApp
    {
        private readonly ISigningApp _wrapped;
        private readonly string _wrappedName;
        public ProfiledSigningApp(ISigningApp wrapped)
        {
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            _wrappedName = wrapped.GetType().Name;
        }


        public async Task<bool> VerifyXml(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.VerifyXml {url}"))
            {
                // This call uses ConfigureAwait(false). The three methods below await without it,
                // so their continuations resume on any captured synchronization context.
                var result = await _wrapped.VerifyXml(requestId, url, xml, logContext).ConfigureAwait(false);
                return result;
            }
        }

        public async Task<string> SignXml(string requestId, string url, string xml, string[] signIds, IDictionary<string, object> logContext)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.SignXml {url}"))
            {
                // signIds is passed on as the same array reference.
                var result = await _wrapped.SignXml(requestId, url, xml, signIds, logContext);
                return result;
            }
        }

        public async Task<string> CreatePemSign(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.CreatePemSign {url}"))
            {
                var result = await _wrapped.CreatePemSign(requestId, url, xml, logContext);
                return result;
            }
        }

        /// <summary>
        /// As in the other methods, a failure from the inner call leaves the using block, which
        /// ends the step before the exception reaches the caller.
        /// </summary>
        public async Task<string> GetDigestBase64(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.GetDigestBase64 {url}"))
            {
                var result = await _wrapped.GetDigestBase64(requestId, url, xml, logContext);
                return result;
            }
        }

    }
}
