/*
 * Decorates a RawRabbit IErrorHandlingStrategy so that each of its five entry points is timed as a
 * MiniProfiler step named after the wrapped strategy's runtime type and the method. Each method
 * awaits the wrapped call inside the step, so the recorded time spans the whole wrapped task,
 * including any delegates the wrapped strategy invokes before completing. Arguments, results and
 * exceptions pass through unchanged, and the wrapper keeps no state besides the wrapped instance
 * and its type name.
 */
using System;
using System.Threading.Tasks;
using RabbitMQ.Client.Events;
using RawRabbit.Configuration.Respond;
using RawRabbit.Configuration.Subscribe;
using RawRabbit.Consumer.Abstraction;
using RawRabbit.ErrorHandling;
using StackExchange.Profiling;

namespace SelroTia.Profiling.RawRabbit.ErrorHandling
{
    public class ProfiledErrorHandlingStrategy : IErrorHandlingStrategy
    {
        /// <summary>
        /// Assigned only in the constructor, whose null check keeps every forwarding method from
        /// dereferencing null.
        /// </summary>
        private IErrorHandlingStrategy _wrapped;
        private string _wrappedName;

        public ProfiledErrorHandlingStrategy(IErrorHandlingStrategy wrapped)
        {
            if (wrapped == null)
                throw new ArgumentNullException(nameof(wrapped));
            _wrapped = wrapped;
            _wrappedName = _wrapped.GetType().Name;
        }

        public async Task ExecuteAsync(Func<Task> messageHandler, Func<Exception, Task> exceptionHandler)
        {
            // Step names are built per call; a wrapped type named Foo gives "Foo.ExecuteAsync",
            // and nameof keeps the method part in line with the member name.
            using (MiniProfiler.Current.Step($"{_wrappedName}.{nameof(ExecuteAsync)}"))
                await _wrapped.ExecuteAsync(messageHandler, exceptionHandler).ConfigureAwait(false);
        }

        public async Task OnResponseHandlerExceptionAsync(IRawConsumer consumer, IConsumerConfiguration config, BasicDeliverEventArgs args,
            Exception exception)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.{nameof(OnResponseHandlerExceptionAsync)}"))
                await _wrapped.OnResponseHandlerExceptionAsync(consumer, config, args, exception).ConfigureAwait(false);
        }

        /// <summary>
        /// The step closes when the wrapped task completes or faults, because the await sits inside
        /// the using block.
        /// </summary>
        public async Task OnResponseRecievedAsync(BasicDeliverEventArgs args, TaskCompletionSource<object> responseTcs)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.{nameof(OnResponseRecievedAsync)}"))
                await _wrapped.OnResponseRecievedAsync(args, responseTcs).ConfigureAwait(false);
        }

        public async Task OnResponseRecievedException(IRawConsumer consumer, IConsumerConfiguration config, BasicDeliverEventArgs args,
            TaskCompletionSource<object> responseTcs, Exception exception)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.{nameof(OnResponseRecievedException)}"))
                await _wrapped.OnResponseRecievedException(consumer, config, args, responseTcs, exception).ConfigureAwait(false);
        }

        public async Task OnSubscriberExceptionAsync(IRawConsumer consumer, SubscriptionConfiguration config, BasicDeliverEventArgs args, Exception exception)
        {
            using (MiniProfiler.Current.Step($"{_wrappedName}.{nameof(OnSubscriberExceptionAsync)}"))
                await _wrapped.OnSubscriberExceptionAsync(consumer, config, args, exception).ConfigureAwait(false);
        }
    }
}
