// Stand-in for the RawRabbit 1.x library (not served), written from its callers, handing on to RabbitMQ.Client.
using System;
using System.Collections.Generic;
using RawRabbit.Configuration.Exchange;
using RawRabbit.Configuration.Publish;
using RawRabbit.Configuration.Queue;
using RawRabbit.Configuration.Request;
using RawRabbit.Configuration.Respond;
using RawRabbit.Configuration.Subscribe;

namespace RawRabbit.Configuration
{
    public class RawRabbitConfiguration
    {
        public List<string> Hostnames { get; set; } = new List<string>();
        public int Port { get; set; } = 5672;
        public string VirtualHost { get; set; } = "/";
        public string Username { get; set; } = "guest";
        public string Password { get; set; } = "guest";
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan PublishConfirmTimeout { get; set; } = TimeSpan.FromSeconds(1);
        public bool PersistentDeliveryMode { get; set; } = true;
        public bool AutomaticRecovery { get; set; } = true;
        public bool TopologyRecovery { get; set; } = true;
        public TimeSpan RecoveryInterval { get; set; } = TimeSpan.FromSeconds(10);
    }

    // Settings of one publish, request or responder; the caller's configuration lambda fills it in through the builder interfaces.
    public class OperationConfiguration : IConsumerConfiguration, IPublishConfigurationBuilder, IRequestConfigurationBuilder, IResponderConfigurationBuilder
    {
        public ExchangeConfiguration Exchange { get; } = ExchangeConfiguration.Default;
        public QueueConfiguration Queue { get; } = new QueueConfiguration();
        public string RoutingKey { get; set; }
        public bool NoAck { get; set; }
        public ushort PrefetchCount { get; set; } = 50;

        IPublishConfigurationBuilder IPublishConfigurationBuilder.WithExchange(Action<IExchangeConfigurationBuilder> exchange) => With(() => exchange(Exchange));

        IPublishConfigurationBuilder IPublishConfigurationBuilder.WithRoutingKey(string routingKey) => With(() => RoutingKey = routingKey);

        IRequestConfigurationBuilder IRequestConfigurationBuilder.WithExchange(Action<IExchangeConfigurationBuilder> exchange) => With(() => exchange(Exchange));

        IRequestConfigurationBuilder IRequestConfigurationBuilder.WithRoutingKey(string routingKey) => With(() => RoutingKey = routingKey);

        IResponderConfigurationBuilder IResponderConfigurationBuilder.WithExchange(Action<IExchangeConfigurationBuilder> exchange) => With(() => exchange(Exchange));

        IResponderConfigurationBuilder IResponderConfigurationBuilder.WithQueue(Action<IQueueConfigurationBuilder> queue) => With(() => queue(Queue));

        IResponderConfigurationBuilder IResponderConfigurationBuilder.WithRoutingKey(string routingKey) => With(() => RoutingKey = routingKey);

        private OperationConfiguration With(Action change)
        {
            change();
            return this;
        }
    }
}

namespace RawRabbit.Configuration.Exchange
{
    public enum ExchangeType
    {
        Unknown,
        Direct,
        Fanout,
        Headers,
        Topic
    }

    public interface IExchangeConfigurationBuilder
    {
        IExchangeConfigurationBuilder WithName(string exchangeName);

        IExchangeConfigurationBuilder WithType(ExchangeType exchangeType);

        IExchangeConfigurationBuilder WithDurability(bool durable = true);
    }

    public class ExchangeConfiguration : IExchangeConfigurationBuilder
    {
        public static ExchangeConfiguration Default => new ExchangeConfiguration { Type = ExchangeType.Topic, Durable = true };

        public string ExchangeName { get; set; }
        public ExchangeType Type { get; set; }
        public bool Durable { get; set; }

        IExchangeConfigurationBuilder IExchangeConfigurationBuilder.WithName(string exchangeName) => With(() => ExchangeName = exchangeName);

        IExchangeConfigurationBuilder IExchangeConfigurationBuilder.WithType(ExchangeType exchangeType) => With(() => Type = exchangeType);

        IExchangeConfigurationBuilder IExchangeConfigurationBuilder.WithDurability(bool durable) => With(() => Durable = durable);

        private ExchangeConfiguration With(Action change)
        {
            change();
            return this;
        }
    }
}

namespace RawRabbit.Configuration.Queue
{
    public interface IQueueConfigurationBuilder
    {
        IQueueConfigurationBuilder WithName(string queueName);

        IQueueConfigurationBuilder WithNameSuffix(string suffix);

        IQueueConfigurationBuilder WithDurability(bool durable = true);
    }

    public class QueueConfiguration : IQueueConfigurationBuilder
    {
        public string QueueName { get; set; }
        public string NameSuffix { get; set; }
        public bool Durable { get; set; } = true;
        public string FullQueueName => string.IsNullOrEmpty(NameSuffix) ? QueueName : $"{QueueName}_{NameSuffix}";

        IQueueConfigurationBuilder IQueueConfigurationBuilder.WithName(string queueName) => With(() => QueueName = queueName);

        IQueueConfigurationBuilder IQueueConfigurationBuilder.WithNameSuffix(string suffix) => With(() => NameSuffix = suffix);

        IQueueConfigurationBuilder IQueueConfigurationBuilder.WithDurability(bool durable) => With(() => Durable = durable);

        private QueueConfiguration With(Action change)
        {
            change();
            return this;
        }
    }
}

namespace RawRabbit.Configuration.Publish
{
    public interface IPublishConfigurationBuilder
    {
        IPublishConfigurationBuilder WithExchange(Action<IExchangeConfigurationBuilder> exchange);

        IPublishConfigurationBuilder WithRoutingKey(string routingKey);
    }
}

namespace RawRabbit.Configuration.Request
{
    public interface IRequestConfigurationBuilder
    {
        IRequestConfigurationBuilder WithExchange(Action<IExchangeConfigurationBuilder> exchange);

        IRequestConfigurationBuilder WithRoutingKey(string routingKey);
    }
}

namespace RawRabbit.Configuration.Respond
{
    public interface IResponderConfigurationBuilder
    {
        IResponderConfigurationBuilder WithExchange(Action<IExchangeConfigurationBuilder> exchange);

        IResponderConfigurationBuilder WithQueue(Action<IQueueConfigurationBuilder> queue);

        IResponderConfigurationBuilder WithRoutingKey(string routingKey);
    }

    public interface IConsumerConfiguration
    {
        ExchangeConfiguration Exchange { get; }
        QueueConfiguration Queue { get; }
        string RoutingKey { get; }
        bool NoAck { get; }
        ushort PrefetchCount { get; }
    }
}

namespace RawRabbit.Configuration.Subscribe
{
    public interface ISubscriptionConfigurationBuilder
    {
        ISubscriptionConfigurationBuilder WithExchange(Action<IExchangeConfigurationBuilder> exchange);

        ISubscriptionConfigurationBuilder WithQueue(Action<IQueueConfigurationBuilder> queue);

        ISubscriptionConfigurationBuilder WithRoutingKey(string routingKey);

        ISubscriptionConfigurationBuilder WithSubscriberId(string subscriberId);
    }

    public class SubscriptionConfiguration : OperationConfiguration, ISubscriptionConfigurationBuilder
    {
        ISubscriptionConfigurationBuilder ISubscriptionConfigurationBuilder.WithExchange(Action<IExchangeConfigurationBuilder> exchange) => With(() => exchange(Exchange));

        ISubscriptionConfigurationBuilder ISubscriptionConfigurationBuilder.WithQueue(Action<IQueueConfigurationBuilder> queue) => With(() => queue(Queue));

        ISubscriptionConfigurationBuilder ISubscriptionConfigurationBuilder.WithRoutingKey(string routingKey) => With(() => RoutingKey = routingKey);

        // Names a default queue only, and the callers always name their queue.
        ISubscriptionConfigurationBuilder ISubscriptionConfigurationBuilder.WithSubscriberId(string subscriberId) => this;

        private SubscriptionConfiguration With(Action change)
        {
            change();
            return this;
        }
    }
}
