/*
 * Adds IRecoverable to the profiling connection wrapper. The Recovery event is forwarded to the
 * wrapped connection, while everything else, including the profiled CreateModel, comes from the
 * base class.
 */
using System;
using RabbitMQ.Client;

namespace SelroTia.Profiling.RabbitMQ.Client
{
    public class ProfiledModelProducingRecoverableConnection : ProfiledModelProducingConnection, IRecoverable
    {
        private readonly IRecoverable _wrappedRecoverable;

        public ProfiledModelProducingRecoverableConnection(IConnection wrapped) : base(wrapped)
        {
            if (wrapped == null)
                throw new ArgumentNullException(nameof(wrapped));
            // The as-cast plus null check makes construction throw ArgumentException for a
            // non-recoverable connection, so the Recovery accessors never forward to null.
            _wrappedRecoverable = wrapped as IRecoverable;
            if (_wrappedRecoverable == null)
                throw new ArgumentException("Given argument is not an instance of IRecoverable", nameof(wrapped));
        }

        public event EventHandler<EventArgs> Recovery
        {
            add => _wrappedRecoverable.Recovery += value;
            remove => _wrappedRecoverable.Recovery -= value;
        }
    }
}
