// Stand-in for the RawRabbit 1.x library (not served), written from its callers, handing on to RabbitMQ.Client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RawRabbit.Channel.Abstraction;
using RawRabbit.Common;
using RawRabbit.Configuration;
using RawRabbit.Configuration.Publish;
using RawRabbit.Configuration.Request;
using RawRabbit.Configuration.Respond;
using RawRabbit.Configuration.Subscribe;
using RawRabbit.Consumer.Abstraction;
using RawRabbit.Context;
using RawRabbit.ErrorHandling;
using RawRabbit.Serialization;

namespace RawRabbit
{
    public class BusClient : IBusClient
    {
        private readonly IChannelFactory _channelFactory;
        private readonly IConsumerFactory _consumerFactory;
        private readonly ITopologyProvider _topology;
        private readonly IMessageSerializer _serializer;
        private readonly IErrorHandlingStrategy _errorHandling;
        private readonly IPublishAcknowledger _acknowledger;
        private readonly IBasicPropertiesProvider _properties;
        private readonly RawRabbitConfiguration _config;
        private readonly Logging.ILogger _logger;
        private readonly ConcurrentDictionary<string, TaskCompletionSource<object>> _pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<object>>();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly object _replyLock = new object();
        private IModel _replyChannel;
        private string _replyQueue;

        public BusClient(
            IChannelFactory channelFactory,
            IConsumerFactory consumerFactory,
            ITopologyProvider topology,
            IMessageSerializer serializer,
            IErrorHandlingStrategy errorHandling,
            IPublishAcknowledger acknowledger,
            IBasicPropertiesProvider properties,
            RawRabbitConfiguration config,
            Logging.ILoggerFactory loggerFactory)
        {
            _channelFactory = channelFactory;
            _consumerFactory = consumerFactory;
            _topology = topology;
            _serializer = serializer;
            _errorHandling = errorHandling;
            _acknowledger = acknowledger;
            _properties = properties;
            _config = config;
            _logger = loggerFactory.CreateLogger(nameof(BusClient));
        }

        public ISubscription SubscribeAsync<T>(Func<T, MessageContext, Task> subscribeMethod, Action<ISubscriptionConfigurationBuilder> configuration = null)
        {
            var cfg = new SubscriptionConfiguration();
            configuration?.Invoke(cfg);
            // Every handler gets a new, empty MessageContext; RawRabbit builds the context from
            // the message's headers instead.
            return Consume(cfg, (consumer, args) => _errorHandling.ExecuteAsync(
                () => subscribeMethod(_serializer.Deserialize<T>(args.Body), new MessageContext()),
                exception => _errorHandling.OnSubscriberExceptionAsync(consumer, cfg, args, exception)));
        }

        /// <summary>
        /// The globalMessageId argument is ignored here; RawRabbit uses it for the message context
        /// it sends along with the message.
        /// </summary>
        public async Task PublishAsync<T>(T message = default(T), Guid globalMessageId = default(Guid), Action<IPublishConfigurationBuilder> configuration = null)
        {
            var cfg = new OperationConfiguration();
            configuration?.Invoke(cfg);
            await _topology.DeclareExchangeAsync(cfg.Exchange).ConfigureAwait(false);
            var properties = _properties.GetProperties<T>();
            await PublishRawAsync(cfg.Exchange.ExchangeName, cfg.RoutingKey, properties, _serializer.Serialize(message)).ConfigureAwait(false);
        }

        public ISubscription RespondAsync<TRequest, TResponse>(Func<TRequest, MessageContext, Task<TResponse>> onMessage, Action<IResponderConfigurationBuilder> configuration = null)
        {
            var cfg = new OperationConfiguration();
            configuration?.Invoke(cfg);
            return Consume(cfg, (consumer, args) => _errorHandling.ExecuteAsync(
                async () =>
                {
                    var response = await onMessage(_serializer.Deserialize<TRequest>(args.Body), new MessageContext()).ConfigureAwait(false);
                    var properties = _properties.GetProperties<TResponse>(p => p.CorrelationId = args.BasicProperties.CorrelationId);
                    await PublishRawAsync(string.Empty, args.BasicProperties.ReplyTo, properties, _serializer.Serialize(response)).ConfigureAwait(false);
                },
                exception => _errorHandling.OnResponseHandlerExceptionAsync(consumer, cfg, args, exception)));
        }

        /// <summary>
        /// As in PublishAsync, globalMessageId is ignored here, and no context travels with the
        /// request.
        /// </summary>
        public async Task<TResponse> RequestAsync<TRequest, TResponse>(TRequest message = default(TRequest), Guid globalMessageId = default(Guid), Action<IRequestConfigurationBuilder> configuration = null)
        {
            var cfg = new OperationConfiguration();
            configuration?.Invoke(cfg);
            await _topology.DeclareExchangeAsync(cfg.Exchange).ConfigureAwait(false);
            var replyQueue = GetReplyQueue();
            var correlationId = Guid.NewGuid().ToString();
            var response = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingRequests[correlationId] = response;
            try
            {
                var properties = _properties.GetProperties<TRequest>(p =>
                {
                    p.ReplyTo = replyQueue;
                    p.CorrelationId = correlationId;
                    p.Expiration = ((long)_config.RequestTimeout.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
                });
                await PublishRawAsync(cfg.Exchange.ExchangeName, cfg.RoutingKey, properties, _serializer.Serialize(message)).ConfigureAwait(false);
                try
                {
                    return (TResponse)await response.Task.WaitAsync(_config.RequestTimeout).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    throw new TimeoutException($"No response to '{cfg.RoutingKey}' on exchange '{cfg.Exchange.ExchangeName}' within {_config.RequestTimeout}.");
                }
            }
            finally
            {
                _pendingRequests.TryRemove(correlationId, out _);
            }
        }

        public async Task ShutdownAsync(TimeSpan? graceful = null)
        {
            List<Subscription> subscriptions;
            lock (_subscriptions)
            {
                subscriptions = new List<Subscription>(_subscriptions);
                _subscriptions.Clear();
            }
            foreach (var subscription in subscriptions)
            {
                subscription.Cancel();
            }
            if (graceful > TimeSpan.Zero)
            {
                await Task.Delay(graceful.Value).ConfigureAwait(false);
            }
            foreach (var subscription in subscriptions)
            {
                subscription.Dispose();
            }
            lock (_replyLock)
            {
                _replyChannel?.Abort();
                _replyChannel = null;
            }
            _channelFactory.Dispose();
        }

        // Declares exchange, queue and binding, then consumes on a channel of its own. On a topic exchange the
        // binding key gets ".#", so that "X" also receives "X.async" and the like ('#' matches zero words too).
        private ISubscription Consume(OperationConfiguration cfg, Func<IRawConsumer, BasicDeliverEventArgs, Task> onMessage)
        {
            var bindingKey = cfg.Exchange.Type != Configuration.Exchange.ExchangeType.Topic ? cfg.RoutingKey
                : cfg.RoutingKey.Length == 0 ? "#" : cfg.RoutingKey + ".#";
            _topology.DeclareExchangeAsync(cfg.Exchange).GetAwaiter().GetResult();
            _topology.DeclareQueueAsync(cfg.Queue).GetAwaiter().GetResult();
            _topology.BindQueueAsync(cfg.Queue, cfg.Exchange, bindingKey).GetAwaiter().GetResult();

            var channel = _channelFactory.CreateChannel();
            var consumer = _consumerFactory.CreateConsumer(cfg, channel);
            consumer.OnMessageAsync = (sender, args) => onMessage(consumer, args);
            channel.BasicConsume(cfg.Queue.FullQueueName, cfg.NoAck, consumer);
            var subscription = new Subscription(consumer);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }
            return subscription;
        }

        // One exclusive reply queue per client, consumed without acks; replies are matched to requests by correlation id.
        private string GetReplyQueue()
        {
            lock (_replyLock)
            {
                if (_replyChannel != null && _replyChannel.IsOpen)
                {
                    return _replyQueue;
                }
                var cfg = new OperationConfiguration { NoAck = true };
                cfg.Queue.QueueName = $"rawrabbit_reply_{Guid.NewGuid():N}";
                cfg.Queue.Durable = false;
                _replyChannel = _channelFactory.CreateChannel();
                _replyChannel.QueueDeclare(cfg.Queue.QueueName, false, true, true, null);
                var consumer = _consumerFactory.CreateConsumer(cfg, _replyChannel);
                consumer.OnMessageAsync = (sender, args) => OnReplyAsync(consumer, cfg, args);
                _replyChannel.BasicConsume(cfg.Queue.QueueName, true, consumer);
                _replyQueue = cfg.Queue.QueueName;
                return _replyQueue;
            }
        }

        private Task OnReplyAsync(IRawConsumer consumer, IConsumerConfiguration cfg, BasicDeliverEventArgs args)
        {
            if (!_pendingRequests.TryGetValue(args.BasicProperties.CorrelationId ?? string.Empty, out var response))
            {
                _logger.LogWarning($"Reply '{args.BasicProperties.CorrelationId}' matches no waiting request (timed out?); it is dropped.");
                return Task.CompletedTask;
            }
            return _errorHandling.ExecuteAsync(
                () => _errorHandling.OnResponseRecievedAsync(args, response),
                exception => _errorHandling.OnResponseRecievedException(consumer, cfg, args, response, exception));
        }

        private async Task PublishRawAsync(string exchange, string routingKey, IBasicProperties properties, byte[] body)
        {
            var channel = await _channelFactory.GetChannelAsync().ConfigureAwait(false);
            Task ack;
            lock (channel)
            {
                ack = _acknowledger.GetAckTask(channel);
                channel.BasicPublish(exchange, routingKey, false, properties, body);
            }
            await ack.ConfigureAwait(false);
        }
    }

    public static class BusClientExtensions
    {
        // The two-argument form the services publish with.
        public static Task PublishAsync<T>(this IBusClient<MessageContext> client, T message, Action<IPublishConfigurationBuilder> configuration)
        {
            return client.PublishAsync(message, default(Guid), configuration);
        }
    }

    internal class Subscription : ISubscription
    {
        private readonly IRawConsumer _consumer;
        private bool _active = true;

        public Subscription(IRawConsumer consumer)
        {
            _consumer = consumer;
        }

        // Stops deliveries; messages in hand can still be acknowledged.
        public void Cancel()
        {
            if (_active)
            {
                _active = false;
                _consumer.Disconnect();
            }
        }

        public void Dispose()
        {
            Cancel();
            _consumer.Model.Abort();
        }
    }
}
