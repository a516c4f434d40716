/*
 * Handles exceptions from RabbitMQ subscribers by acknowledging the delivery and forwarding a
 * failure report to an error exchange. The report pairs the deserialized original message with
 * details of the innermost non-aggregate exception, the local time and the machine name. It is
 * published with the delivery's routing key and basic properties. Failures while reporting are
 * logged and swallowed, so the handler does not rethrow.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RawRabbit.Channel.Abstraction;
using RawRabbit.Common;
using RawRabbit.Configuration.Exchange;
using RawRabbit.Consumer.Abstraction;
using RawRabbit.Configuration.Subscribe;
using RawRabbit.ErrorHandling;
using RawRabbit.Exceptions;
using RawRabbit.Serialization;

namespace SelroTia.Messaging.ErrorHandling
{
  public class ErrorHandlingStrategy : DefaultStrategy
  {
    private readonly IMessageSerializer _serializer;
    private readonly ITopologyProvider _topologyProvider;
    private readonly IChannelFactory _channelFactory;
    private readonly ExchangeConfiguration _errorExchangeCfg;
    private readonly ILogger<DefaultStrategy> _logger;

    public ErrorHandlingStrategy(
      IMessageSerializer serializer,
      INamingConventions conventions,
      IBasicPropertiesProvider propertiesProvider,
      ITopologyProvider topologyProvider,
      IChannelFactory channelFactory,
      ILogger<DefaultStrategy> logger) 
      : base(serializer, conventions, propertiesProvider, topologyProvider, channelFactory)
    {
      _serializer = serializer;
      _topologyProvider = topologyProvider;
      _channelFactory = channelFactory;
      // The exchange settings start from the library defaults and only the name is replaced, taken
      // from the error exchange naming convention; this one object is both declared and published
      // to for every failure.
      _errorExchangeCfg = ExchangeConfiguration.Default;
      _errorExchangeCfg.ExchangeName = conventions.ErrorExchangeNamingConvention();
      _logger = logger;
    }

    public override async Task OnSubscriberExceptionAsync(IRawConsumer consumer, SubscriptionConfiguration config, BasicDeliverEventArgs args, Exception exception)
    {
      // With NoAck false the broker expects an ack. It is sent before the publish attempt and
      // recorded in AcknowledgedTags, so the delivery counts as acknowledged whether or not the
      // error publish below succeeds.
      if (!config.NoAck)
      {
        consumer.Model.BasicAck(args.DeliveryTag, false);
        consumer.AcknowledgedTags.Add(args.DeliveryTag);
      }

      try
      {
        _logger.LogError(exception, "Error thrown in Subscriber: ");
        _logger.LogDebug($"Attempting to publish message '{args.BasicProperties.MessageId}' to error exchange.");

        // Declared on every failure so the exchange exists before BasicPublish targets it.
        await _topologyProvider.DeclareExchangeAsync(_errorExchangeCfg);
        var channel = await _channelFactory.GetChannelAsync();
        var message = _serializer.Deserialize(args);
        var baseEx= UnwrapInnerException(exception);

        var exceptionMessage = new HandlerExceptionMessage
        {
          Exception = new ExceptionInformation
          {
            ExceptionType = baseEx.GetType().FullName,
            InnerMessage = baseEx.InnerException?.Message,
            Message = baseEx.Message,
            StackTrace = baseEx.StackTrace
          },
          Time = DateTime.Now,
          Host = Environment.MachineName,
          Message = message
        };
        var serializedError = _serializer.Serialize(exceptionMessage);
        channel.BasicPublish(_errorExchangeCfg.ExchangeName, args.RoutingKey, args.BasicProperties, serializedError);
      }
      catch (Exception ex)
      {
        // Exceptions from declaring, deserializing, serializing or publishing all end here and are
        // only logged.
        _logger.LogWarning(ex, $"Unable to publish message '{args.BasicProperties.MessageId}' to default error exchange.");
      }
    }

    /// <summary>
    /// Walks down nested AggregateException wrappers:
    /// Aggregate(Aggregate(InvalidOperationException)) yields the InvalidOperationException. An
    /// AggregateException with no inner exception is returned as is.
    /// </summary>
    private static Exception UnwrapInnerException(Exception exception)
    {
      return exception is AggregateException && exception.InnerException != null ? UnwrapInnerException(exception.InnerException) : exception;
    }
  }
}
