/*
 * Decorates a RabbitMQ IConnectionFactory so that each connection it opens is wrapped to produce
 * synchronized channels. Settings such as credentials, virtual host, URI, timeouts and heartbeat
 * are plain pass-throughs, so configuring the wrapper configures the inner factory. The inner
 * factory does the actual connecting, and each of the five CreateConnection overloads wraps the
 * result the same way.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;

namespace SelroTia.RabbitMQ.Client
{
  public class SynchronizedModelProducingConnectionFactory : IConnectionFactory
  {
    private readonly IConnectionFactory _wrapped;

    public SynchronizedModelProducingConnectionFactory(IConnectionFactory wrapped)
    {
      if (wrapped == null) throw new ArgumentNullException(nameof(wrapped));

      _wrapped = wrapped;
    }

    #region IConnectionFactory

    /// <summary>
    /// The wrapper holds no copy of any setting, so a value set here is what the inner factory uses
    /// on its next CreateConnection call.
    /// </summary>
    public IDictionary<string, object> ClientProperties { get => _wrapped.ClientProperties; set => _wrapped.ClientProperties = value; }

    public string Password { get => _wrapped.Password; set => _wrapped.Password = value; }

    public ushort RequestedChannelMax { get => _wrapped.RequestedChannelMax; set => _wrapped.RequestedChannelMax = value; }

    public uint RequestedFrameMax { get => _wrapped.RequestedFrameMax; set => _wrapped.RequestedFrameMax = value; }

    public ushort RequestedHeartbeat { get => _wrapped.RequestedHeartbeat; set => _wrapped.RequestedHeartbeat = value; }

    public bool UseBackgroundThreadsForIO { get => _wrapped.UseBackgroundThreadsForIO; set => _wrapped.UseBackgroundThreadsForIO = value; }

    public string UserName { get => _wrapped.UserName; set => _wrapped.UserName = value; }

    public string VirtualHost { get => _wrapped.VirtualHost; set => _wrapped.VirtualHost = value; }

    public Uri Uri { get => _wrapped.Uri; set => _wrapped.Uri = value; }

    public System.Threading.Tasks.TaskScheduler TaskScheduler { get => _wrapped.TaskScheduler; set => _wrapped.TaskScheduler = value; }

    public TimeSpan HandshakeContinuationTimeout { get => _wrapped.HandshakeContinuationTimeout; set => _wrapped.HandshakeContinuationTimeout = value; }

    public TimeSpan ContinuationTimeout { get => _wrapped.ContinuationTimeout; set => _wrapped.ContinuationTimeout = value; }

    /// <summary>
    /// Auth mechanism selection is left entirely to the inner factory.
    /// </summary>
    public AuthMechanismFactory AuthMechanismFactory(IList<string> mechanismNames)
    {
      return _wrapped.AuthMechanismFactory(mechanismNames);
    }

    /// <summary>
    /// A recoverable inner connection gets the recoverable wrapper, so its Recovery event and
    /// IRecoverable type stay reachable; otherwise the plain wrapper is used. An exception from the
    /// inner factory propagates before any wrapper is created.
    /// </summary>
    public IConnection CreateConnection()
    {
      var connection = _wrapped.CreateConnection();

      return connection is IRecoverable
        ? new SynchronizedModelProducingRecoverableConnection(connection)
        : new SynchronizedModelProducingConnection(connection);
    }

    /// <summary>
    /// Same wrapping as above. The client-provided name, host lists and endpoints go to the inner
    /// factory unchanged.
    /// </summary>
    public IConnection CreateConnection(string clientProvidedName)
    {
      var connection = _wrapped.CreateConnection(clientProvidedName);

      return connection is IRecoverable
        ? new SynchronizedModelProducingRecoverableConnection(connection)
        : new SynchronizedModelProducingConnection(connection);
    }

    public IConnection CreateConnection(IList<string> hostnames)
    {
      var connection = _wrapped.CreateConnection(hostnames);

      return connection is IRecoverable
        ? new SynchronizedModelProducingRecoverableConnection(connection)
        : new SynchronizedModelProducingConnection(connection);
    }

    public IConnection CreateConnection(IList<string> hostnames, string clientProvidedName)
    {
      var connection = _wrapped.CreateConnection(hostnames, clientProvidedName);

      return connection is IRecoverable
        ? new SynchronizedModelProducingRecoverableConnection(connection)
        : new SynchronizedModelProducingConnection(connection);
    }

    public IConnection CreateConnection(IList<AmqpTcpEndpoint> endpoints)
    {
      var connection = _wrapped.CreateConnection(endpoints);

      return connection is IRecoverable
        ? new SynchronizedModelProducingRecoverableConnection(connection)
        : new SynchronizedModelProducingConnection(connection);
    }

    #endregion
  }
}
