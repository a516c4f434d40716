// Stand-in for the RawRabbit 1.x library (not served), written from its callers, handing on to RabbitMQ.Client.
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NLog.Extensions.Logging;
using RabbitMQ.Client;
using RawRabbit.Channel;
using RawRabbit.Channel.Abstraction;
using RawRabbit.Common;
using RawRabbit.Configuration;
using RawRabbit.ErrorHandling;
using RawRabbit.Serialization;

namespace RawRabbit.Extensions.Client
{
    public static class ServiceCollectionExtensions
    {
        // The bus is built in a container of its own: the defaults are registered first, then 'custom' may resolve
        // them and register wrappers (the last registration wins). The application's container gets the client only.
        public static IServiceCollection AddRawRabbit(this IServiceCollection services, Action<IConfigurationBuilder> config = null, Action<IServiceCollection> custom = null)
        {
            var builder = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory());
            config?.Invoke(builder);
            var configuration = builder.Build().Get<RawRabbitConfiguration>() ?? new RawRabbitConfiguration();

            var inner = new ServiceCollection();
            inner.AddLogging(logging => logging.AddNLog());
            inner.AddSingleton(configuration);
            inner.AddSingleton<IConnectionFactory>(new ConnectionFactory
            {
                Port = configuration.Port,
                VirtualHost = configuration.VirtualHost,
                UserName = configuration.Username,
                Password = configuration.Password,
                AutomaticRecoveryEnabled = configuration.AutomaticRecovery,
                TopologyRecoveryEnabled = configuration.TopologyRecovery,
                NetworkRecoveryInterval = configuration.RecoveryInterval,
                UseBackgroundThreadsForIO = true
            });
            inner.AddSingleton(ChannelFactoryConfiguration.Default);
            inner.AddSingleton<IChannelFactory, ChannelFactory>();
            inner.AddSingleton<IMessageSerializer, JsonMessageSerializer>();
            inner.AddTransient<IErrorHandlingStrategy, DefaultStrategy>();
            inner.AddSingleton<IPublishAcknowledger, PublishAcknowledger>();
            inner.AddSingleton<INamingConventions, NamingConventions>();
            inner.AddSingleton<IBasicPropertiesProvider, BasicPropertiesProvider>();
            inner.AddSingleton<ITopologyProvider, TopologyProvider>();
            inner.AddSingleton<Logging.ILoggerFactory>(new Logging.NLog.LoggerFactory());
            inner.AddSingleton<IBusClient, BusClient>();
            custom?.Invoke(inner);

            var busProvider = inner.BuildServiceProvider();
            services.AddSingleton<IBusClient>(_ => busProvider.GetRequiredService<IBusClient>());
            return services;
        }
    }
}
