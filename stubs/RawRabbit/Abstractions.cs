// Stand-in for the RawRabbit 1.x library (not served), written from its callers, handing on to RabbitMQ.Client.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RawRabbit.Common;
using RawRabbit.Configuration.Exchange;
using RawRabbit.Configuration.Publish;
using RawRabbit.Configuration.Queue;
using RawRabbit.Configuration.Request;
using RawRabbit.Configuration.Respond;
using RawRabbit.Configuration.Subscribe;
using RawRabbit.Consumer.Abstraction;
using RawRabbit.Context;
using RawRabbit.Exceptions;

namespace RawRabbit
{
    public interface IBusClient<out TMessageContext> : IShutdown
    {
        ISubscription SubscribeAsync<T>(Func<T, TMessageContext, Task> subscribeMethod, Action<ISubscriptionConfigurationBuilder> configuration = null);

        Task PublishAsync<T>(T message = default(T), Guid globalMessageId = default(Guid), Action<IPublishConfigurationBuilder> configuration = null);

        ISubscription RespondAsync<TRequest, TResponse>(Func<TRequest, TMessageContext, Task<TResponse>> onMessage, Action<IResponderConfigurationBuilder> configuration = null);

        Task<TResponse> RequestAsync<TRequest, TResponse>(TRequest message = default(TRequest), Guid globalMessageId = default(Guid), Action<IRequestConfigurationBuilder> configuration = null);
    }

    public interface IBusClient : IBusClient<MessageContext>
    {
    }
}

namespace RawRabbit.Context
{
    /// <summary>
    /// Empty in this stub; RawRabbit's MessageContext carries a global request id, which this one
    /// neither has nor fills.
    /// </summary>
    public class MessageContext
    {
    }
}

namespace RawRabbit.Common
{
    public interface IShutdown
    {
        Task ShutdownAsync(TimeSpan? graceful = null);
    }

    /// <summary>
    /// Has no members beyond Dispose here; RawRabbit's subscription also exposes its queue name,
    /// its consumer tag and whether it is active.
    /// </summary>
    public interface ISubscription : IDisposable
    {
    }

    // Called just before a message is published on the channel; the task completes when the broker has taken it.
    public interface IPublishAcknowledger
    {
        Task GetAckTask(IModel channel);
    }

    public interface INamingConventions
    {
        Func<string> ErrorExchangeNamingConvention { get; set; }
    }

    public interface IBasicPropertiesProvider
    {
        IBasicProperties GetProperties<TMessage>(Action<IBasicProperties> custom = null);
    }

    public interface ITopologyProvider
    {
        Task DeclareExchangeAsync(ExchangeConfiguration exchange);

        Task DeclareQueueAsync(QueueConfiguration queue);

        Task BindQueueAsync(QueueConfiguration queue, ExchangeConfiguration exchange, string routingKey);
    }
}

namespace RawRabbit.Channel.Abstraction
{
    public interface IChannelFactory : IDisposable
    {
        IModel CreateChannel(IConnection connection = null);

        Task<IModel> GetChannelAsync();

        Task<IModel> CreateChannelAsync(IConnection connection = null);
    }
}

namespace RawRabbit.Consumer.Abstraction
{
    public interface IRawConsumer : IBasicConsumer
    {
        Func<object, BasicDeliverEventArgs, Task> OnMessageAsync { get; set; }
        List<ulong> AcknowledgedTags { get; }

        void Disconnect();
    }

    public interface IConsumerFactory
    {
        IRawConsumer CreateConsumer(IConsumerConfiguration cfg, IModel channel);
    }
}

namespace RawRabbit.ErrorHandling
{
    public interface IErrorHandlingStrategy
    {
        Task ExecuteAsync(Func<Task> messageHandler, Func<Exception, Task> exceptionHandler);

        Task OnResponseHandlerExceptionAsync(IRawConsumer consumer, IConsumerConfiguration config, BasicDeliverEventArgs args, Exception exception);

        Task OnSubscriberExceptionAsync(IRawConsumer consumer, SubscriptionConfiguration config, BasicDeliverEventArgs args, Exception exception);

        Task OnResponseRecievedAsync(BasicDeliverEventArgs args, TaskCompletionSource<object> responseTcs);

        Task OnResponseRecievedException(IRawConsumer consumer, IConsumerConfiguration config, BasicDeliverEventArgs args, TaskCompletionSource<object> responseTcs, Exception exception);
    }

    public class HandlerExceptionMessage
    {
        public string Host { get; set; }
        public DateTime Time { get; set; }
        public object Message { get; set; }
        public ExceptionInformation Exception { get; set; }
    }
}

namespace RawRabbit.Exceptions
{
    public class ExceptionInformation
    {
        public string Message { get; set; }
        public string ExceptionType { get; set; }
        public string StackTrace { get; set; }
        public string InnerMessage { get; set; }
    }

    // Thrown to a requester when the responder's handler failed.
    public class MessageHandlerException : Exception
    {
        public MessageHandlerException(ExceptionInformation information)
            : base($"{information.ExceptionType}: {information.Message}")
        {
            InnerExceptionInformation = information;
        }

        public ExceptionInformation InnerExceptionInformation { get; }
    }
}

namespace RawRabbit.Serialization
{
    public interface IMessageSerializer
    {
        byte[] Serialize<T>(T obj);

        T Deserialize<T>(byte[] bytes);

        object Deserialize(byte[] bytes, Type messageType);

        object Deserialize(BasicDeliverEventArgs args);
    }
}

namespace RawRabbit.Logging
{
    public interface ILoggerFactory : IDisposable
    {
        ILogger CreateLogger(string categoryName);
    }

    /// <summary>
    /// Only LogWarning exists here; RawRabbit's logger also has debug, information and error
    /// methods.
    /// </summary>
    public interface ILogger
    {
        void LogWarning(string message);
    }
}
