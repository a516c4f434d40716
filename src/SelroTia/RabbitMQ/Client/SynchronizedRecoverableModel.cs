/*
 * Recoverable variant of SynchronizedModel that requires an inner channel implementing
 * IRecoverable and throws ArgumentException otherwise. It forwards the Recovery event, adding and
 * removing handlers under the base class's _syncRoot lock so they are serialized with other code
 * holding that lock.
 */
using System;
using RabbitMQ.Client;

namespace SelroTia.RabbitMQ.Client
{
  public class SynchronizedRecoverableModel : SynchronizedModel, IRecoverable
  {
    private readonly IRecoverable _wrappedRecoverable;

    public SynchronizedRecoverableModel(IModel wrapped)
      : base(wrapped)
    {
      if (!(wrapped is IRecoverable)) throw new ArgumentException(nameof(wrapped));

      _wrappedRecoverable = (IRecoverable)wrapped;
    }

    #region IRecoverable

    public event EventHandler<EventArgs> Recovery
    {
      add
      {
        lock (_syncRoot)
        {
          _wrappedRecoverable.Recovery += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrappedRecoverable.Recovery -= value;
        }
      }
    }

    #endregion
  }
}
