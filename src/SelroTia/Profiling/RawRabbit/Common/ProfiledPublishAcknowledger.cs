/*
 * Times RawRabbit publish acknowledgement waits: GetAckTask is forwarded to the wrapped
 * acknowledger and awaited inside a MiniProfiler step, so the step spans the whole wait on the
 * returned task.
 */
using System;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RawRabbit.Common;
using StackExchange.Profiling;

namespace SelroTia.Profiling.RawRabbit.Common
{
    public class ProfiledPublishAcknowledger : IPublishAcknowledger
    {
        private readonly IPublishAcknowledger _wrapped;
        private readonly string _wrappedType;

        public ProfiledPublishAcknowledger(IPublishAcknowledger wrapped)
        {
            // The throw expression rejects a null acknowledger before its type name is read on the
            // next line.
            _wrapped = wrapped ?? throw new ArgumentNullException(nameof(wrapped));
            _wrappedType = _wrapped.GetType().Name;
        }

        public async Task GetAckTask(IModel channel)
        {
            using (MiniProfiler.Current.Step(_wrappedType + ".GetAckTask"))
                await _wrapped.GetAckTask(channel).ConfigureAwait(false);
        }
    }
}
