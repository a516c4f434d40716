/*
 * Serializes access to one RabbitMQ channel so that several threads can share it through this
 * wrapper. Every forwarded method, every property setter and every event add or remove takes a
 * lock on a private object owned by this instance. Only then does it call the same member on the
 * wrapped model, so those calls run one at a time. Property getters read the wrapped model without
 * the lock. Only calls made through the same wrapper instance are serialized; code that holds the
 * wrapped model directly, or a second wrapper around it, is not coordinated with this one.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace SelroTia.RabbitMQ.Client
{
  /// <summary>
  /// Each call holds the lock for the full duration of the wrapped call. A long blocking operation
  /// such as WaitForConfirms therefore keeps every other locked member of this wrapper waiting
  /// until it returns.
  /// </summary>
  public class SynchronizedModel : IModel
  {
    /// <summary>
    /// Set once in the constructor and disposed by Dispose, so the wrapper owns the wrapped model's
    /// lifetime.
    /// </summary>
    protected readonly IModel _wrapped;
    /// <summary>
    /// A private lock object is created per wrapper, so no outside code can take this lock and it
    /// covers only this instance. C# lock is reentrant: code on a thread that already holds it can
    /// enter another locked member without blocking.
    /// </summary>
    protected readonly object _syncRoot = new object();

    public SynchronizedModel(IModel wrapped)
    {
      // Failing fast on null keeps every locked forwarder free of null checks.
      if (wrapped == null) throw new ArgumentNullException(nameof(wrapped));

      _wrapped = wrapped;
    }

    #region IModel

    /// <summary>
    /// Getters are not locked. A read may run at the same moment as a locked call and sees whatever
    /// the wrapped model reports then.
    /// </summary>
    public int ChannelNumber => _wrapped.ChannelNumber;

    public ShutdownEventArgs CloseReason => _wrapped.CloseReason;

    /// <summary>
    /// Only the setter is locked. Assigning a consumer waits for any call in progress, while
    /// reading the consumer does not.
    /// </summary>
    public IBasicConsumer DefaultConsumer
    {
      get => _wrapped.DefaultConsumer;
      set
      {
        lock (_syncRoot)
        {
          _wrapped.DefaultConsumer = value;
        }
      }
    }

    public bool IsClosed => _wrapped.IsClosed;

    public bool IsOpen => _wrapped.IsOpen;

    public ulong NextPublishSeqNo => _wrapped.NextPublishSeqNo;

    /// <summary>
    /// Same pattern as DefaultConsumer: a new timeout is applied only between other locked calls,
    /// never in the middle of one.
    /// </summary>
    public TimeSpan ContinuationTimeout
    {
      get => _wrapped.ContinuationTimeout;
      set
      {
        lock (_syncRoot)
        {
          _wrapped.ContinuationTimeout = value;
        }
      }
    }

    /// <summary>
    /// Subscribing and unsubscribing wait for any call in progress. The handlers themselves are
    /// invoked by the wrapped model, and this wrapper's lock does not govern that invocation.
    /// </summary>
    public event EventHandler<BasicAckEventArgs> BasicAcks
    {
      add
      {
        lock (_syncRoot)
        {
          _wrapped.BasicAcks += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrapped.BasicAcks -= value;
        }
      }
    }

    public event EventHandler<BasicNackEventArgs> BasicNacks
    {
      add
      {
        lock (_syncRoot)
        {
          _wrapped.BasicNacks += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrapped.BasicNacks -= value;
        }
      }
    }

    public event EventHandler<EventArgs> BasicRecoverOk
    {
      add
      {
        lock (_syncRoot)
        {
          _wrapped.BasicRecoverOk += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrapped.BasicRecoverOk -= value;
        }
      }
    }

    public event EventHandler<BasicReturnEventArgs> BasicReturn
    {
      add
      {
        lock (_syncRoot)
        {
          _wrapped.BasicReturn += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrapped.BasicReturn -= value;
        }
      }
    }

    public event EventHandler<CallbackExceptionEventArgs> CallbackException
    {
      add
      {
        lock (_syncRoot)
        {
          _wrapped.CallbackException += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrapped.CallbackException -= value;
        }
      }
    }

    public event EventHandler<FlowControlEventArgs> FlowControl
    {
      add
      {
        lock (_syncRoot)
        {
          _wrapped.FlowControl += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrapped.FlowControl -= value;
        }
      }
    }

    public event EventHandler<ShutdownEventArgs> ModelShutdown
    {
      add
      {
        lock (_syncRoot)
        {
          _wrapped.ModelShutdown += value;
        }
      }
      remove
      {
        lock (_syncRoot)
        {
          _wrapped.ModelShutdown -= value;
        }
      }
    }

    /// <summary>
    /// Abort and Close also run under the lock, so they wait for any call in progress on this
    /// wrapper to finish before the wrapped model is torn down.
    /// </summary>
    public void Abort()
    {
      lock (_syncRoot)
      {
        _wrapped.Abort();
      }
    }

    public void Abort(ushort replyCode, string replyText)
    {
      lock (_syncRoot)
      {
        _wrapped.Abort(replyCode, replyText);
      }
    }

    public void BasicAck(ulong deliveryTag, bool multiple)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicAck(deliveryTag, multiple);
      }
    }

    public void BasicCancel(string consumerTag)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicCancel(consumerTag);
      }
    }

    /// <summary>
    /// The value is returned from inside the lock, so the lock is released only after the wrapped
    /// call has fully completed.
    /// </summary>
    public string BasicConsume(string queue, bool autoAck, string consumerTag, bool noLocal, bool exclusive, IDictionary<string, object> arguments, IBasicConsumer consumer)
    {
      lock (_syncRoot)
      {
        return _wrapped.BasicConsume(queue, autoAck, consumerTag, noLocal, exclusive, arguments, consumer);
      }
    }

    public BasicGetResult BasicGet(string queue, bool autoAck)
    {
      lock (_syncRoot)
      {
        return _wrapped.BasicGet(queue, autoAck);
      }
    }

    public void BasicNack(ulong deliveryTag, bool multiple, bool requeue)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicNack(deliveryTag, multiple, requeue);
      }
    }

    /// <summary>
    /// Concurrent publishes through this wrapper are issued one after another. They never overlap
    /// each other or any other locked call.
    /// </summary>
    public void BasicPublish(string exchange, string routingKey, bool mandatory, IBasicProperties basicProperties, byte[] body)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicPublish(exchange, routingKey, mandatory, basicProperties, body);
      }
    }

    public void BasicQos(uint prefetchSize, ushort prefetchCount, bool global)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicQos(prefetchSize, prefetchCount, global);
      }
    }

    public void BasicRecover(bool requeue)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicRecover(requeue);
      }
    }

    public void BasicRecoverAsync(bool requeue)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicRecoverAsync(requeue);
      }
    }

    public void BasicReject(ulong deliveryTag, bool requeue)
    {
      lock (_syncRoot)
      {
        _wrapped.BasicReject(deliveryTag, requeue);
      }
    }

    public void Close()
    {
      lock (_syncRoot)
      {
        _wrapped.Close();
      }
    }

    public void Close(ushort replyCode, string replyText)
    {
      lock (_syncRoot)
      {
        _wrapped.Close(replyCode, replyText);
      }
    }

    /// <summary>
    /// Enabling confirms and later waiting for them are separate locked calls, so other threads can
    /// publish between them.
    /// </summary>
    public void ConfirmSelect()
    {
      lock (_syncRoot)
      {
        _wrapped.ConfirmSelect();
      }
    }

    /// <summary>
    /// Only creating the batch is locked. Later calls on the returned batch object bypass this
    /// wrapper's lock.
    /// </summary>
    public IBasicPublishBatch CreateBasicPublishBatch()
    {
      lock (_syncRoot)
      {
        return _wrapped.CreateBasicPublishBatch();
      }
    }

    public IBasicProperties CreateBasicProperties()
    {
      lock (_syncRoot)
      {
        return _wrapped.CreateBasicProperties();
      }
    }

    public void ExchangeBind(string destination, string source, string routingKey, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeBind(destination, source, routingKey, arguments);
      }
    }

    public void ExchangeBindNoWait(string destination, string source, string routingKey, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeBindNoWait(destination, source, routingKey, arguments);
      }
    }

    public void ExchangeDeclare(string exchange, string type, bool durable, bool autoDelete, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeDeclare(exchange, type, durable, autoDelete, arguments);
      }
    }

    public void ExchangeDeclareNoWait(string exchange, string type, bool durable, bool autoDelete, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeDeclareNoWait(exchange, type, durable, autoDelete, arguments);
      }
    }

    public void ExchangeDeclarePassive(string exchange)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeDeclarePassive(exchange);
      }
    }

    public void ExchangeDelete(string exchange, bool ifUnused)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeDelete(exchange, ifUnused);
      }
    }

    public void ExchangeDeleteNoWait(string exchange, bool ifUnused)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeDeleteNoWait(exchange, ifUnused);
      }
    }

    public void ExchangeUnbind(string destination, string source, string routingKey, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeUnbind(destination, source, routingKey, arguments);
      }
    }

    public void ExchangeUnbindNoWait(string destination, string source, string routingKey, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.ExchangeUnbindNoWait(destination, source, routingKey, arguments);
      }
    }

    public void QueueBind(string queue, string exchange, string routingKey, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.QueueBind(queue, exchange, routingKey, arguments);
      }
    }

    public void QueueBindNoWait(string queue, string exchange, string routingKey, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.QueueBindNoWait(queue, exchange, routingKey, arguments);
      }
    }

    public QueueDeclareOk QueueDeclare(string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        return _wrapped.QueueDeclare(queue, durable, exclusive, autoDelete, arguments);
      }
    }

    public void QueueDeclareNoWait(string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.QueueDeclareNoWait(queue, durable, exclusive, autoDelete, arguments);
      }
    }

    public QueueDeclareOk QueueDeclarePassive(string queue)
    {
      lock (_syncRoot)
      {
        return _wrapped.QueueDeclarePassive(queue);
      }
    }

    public uint MessageCount(string queue)
    {
      lock (_syncRoot)
      {
        return _wrapped.MessageCount(queue);
      }
    }

    public uint ConsumerCount(string queue)
    {
      lock (_syncRoot)
      {
        return _wrapped.ConsumerCount(queue);
      }
    }

    public uint QueueDelete(string queue, bool ifUnused, bool ifEmpty)
    {
      lock (_syncRoot)
      {
        return _wrapped.QueueDelete(queue, ifUnused, ifEmpty);
      }
    }

    public void QueueDeleteNoWait(string queue, bool ifUnused, bool ifEmpty)
    {
      lock (_syncRoot)
      {
        _wrapped.QueueDeleteNoWait(queue, ifUnused, ifEmpty);
      }
    }

    public uint QueuePurge(string queue)
    {
      lock (_syncRoot)
      {
        return _wrapped.QueuePurge(queue);
      }
    }

    public void QueueUnbind(string queue, string exchange, string routingKey, IDictionary<string, object> arguments)
    {
      lock (_syncRoot)
      {
        _wrapped.QueueUnbind(queue, exchange, routingKey, arguments);
      }
    }

    public void TxCommit()
    {
      lock (_syncRoot)
      {
        _wrapped.TxCommit();
      }
    }

    public void TxRollback()
    {
      lock (_syncRoot)
      {
        _wrapped.TxRollback();
      }
    }

    public void TxSelect()
    {
      lock (_syncRoot)
      {
        _wrapped.TxSelect();
      }
    }

    /// <summary>
    /// Waiting for confirms holds the lock until the wait ends, which blocks publishes from other
    /// threads through this wrapper in the meantime. With the timeout overloads, the block lasts
    /// only as long as the wrapped call takes to return.
    /// </summary>
    public bool WaitForConfirms()
    {
      lock (_syncRoot)
      {
        return _wrapped.WaitForConfirms();
      }
    }

    public bool WaitForConfirms(TimeSpan timeout)
    {
      lock (_syncRoot)
      {
        return _wrapped.WaitForConfirms(timeout);
      }
    }

    /// <summary>
    /// timedOut is assigned by the wrapped call inside the lock and passes through unchanged.
    /// </summary>
    public bool WaitForConfirms(TimeSpan timeout, out bool timedOut)
    {
      lock (_syncRoot)
      {
        return _wrapped.WaitForConfirms(timeout, out timedOut);
      }
    }

    public void WaitForConfirmsOrDie()
    {
      lock (_syncRoot)
      {
        _wrapped.WaitForConfirmsOrDie();
      }
    }

    public void WaitForConfirmsOrDie(TimeSpan timeout)
    {
      lock (_syncRoot)
      {
        _wrapped.WaitForConfirmsOrDie(timeout);
      }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Dispose waits for the lock, so it cannot start while another thread is inside a locked call
    /// on this wrapper.
    /// </summary>
    public void Dispose()
    {
      lock (_syncRoot)
      {
        _wrapped.Dispose();
      }
    }

    #endregion
  }
}
