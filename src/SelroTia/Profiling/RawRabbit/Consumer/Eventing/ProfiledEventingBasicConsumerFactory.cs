/*
 * Builds RawRabbit consumers in which each delivery runs under its own MiniProfiler session, and
 * handles acking and timing logs here. CreateConsumer sets channel QoS, creates an
 * EventingRawConsumer and attaches a Received handler. That handler names a profiler from the
 * consumer tag and message headers and may start an expiration timer that logs a warning with the
 * timings so far. It then queues the work on the thread pool, where the message goes to
 * OnMessageAsync and is acked afterwards unless NoAck is set or the consumer already acked that
 * tag. Message ids whose ack failed on a closed channel are kept in a shared bag, and each path in
 * the queued work ends by calling Report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using RawRabbit.Configuration.Respond;
using RawRabbit.Consumer.Abstraction;
using RawRabbit.Consumer.Eventing;
using StackExchange.Profiling;

namespace SelroTia.Profiling.RawRabbit.Consumer.Eventing
{
    public class ProfiledEventingBasicConsumerFactory : IConsumerFactory
    {
        /// <summary>
        /// Shared by every consumer this factory creates and only ever added to, so an id stays
        /// marked for the factory's lifetime. ConcurrentBag allows adds and reads from concurrent
        /// thread-pool work.
        /// </summary>
        private readonly ConcurrentBag<string> _processedButNotAcked;
        private readonly ILogger _logger;

        public ProfiledEventingBasicConsumerFactory(ILogger<EventingRawConsumer> logger)
        {
            _processedButNotAcked = new ConcurrentBag<string>();
            _logger = logger;
        }
        
        public IRawConsumer CreateConsumer(IConsumerConfiguration cfg, IModel channel)
        {
            // QoS is set before the consumer exists, with prefetch size 0 and global false, so the
            // prefetch count limits each consumer on this channel.
            ConfigureQos(channel, cfg.PrefetchCount);
            var consumer = new EventingRawConsumer(channel);

            consumer.Received += (sender, args) =>
            {
                // For tag "t1", MessageId "m1", no CorrelationId and routing key "rk", the name
                // becomes EventingRawConsumer.Received ConsumerTag: "t1" MessageId: "m1"
                // RoutingKey: "rk".
                var name = $"{nameof(EventingRawConsumer)}.{nameof(consumer.Received)}";
                if (!string.IsNullOrEmpty(consumer.ConsumerTag))
                    name += $" ConsumerTag: \"{consumer.ConsumerTag}\"";
                if (args.BasicProperties.IsMessageIdPresent())
                    name += $" MessageId: \"{args.BasicProperties.MessageId}\"";
                if (args.BasicProperties.IsCorrelationIdPresent())
                    name += $" CorrelationId: \"{args.BasicProperties.CorrelationId}\"";
                name += $" RoutingKey: \"{args.RoutingKey}\"";
                // StartNew creates a separate profiler per delivery rather than a step of an
                // ambient one; Report stops and logs it.
                var profiler = MiniProfiler.StartNew(name);
                
                CancellationTokenSource timeoutCancellationTokenSource = null;
                Task delay = null;
                // Expiration is the AMQP per-message TTL string in milliseconds, so "30000"
                // becomes a 30-second timer.
                if (!string.IsNullOrEmpty(args.BasicProperties.Expiration))
                {
                    timeoutCancellationTokenSource = new CancellationTokenSource();
                    delay = Task.Delay(int.Parse(args.BasicProperties.Expiration), timeoutCancellationTokenSource.Token);
                    // OnlyOnRanToCompletion makes the warning run only if the delay elapses.
                    // Cancelling the token in Report makes the continuation skip, so messages
                    // finished in time are not logged as possible timeouts.
                    delay.ContinueWith(_ =>
                    {
                        using (_logger.BeginScope(new Dictionary<string, object>
                        {
                            ["total_ms"] = profiler.DurationMillisecondsSoFar()
                        }))
                        {
                            _logger.LogWarning(
                                "Possible timeout on client side. Timing details so far:" +
                                Environment.NewLine + profiler.ToReport(),
                                Array.Empty<object>());
                        }
                    }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                }

                // Measures how long the work waits in the thread-pool queue; it is stopped as the
                // first action inside Task.Run.
                var queuingStep = profiler.Step("Task.Run Queuing");
                Task.Run(() =>
                {
                    try
                    {
                        queuingStep.Stop();
                        // Ids enter the bag only through BasicAck's closed-channel path, which
                        // adds only present MessageIds, so a message without one never takes this
                        // branch.
                        if (_processedButNotAcked.Contains(args.BasicProperties.MessageId))
                        {
                            // Just ack it, but don't actually let it be processed again
                            BasicAck(channel, args);
                            Report(profiler, delay, timeoutCancellationTokenSource);
                            return;
                        }

                        _logger.LogInformation($"Message recived: MessageId: {args.BasicProperties.MessageId}");
                        // The continuation runs whether OnMessageAsync succeeds or faults, so the
                        // ack and the report happen either way; the task's outcome is not
                        // inspected.
                        consumer.OnMessageAsync(sender, args).ContinueWith(t =>
                        {
                            try
                            {
                                // Skips the ack in auto-ack mode or when the consumer already
                                // acked this delivery tag, since RabbitMQ treats a second ack of
                                // the same tag on a channel as a channel error.
                                if (cfg.NoAck || consumer.AcknowledgedTags.Contains(args.DeliveryTag))
                                    return;

                                BasicAck(channel, args);
                            }
                            catch (Exception exception)
                            {
                                _logger.LogError(exception, "Error in EventingRawConsumer.OnMessageAsync continuation");
                            }
                            finally
                            {
                                Report(profiler, delay, timeoutCancellationTokenSource);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in async message processing");
                        Report(profiler, delay, timeoutCancellationTokenSource);
                    }
                });
            };
            return consumer;
        }

        protected void ConfigureQos(IModel channel, ushort prefetchCount)
        {
            _logger.LogDebug($"Setting QoS\n  Prefetch Size: 0\n  Prefetch Count: {prefetchCount}\n  global: false");
            channel.BasicQos(0, prefetchCount, false);
        }

        /// <summary>
        /// Acks the single delivery (multiple is false).
        /// </summary>
        protected void BasicAck(IModel channel, BasicDeliverEventArgs args)
        {
            try
            {
                _logger.LogDebug($"Ack:ing message with id {args.DeliveryTag}.");
                channel.BasicAck(args.DeliveryTag, false);
            }
            catch (AlreadyClosedException)
            {
                _logger.LogWarning("Unable to ack message, channel is allready closed.");
                // The id is recorded so a later redelivery of the same message is acked without
                // running the handler again; a message lacking a MessageId cannot be tracked this
                // way.
                if (args.BasicProperties.IsMessageIdPresent())
                    _processedButNotAcked.Add(args.BasicProperties.MessageId);
            }
        }

        /// <summary>
        /// Stop(false) ends the profiler without discarding its results, so ToReport still has the
        /// timings.
        /// </summary>
        private void Report(MiniProfiler profiler, Task delay, CancellationTokenSource timeoutCancellationTokenSource)
        {
            profiler.Stop(false);
            
            using (_logger.BeginScope(new Dictionary<string, object>
            {
                ["total_ms"] = profiler.DurationMilliseconds
            }))
            {
                _logger.LogInformation("Timing details:" + Environment.NewLine + profiler.ToReport());
            }

            // Cancelling stops the expiration timer so its warning does not run; both calls are
            // skipped when no Expiration was set and the source is null.
            timeoutCancellationTokenSource?.Cancel();
            timeoutCancellationTokenSource?.Dispose();
        }
    }
}
