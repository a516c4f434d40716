// Stand-in for the RawRabbit 1.x library (not served), written from its callers, handing on to RabbitMQ.Client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Framing;
using RawRabbit.Channel.Abstraction;
using RawRabbit.Common;
using RawRabbit.Configuration;
using RawRabbit.Configuration.Exchange;
using RawRabbit.Configuration.Queue;
using RawRabbit.Configuration.Respond;
using RawRabbit.Configuration.Subscribe;
using RawRabbit.Consumer.Abstraction;
using RawRabbit.Exceptions;
using RawRabbit.Serialization;

namespace RawRabbit.Channel
{
    public class ChannelFactoryConfiguration
    {
        public static ChannelFactoryConfiguration Default => new ChannelFactoryConfiguration { InitialChannelCount = 1, MaxChannelCount = 1 };

        public int InitialChannelCount { get; set; }
        public int MaxChannelCount { get; set; }
    }

    // One connection. GetChannelAsync hands out a pool of min(Initial, Max) channels round robin, opened at first use
    // and reopened when closed; CreateChannel opens a channel for the caller alone.
    public class ChannelFactory : IChannelFactory
    {
        private readonly IConnectionFactory _connectionFactory;
        private readonly RawRabbitConfiguration _config;
        private readonly ChannelFactoryConfiguration _channelConfig;
        private readonly List<IModel> _pool = new List<IModel>();
        private readonly object _lock = new object();
        private IConnection _connection;
        private int _next;

        public ChannelFactory(IConnectionFactory connectionFactory, RawRabbitConfiguration config, ChannelFactoryConfiguration channelConfig)
        {
            _connectionFactory = connectionFactory;
            _config = config;
            _channelConfig = channelConfig;
        }

        public IModel CreateChannel(IConnection connection = null)
        {
            return (connection ?? GetConnection()).CreateModel();
        }

        public Task<IModel> CreateChannelAsync(IConnection connection = null)
        {
            return Task.FromResult(CreateChannel(connection));
        }

        public Task<IModel> GetChannelAsync()
        {
            lock (_lock)
            {
                _pool.RemoveAll(channel => channel.IsClosed);
                var size = Math.Max(1, Math.Min(_channelConfig.InitialChannelCount, _channelConfig.MaxChannelCount));
                while (_pool.Count < size)
                {
                    _pool.Add(CreateChannel());
                }
                _next = (_next + 1) % _pool.Count;
                return Task.FromResult(_pool[_next]);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _pool.Clear();
                if (_connection != null && _connection.IsOpen)
                {
                    _connection.Close();
                }
                _connection = null;
            }
        }

        private IConnection GetConnection()
        {
            lock (_lock)
            {
                if (_connection == null || (!_connection.IsOpen && !_config.AutomaticRecovery))
                {
                    _connection = _config.Hostnames.Count > 0
                        ? _connectionFactory.CreateConnection(_config.Hostnames)
                        : _connectionFactory.CreateConnection();
                }
                return _connection;
            }
        }
    }
}

namespace RawRabbit.Common
{
    // Declares on a channel of its own, each exchange, queue and binding once.
    public class TopologyProvider : ITopologyProvider
    {
        private readonly IChannelFactory _channelFactory;
        private readonly HashSet<string> _declared = new HashSet<string>();
        private readonly object _lock = new object();
        private IModel _channel;

        public TopologyProvider(IChannelFactory channelFactory)
        {
            _channelFactory = channelFactory;
        }

        public Task DeclareExchangeAsync(ExchangeConfiguration exchange)
        {
            if (!string.IsNullOrEmpty(exchange.ExchangeName))
            {
                Declare($"exchange {exchange.ExchangeName}", channel =>
                    channel.ExchangeDeclare(exchange.ExchangeName, exchange.Type.ToString().ToLowerInvariant(), exchange.Durable, false, null));
            }
            return Task.CompletedTask;
        }

        public Task DeclareQueueAsync(QueueConfiguration queue)
        {
            Declare($"queue {queue.FullQueueName}", channel => channel.QueueDeclare(queue.FullQueueName, queue.Durable, false, false, null));
            return Task.CompletedTask;
        }

        public Task BindQueueAsync(QueueConfiguration queue, ExchangeConfiguration exchange, string routingKey)
        {
            Declare($"binding {queue.FullQueueName} {exchange.ExchangeName} {routingKey}", channel =>
                channel.QueueBind(queue.FullQueueName, exchange.ExchangeName, routingKey, null));
            return Task.CompletedTask;
        }

        private void Declare(string key, Action<IModel> declare)
        {
            lock (_lock)
            {
                if (_declared.Contains(key))
                {
                    return;
                }
                if (_channel == null || _channel.IsClosed)
                {
                    _channel = _channelFactory.CreateChannel();
                }
                declare(_channel);
                _declared.Add(key);
            }
        }
    }

    // Waits for the publisher confirm of the message published next on the channel.
    public class PublishAcknowledger : IPublishAcknowledger
    {
        private readonly TimeSpan _timeout;

        public PublishAcknowledger(RawRabbitConfiguration config)
        {
            _timeout = config.PublishConfirmTimeout;
        }

        public Task GetAckTask(IModel channel)
        {
            if (channel.NextPublishSeqNo == 0)
            {
                channel.ConfirmSelect();
            }
            var sequenceNumber = channel.NextPublishSeqNo;
            var confirmed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<BasicAckEventArgs> onAck = (sender, args) =>
            {
                if (args.DeliveryTag == sequenceNumber || (args.Multiple && args.DeliveryTag > sequenceNumber))
                {
                    confirmed.TrySetResult(true);
                }
            };
            EventHandler<BasicNackEventArgs> onNack = (sender, args) =>
            {
                if (args.DeliveryTag == sequenceNumber || (args.Multiple && args.DeliveryTag > sequenceNumber))
                {
                    confirmed.TrySetException(new IOException($"The broker refused message {sequenceNumber}."));
                }
            };
            channel.BasicAcks += onAck;
            channel.BasicNacks += onNack;
            return WaitAsync(channel, confirmed.Task, onAck, onNack);
        }

        private async Task WaitAsync(IModel channel, Task confirmed, EventHandler<BasicAckEventArgs> onAck, EventHandler<BasicNackEventArgs> onNack)
        {
            try
            {
                await confirmed.WaitAsync(_timeout).ConfigureAwait(false);
            }
            finally
            {
                channel.BasicAcks -= onAck;
                channel.BasicNacks -= onNack;
            }
        }
    }

    public class NamingConventions : INamingConventions
    {
        public Func<string> ErrorExchangeNamingConvention { get; set; } = () => "default_error_exchange";
    }

    // The AMQP type property names the message's .NET type, which IMessageSerializer.Deserialize(args) reads back.
    public class BasicPropertiesProvider : IBasicPropertiesProvider
    {
        private readonly RawRabbitConfiguration _config;

        public BasicPropertiesProvider(RawRabbitConfiguration config)
        {
            _config = config;
        }

        public IBasicProperties GetProperties<TMessage>(Action<IBasicProperties> custom = null)
        {
            var properties = new BasicProperties
            {
                MessageId = Guid.NewGuid().ToString(),
                ContentType = "application/json",
                DeliveryMode = (byte)(_config.PersistentDeliveryMode ? 2 : 1),
                Type = $"{typeof(TMessage).FullName}, {typeof(TMessage).Assembly.GetName().Name}",
                Headers = new Dictionary<string, object>()
            };
            custom?.Invoke(properties);
            return properties;
        }
    }
}

namespace RawRabbit.Serialization
{
    public class JsonMessageSerializer : IMessageSerializer
    {
        public byte[] Serialize<T>(T obj)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
        }

        public T Deserialize<T>(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
        }

        public object Deserialize(byte[] bytes, Type messageType)
        {
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(bytes), messageType);
        }

        public object Deserialize(BasicDeliverEventArgs args)
        {
            var typeName = args.BasicProperties.Type;
            var messageType = string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName, false);
            return Deserialize(args.Body, messageType ?? typeof(object));
        }
    }
}

namespace RawRabbit.Consumer.Eventing
{
    public class EventingRawConsumer : EventingBasicConsumer, IRawConsumer
    {
        public EventingRawConsumer(IModel channel)
            : base(channel)
        {
        }

        public Func<object, BasicDeliverEventArgs, Task> OnMessageAsync { get; set; }
        public List<ulong> AcknowledgedTags { get; } = new List<ulong>();

        public void Disconnect()
        {
            if (Model.IsOpen && !string.IsNullOrEmpty(ConsumerTag))
            {
                Model.BasicCancel(ConsumerTag);
            }
        }
    }
}

namespace RawRabbit.ErrorHandling
{
    public class DefaultStrategy : IErrorHandlingStrategy
    {
        private const string ExceptionHeader = "exception";

        private readonly IMessageSerializer _serializer;
        private readonly IBasicPropertiesProvider _propertiesProvider;
        private readonly IChannelFactory _channelFactory;

        /// <summary>
        /// The conventions and topologyProvider arguments are ignored in this stub, whereas
        /// RawRabbit's DefaultStrategy uses them to name and declare the error exchange that failed
        /// subscriber messages are published to.
        /// </summary>
        public DefaultStrategy(IMessageSerializer serializer, INamingConventions conventions, IBasicPropertiesProvider propertiesProvider, ITopologyProvider topologyProvider, IChannelFactory channelFactory)
        {
            _serializer = serializer;
            _propertiesProvider = propertiesProvider;
            _channelFactory = channelFactory;
        }

        public virtual async Task ExecuteAsync(Func<Task> messageHandler, Func<Exception, Task> exceptionHandler)
        {
            try
            {
                await messageHandler().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                await exceptionHandler(exception).ConfigureAwait(false);
            }
        }

        // Sends the requester the exception in place of a response; OnResponseRecievedAsync throws it there.
        public virtual async Task OnResponseHandlerExceptionAsync(IRawConsumer consumer, IConsumerConfiguration config, BasicDeliverEventArgs args, Exception exception)
        {
            if (string.IsNullOrEmpty(args.BasicProperties.ReplyTo))
            {
                return;
            }
            var information = new ExceptionInformation
            {
                ExceptionType = exception.GetType().FullName,
                Message = exception.Message,
                StackTrace = exception.StackTrace,
                InnerMessage = exception.InnerException?.Message
            };
            var properties = _propertiesProvider.GetProperties<ExceptionInformation>(p =>
            {
                p.CorrelationId = args.BasicProperties.CorrelationId;
                p.Headers[ExceptionHeader] = information.ExceptionType;
            });
            var channel = await _channelFactory.GetChannelAsync().ConfigureAwait(false);
            lock (channel)
            {
                channel.BasicPublish(string.Empty, args.BasicProperties.ReplyTo, false, properties, _serializer.Serialize(information));
            }
        }

        // The consumer acknowledges the message afterwards, so it is dropped; a subclass may forward it to an error exchange.
        public virtual Task OnSubscriberExceptionAsync(IRawConsumer consumer, SubscriptionConfiguration config, BasicDeliverEventArgs args, Exception exception)
        {
            return Task.CompletedTask;
        }

        public virtual Task OnResponseRecievedAsync(BasicDeliverEventArgs args, TaskCompletionSource<object> responseTcs)
        {
            if (args.BasicProperties.Headers != null && args.BasicProperties.Headers.ContainsKey(ExceptionHeader))
            {
                responseTcs.TrySetException(new MessageHandlerException(_serializer.Deserialize<ExceptionInformation>(args.Body)));
            }
            else
            {
                responseTcs.TrySetResult(_serializer.Deserialize(args));
            }
            return Task.CompletedTask;
        }

        public virtual Task OnResponseRecievedException(IRawConsumer consumer, IConsumerConfiguration config, BasicDeliverEventArgs args, TaskCompletionSource<object> responseTcs, Exception exception)
        {
            responseTcs.TrySetException(exception);
            return Task.CompletedTask;
        }
    }
}

namespace RawRabbit.Logging.NLog
{
    public class LoggerFactory : ILoggerFactory
    {
        private readonly Func<string, global::NLog.Logger> _createFunc;

        public LoggerFactory(Func<string, global::NLog.Logger> createFunc = null)
        {
            _createFunc = createFunc ?? (name => global::NLog.LogManager.GetLogger(name));
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new NLogLogger(_createFunc(categoryName));
        }

        public void Dispose()
        {
        }
    }

    internal class NLogLogger : ILogger
    {
        private readonly global::NLog.Logger _logger;

        public NLogLogger(global::NLog.Logger logger)
        {
            _logger = logger;
        }

        public void LogWarning(string message)
        {
            _logger.Warn(message);
        }
    }
}
