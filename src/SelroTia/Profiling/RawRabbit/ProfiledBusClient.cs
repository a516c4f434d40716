/*
 * Decorates a RawRabbit IBusClient so that publish, request, respond, subscribe and shutdown calls
 * are each wrapped in a MiniProfiler step named after the wrapped client's runtime type and the
 * method. Calls go through IBusClient<MessageContext> or IShutdown casts on the wrapped instance,
 * so it must also implement those interfaces, or the cast throws InvalidCastException when the
 * method is called. Async calls are awaited inside the step, so it covers their completion.
 * RespondAsync and SubscribeAsync return a subscription synchronously, so their steps cover only
 * setting it up, not later message handling.
 */
using System;
using System.Threading.Tasks;
using RawRabbit;
using RawRabbit.Common;
using RawRabbit.Configuration.Request;
using RawRabbit.Configuration.Publish;
using RawRabbit.Configuration.Respond;
using RawRabbit.Configuration.Subscribe;
using RawRabbit.Context;
using StackExchange.Profiling;

namespace SelroTia.Profiling.RawRabbit
{
    public class ProfiledBusClient : IBusClient
    {
        private readonly IBusClient _wrapped;
        private readonly string _wrappedType;

        public ProfiledBusClient(IBusClient wrapped)
        {
            if (wrapped == null)
                throw new ArgumentNullException(nameof(wrapped));
            _wrapped = wrapped;
            _wrappedType = _wrapped.GetType().Name;
        }

        /// <summary>
        /// Defaults are forwarded as given, so a default Guid and null configuration reach the
        /// wrapped client unchanged.
        /// </summary>
        public async Task PublishAsync<T>(T message = default(T),
            Guid globalMessageId = default(Guid), 
            Action<IPublishConfigurationBuilder> configuration = null)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(PublishAsync)}"))
                await ((IBusClient<MessageContext>)_wrapped).PublishAsync(message, globalMessageId, configuration).ConfigureAwait(false);
        }

        public async Task<TResponse> RequestAsync<TRequest, TResponse>(TRequest message = default(TRequest),
            Guid globalMessageId = default(Guid), 
            Action<IRequestConfigurationBuilder> configuration = null)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(RequestAsync)}"))
                return await ((IBusClient<MessageContext>)_wrapped).RequestAsync<TRequest, TResponse>(message, globalMessageId, configuration).ConfigureAwait(false);
        }

        public ISubscription RespondAsync<TRequest, TResponse>(Func<TRequest, MessageContext, Task<TResponse>> onMessage, Action<IResponderConfigurationBuilder> configuration = null)
        {
            // The step ends as soon as the subscription object is returned.
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(RespondAsync)}"))
                return ((IBusClient<MessageContext>) _wrapped).RespondAsync(onMessage, configuration);
        }

        public async Task ShutdownAsync(TimeSpan? graceful = null)
        {
            // The graceful timeout, null by default, is passed on unchanged through the IShutdown
            // cast.
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(ShutdownAsync)}"))
                await ((IShutdown)_wrapped).ShutdownAsync(graceful).ConfigureAwait(false);
        }

        public ISubscription SubscribeAsync<T>(Func<T, MessageContext, Task> subscribeMethod, Action<ISubscriptionConfigurationBuilder> configuration = null)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.{nameof(SubscribeAsync)}"))
                return ((IBusClient<MessageContext>) _wrapped).SubscribeAsync(subscribeMethod, configuration);
        }
    }
}
