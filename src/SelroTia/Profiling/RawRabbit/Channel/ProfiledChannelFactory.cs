/*
 * Decorates a RawRabbit IChannelFactory so that each channel creation or lookup is timed as a
 * MiniProfiler step named after the wrapped factory's runtime type and the method, for example
 * "Foo.GetChannelAsync". Results and exceptions pass through unchanged, and Dispose forwards to
 * the wrapped factory.
 */
using System;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RawRabbit.Channel.Abstraction;
using StackExchange.Profiling;

namespace SelroTia.Profiling.RawRabbit.Channel
{
    public class ProfiledChannelFactory : IChannelFactory
    {
        private readonly IChannelFactory _wrapped;
        private readonly string _wrappedType;

        public ProfiledChannelFactory(IChannelFactory wrapped)
        {
            if (wrapped == null)
                throw new ArgumentNullException(nameof(wrapped));
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        public IModel CreateChannel(IConnection connection = null)
        {
            // The return sits inside the using, so the step closes after CreateChannel returns or
            // throws.
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(CreateChannel)}"))
                return _wrapped.CreateChannel(connection);
        }

        public async Task<IModel> CreateChannelAsync(IConnection connection = null)
        {
            // Awaiting inside the using keeps the step open until the async creation completes;
            // ConfigureAwait(false) resumes without the captured context.
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(CreateChannelAsync)}"))
                return await _wrapped.CreateChannelAsync(connection).ConfigureAwait(false);
        }

        public async Task<IModel> GetChannelAsync()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(GetChannelAsync)}"))
                return await _wrapped.GetChannelAsync().ConfigureAwait(false);
        }

        public void Dispose() => _wrapped.Dispose();
    }
}
