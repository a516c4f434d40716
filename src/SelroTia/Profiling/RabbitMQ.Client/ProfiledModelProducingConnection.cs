/*
 * Wraps a RabbitMQ IConnection so that each channel it creates is timed in MiniProfiler and
 * returned wrapped in a profiled model. Only CreateModel adds behaviour. It records a step named
 * after the wrapped connection's runtime type, then picks the recoverable or plain model wrapper
 * depending on whether the created model implements IRecoverable. All other properties, events and
 * methods pass straight through, so state such as open status and close reason stays with the
 * wrapped connection. The fields are protected so the recoverable subclass shares the same wrapped
 * instance.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using StackExchange.Profiling;

namespace SelroTia.Profiling.RabbitMQ.Client
{
    public class ProfiledModelProducingConnection : IConnection
    {
        protected readonly IConnection _wrapped;
        /// <summary>
        /// Captured once in the constructor; a wrapped type named Foo makes the step name
        /// "Foo.CreateModel".
        /// </summary>
        protected readonly string _wrappedType;

        public ProfiledModelProducingConnection(IConnection wrapped)
        {
            // A null connection is rejected up front because every member dereferences _wrapped.
            if (wrapped == null)
                throw new ArgumentNullException(nameof(wrapped));
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        public IModel CreateModel()
        {
            IModel wrappedModel;
            // The MiniProfiler Step extension returns null when no profiler is active, and using
            // on null is allowed, so models are still created outside a profiled context.
            using (MiniProfiler.Current.Step(_wrappedType + ".CreateModel"))
            {
                // Only this call is inside the step, so the timing covers the wrapped CreateModel
                // and not the wrapping that follows.
                wrappedModel = _wrapped.CreateModel();
            }

            // The type test keeps IRecoverable available to callers that cast for it, for example
            // to subscribe to Recovery; a non-recoverable model gets the plain wrapper.
            if (wrappedModel is IRecoverable)
                return new ProfiledRecoverableModel(wrappedModel);
            return new ProfiledModel(wrappedModel);
        }

        #region Property Forwarders

        public bool AutoClose
        {
            get => _wrapped.AutoClose;
            set => _wrapped.AutoClose = value;
        }

        public ushort ChannelMax => _wrapped.ChannelMax;
        public IDictionary<string, object> ClientProperties => _wrapped.ClientProperties;
        public ShutdownEventArgs CloseReason => _wrapped.CloseReason;
        public AmqpTcpEndpoint Endpoint => _wrapped.Endpoint;
        public uint FrameMax => _wrapped.FrameMax;
        public ushort Heartbeat => _wrapped.Heartbeat;
        public bool IsOpen => _wrapped.IsOpen;
        public AmqpTcpEndpoint[] KnownHosts => _wrapped.KnownHosts;
        public IProtocol Protocol => _wrapped.Protocol;
        public IDictionary<string, object> ServerProperties => _wrapped.ServerProperties;
        public IList<ShutdownReportEntry> ShutdownReport => _wrapped.ShutdownReport;
        public string ClientProvidedName => _wrapped.ClientProvidedName;
        public ConsumerWorkService ConsumerWorkService => _wrapped.ConsumerWorkService;
        public int LocalPort => _wrapped.LocalPort;
        public int RemotePort => _wrapped.RemotePort;
        
        #endregion
        
        #region EventHandler Forwarders

        /// <summary>
        /// The accessors forward the subscription itself, so handlers are attached to the wrapped
        /// connection and receive whatever sender it raises the event with.
        /// </summary>
        public event EventHandler<CallbackExceptionEventArgs> CallbackException
        {
            add => _wrapped.CallbackException += value;
            remove => _wrapped.CallbackException -= value;
        }

        public event EventHandler<ConnectionBlockedEventArgs> ConnectionBlocked
        {
            add => _wrapped.ConnectionBlocked += value;
            remove => _wrapped.ConnectionBlocked -= value;
        }

        public event EventHandler<ConnectionRecoveryErrorEventArgs> ConnectionRecoveryError
        {
            add => _wrapped.ConnectionRecoveryError += value;
            remove => _wrapped.ConnectionRecoveryError -= value;
        }

        public event EventHandler<ShutdownEventArgs> ConnectionShutdown
        {
            add => _wrapped.ConnectionShutdown += value;
            remove => _wrapped.ConnectionShutdown -= value;
        }

        public event EventHandler<EventArgs> ConnectionUnblocked
        {
            add => _wrapped.ConnectionUnblocked += value;
            remove => _wrapped.ConnectionUnblocked -= value;
        }

        public event EventHandler<EventArgs> RecoverySucceeded
        {
            add => _wrapped.RecoverySucceeded += value;
            remove => _wrapped.RecoverySucceeded -= value;
        }

        #endregion
        
        public void Abort() => _wrapped.Abort();
        public void Abort(ushort reasonCode, string reasonText) => _wrapped.Abort(reasonCode, reasonText);
        public void Abort(int timeout) => _wrapped.Abort(timeout);
        public void Abort(ushort reasonCode, string reasonText, int timeout) => _wrapped.Abort(reasonCode, reasonText, timeout);
        public void Close() => _wrapped.Close();
        public void Close(ushort reasonCode, string reasonText) => _wrapped.Close(reasonCode, reasonText);
        public void Close(int timeout) => _wrapped.Close(timeout);
        public void Close(ushort reasonCode, string reasonText, int timeout) => _wrapped.Close(reasonCode, reasonText, timeout);
        /// <summary>
        /// Disposal goes to the wrapped connection; the wrapper holds nothing else to release.
        /// </summary>
        public void Dispose() => _wrapped.Dispose();
        public void HandleConnectionBlocked(string reason) => _wrapped.HandleConnectionBlocked(reason);
        public void HandleConnectionUnblocked() => _wrapped.HandleConnectionUnblocked();
    }
}
