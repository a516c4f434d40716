/*
 * Decorates a RabbitMQ IConnectionFactory so that the connections it creates come back wrapped in
 * the profiling connection types. Every configuration property reads and writes the wrapped
 * factory directly, so settings made through this object take effect on the real factory and there
 * is no copy to keep in sync. Each CreateConnection overload passes its arguments on unchanged,
 * then tests the result for IRecoverable to choose the recoverable or plain wrapper. The factory
 * records no profiler steps itself; timing starts once models are created on the wrapped
 * connections.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RabbitMQ.Client;

namespace SelroTia.Profiling.RabbitMQ.Client
{
    /// <summary>
    /// Just wraps the created Connection with ProfiledModelProducingConnection
    /// </summary>
    public class ProfiledModelProducingConnectionFactory : IConnectionFactory
    {
        /// <summary>
        /// The only state; every member forwards to it.
        /// </summary>
        private readonly IConnectionFactory _wrapped;
        
        public ProfiledModelProducingConnectionFactory(IConnectionFactory wrapped)
        {
            // Null is rejected at construction rather than failing later on the first forwarded
            // access.
            if (wrapped == null)
                throw new ArgumentNullException(nameof(wrapped));
            _wrapped = wrapped;
        }

        public IDictionary<string, object> ClientProperties
        {
            get => _wrapped.ClientProperties;
            set => _wrapped.ClientProperties = value;
        }
        
        /// <summary>
        /// Credentials are not stored here; the getter and setter go straight to the wrapped
        /// factory.
        /// </summary>
        public string Password
        {
            get => _wrapped.Password;
            set => _wrapped.Password = value;
        }
        
        public ushort RequestedChannelMax
        {
            get => _wrapped.RequestedChannelMax;
            set => _wrapped.RequestedChannelMax = value;
        }
        
        public uint RequestedFrameMax
        {
            get => _wrapped.RequestedFrameMax;
            set => _wrapped.RequestedFrameMax = value;
        }
        
        public ushort RequestedHeartbeat
        {
            get => _wrapped.RequestedHeartbeat;
            set => _wrapped.RequestedHeartbeat = value;
        }
        
        public bool UseBackgroundThreadsForIO
        {
            get => _wrapped.UseBackgroundThreadsForIO;
            set => _wrapped.UseBackgroundThreadsForIO = value;
        }

        public string UserName
        {
            get => _wrapped.UserName;
            set => _wrapped.UserName = value;
        }

        public string VirtualHost
        {
            get => _wrapped.VirtualHost;
            set => _wrapped.VirtualHost = value;
        }

        public Uri Uri
        {
            get => _wrapped.Uri;
            set => _wrapped.Uri = value;
        }

        public TaskScheduler TaskScheduler
        {
            get => _wrapped.TaskScheduler;
            set => _wrapped.TaskScheduler = value;
        }
        
        public TimeSpan HandshakeContinuationTimeout
        {
            get => _wrapped.HandshakeContinuationTimeout;
            set => _wrapped.HandshakeContinuationTimeout = value;
        }
        
        public TimeSpan ContinuationTimeout
        {
            get => _wrapped.ContinuationTimeout;
            set => _wrapped.ContinuationTimeout = value;
        }

        /// <summary>
        /// Mechanism names are passed through unchanged, so authentication selection stays entirely
        /// with the wrapped factory.
        /// </summary>
        public AuthMechanismFactory AuthMechanismFactory(IList<string> mechanismNames)
        {
            return _wrapped.AuthMechanismFactory(mechanismNames);
        }

        /// <summary>
        /// Exceptions from the wrapped factory propagate as they are, since no wrapper is built
        /// until it returns.
        /// </summary>
        public IConnection CreateConnection()
        {
            var wrappedConnection = _wrapped.CreateConnection();
            // Recoverable connections get the subclass so callers can still cast to IRecoverable
            // and hook Recovery; the same test repeats in each overload below.
            if (wrappedConnection is IRecoverable)
                return new ProfiledModelProducingRecoverableConnection(wrappedConnection);
            return new ProfiledModelProducingConnection(wrappedConnection);
        }

        public IConnection CreateConnection(string clientProvidedName)
        {
            var wrappedConnection = _wrapped.CreateConnection(clientProvidedName);
            if (wrappedConnection is IRecoverable)
                return new ProfiledModelProducingRecoverableConnection(wrappedConnection);
            return new ProfiledModelProducingConnection(wrappedConnection);
        }

        public IConnection CreateConnection(IList<string> hostnames)
        {
            var wrappedConnection = _wrapped.CreateConnection(hostnames);
            if (wrappedConnection is IRecoverable)
                return new ProfiledModelProducingRecoverableConnection(wrappedConnection);
            return new ProfiledModelProducingConnection(wrappedConnection);
        }

        public IConnection CreateConnection(IList<string> hostnames, string clientProvidedName)
        {
            var wrappedConnection = _wrapped.CreateConnection(hostnames, clientProvidedName);
            if (wrappedConnection is IRecoverable)
                return new ProfiledModelProducingRecoverableConnection(wrappedConnection);
            return new ProfiledModelProducingConnection(wrappedConnection);
        }

        /// <summary>
        /// Same pattern for an endpoint list; no client-provided name is passed in this overload.
        /// </summary>
        public IConnection CreateConnection(IList<AmqpTcpEndpoint> endpoints)
        {
            var wrappedConnection = _wrapped.CreateConnection(endpoints);
            if (wrappedConnection is IRecoverable)
                return new ProfiledModelProducingRecoverableConnection(wrappedConnection);
            return new ProfiledModelProducingConnection(wrappedConnection);
        }
    }
}
