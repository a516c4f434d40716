/*
 * Wraps an existing RabbitMQ channel so that each channel method call is timed as a MiniProfiler
 * step, while the call itself is left unchanged. The constructor records the runtime type name of
 * the wrapped model once. Every forwarding method opens a step labelled with that name plus the
 * operation name, calls the same member on the wrapped model inside a using block, and returns its
 * result. Because the step is disposed when the using block exits, timing ends whether the call
 * returns or throws, and exceptions reach the caller untouched. Properties and event accessors
 * forward without opening a step, so only method calls appear in a profile.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using StackExchange.Profiling;

namespace SelroTia.Profiling.RabbitMQ.Client
{
    /// <summary>
    /// Can wrap any IModel, including another wrapper. The label comes from the wrapped object's
    /// runtime type, so wrapping a SynchronizedModel gives steps named like
    /// "SynchronizedModel.BasicPublish".
    /// </summary>
    public class ProfiledModel : IModel
    {
        /// <summary>
        /// The model every call is delegated to. It is set once in the constructor and never
        /// replaced, and Dispose disposes it, so this wrapper takes over its lifetime.
        /// </summary>
        protected readonly IModel _wrapped;
        /// <summary>
        /// Cached type name used as the prefix of every step label. It is computed once, so each
        /// call only formats a string instead of querying the type again.
        /// </summary>
        protected readonly string _wrappedType;

        public ProfiledModel(IModel wrapped)
        {
            // Rejecting null here lets every forwarder dereference _wrapped without checks.
            // Otherwise a null would fail only at the first call, far from where the wrapper was
            // built.
            if (wrapped == null)
                throw new ArgumentNullException(nameof(wrapped));
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        #region Property Forwarders

        /// <summary>
        /// Reads and writes go straight to the wrapped model without a profiling step, so property
        /// access never shows up in timings.
        /// </summary>
        public IBasicConsumer DefaultConsumer
        {
            get => _wrapped.DefaultConsumer;
            set => _wrapped.DefaultConsumer = value;
        }

        public TimeSpan ContinuationTimeout
        {
            get => _wrapped.ContinuationTimeout;
            set => _wrapped.ContinuationTimeout = value;
        }

        /// <summary>
        /// Read-only state is fetched from the wrapped model on each access rather than cached, so
        /// it always reflects what the wrapped model reports now.
        /// </summary>
        public int ChannelNumber => _wrapped.ChannelNumber;
        public ShutdownEventArgs CloseReason => _wrapped.CloseReason;
        public bool IsClosed => _wrapped.IsClosed;
        public bool IsOpen => _wrapped.IsOpen;
        public ulong NextPublishSeqNo => _wrapped.NextPublishSeqNo;

        #endregion

        #region EventHandler Forwarders

        /// <summary>
        /// Handlers are attached to the wrapped model's own event, so this wrapper stores no
        /// delegates. As with any C# event, removal works only with the same delegate instance that
        /// was added.
        /// </summary>
        public event EventHandler<BasicAckEventArgs> BasicAcks
        {
            add => _wrapped.BasicAcks += value;
            remove => _wrapped.BasicAcks -= value;
        }

        public event EventHandler<BasicNackEventArgs> BasicNacks
        {
            add => _wrapped.BasicNacks += value;
            remove => _wrapped.BasicNacks -= value;
        }

        public event EventHandler<EventArgs> BasicRecoverOk
        {
            add => _wrapped.BasicRecoverOk += value;
            remove => _wrapped.BasicRecoverOk -= value;
        }

        public event EventHandler<BasicReturnEventArgs> BasicReturn
        {
            add => _wrapped.BasicReturn += value;
            remove => _wrapped.BasicReturn -= value;
        }

        public event EventHandler<CallbackExceptionEventArgs> CallbackException
        {
            add => _wrapped.CallbackException += value;
            remove => _wrapped.CallbackException -= value;
        }

        public event EventHandler<FlowControlEventArgs> FlowControl
        {
            add => _wrapped.FlowControl += value;
            remove => _wrapped.FlowControl -= value;
        }

        public event EventHandler<ShutdownEventArgs> ModelShutdown
        {
            add => _wrapped.ModelShutdown += value;
            remove => _wrapped.ModelShutdown -= value;
        }

        #endregion

        /// <summary>
        /// Both Abort overloads share the label "Abort", so a profile cannot tell them apart. The
        /// same holds for the two Close overloads, the three WaitForConfirms overloads and the two
        /// WaitForConfirmsOrDie overloads.
        /// </summary>
        public void Abort()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Abort"))
            {
                _wrapped.Abort();
            }
        }

        public void Abort(ushort replyCode, string replyText)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Abort"))
            {
                _wrapped.Abort(replyCode, replyText);
            }
        }

        public void BasicAck(ulong deliveryTag, bool multiple)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicAck"))
            {
                _wrapped.BasicAck(deliveryTag, multiple);
            }
        }

        public void BasicCancel(string consumerTag)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicCancel"))
            {
                _wrapped.BasicCancel(consumerTag);
            }
        }

        /// <summary>
        /// The return sits inside the using block. The consumer tag is therefore produced before
        /// the step is disposed, and the recorded time covers the whole wrapped call.
        /// </summary>
        public string BasicConsume(string queue, bool autoAck, string consumerTag, bool noLocal, bool exclusive, IDictionary<string, object> arguments, IBasicConsumer consumer)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicConsume"))
            {
                return _wrapped.BasicConsume(queue, autoAck, consumerTag, noLocal, exclusive, arguments, consumer);
            }
        }

        /// <summary>
        /// The result is passed back exactly as the wrapped model returns it, whether or not the
        /// queue had a message to deliver.
        /// </summary>
        public BasicGetResult BasicGet(string queue, bool autoAck)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicGet"))
            {
                return _wrapped.BasicGet(queue, autoAck);
            }
        }

        public void BasicNack(ulong deliveryTag, bool multiple, bool requeue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicNack"))
            {
                _wrapped.BasicNack(deliveryTag, multiple, requeue);
            }
        }

        /// <summary>
        /// The properties and body array are handed on as the same references. The step covers only
        /// the time until the wrapped publish call returns.
        /// </summary>
        public void BasicPublish(string exchange, string routingKey, bool mandatory, IBasicProperties basicProperties, byte[] body)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicPublish"))
            {
                _wrapped.BasicPublish(exchange, routingKey, mandatory, basicProperties, body);
            }
        }

        public void BasicQos(uint prefetchSize, ushort prefetchCount, bool global)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicQos"))
            {
                _wrapped.BasicQos(prefetchSize, prefetchCount, global);
            }
        }

        public void BasicRecover(bool requeue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicRecover"))
            {
                _wrapped.BasicRecover(requeue);
            }
        }

        /// <summary>
        /// Profiled like BasicRecover but under its own label, so the two recover paths appear as
        /// separate entries.
        /// </summary>
        public void BasicRecoverAsync(bool requeue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicRecoverAsync"))
            {
                _wrapped.BasicRecoverAsync(requeue);
            }
        }

        public void BasicReject(ulong deliveryTag, bool requeue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.BasicReject"))
            {
                _wrapped.BasicReject(deliveryTag, requeue);
            }
        }

        public void Close()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Close"))
            {
                _wrapped.Close();
            }
        }

        public void Close(ushort replyCode, string replyText)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Close"))
            {
                _wrapped.Close(replyCode, replyText);
            }
        }

        public void ConfirmSelect()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ConfirmSelect"))
            {
                _wrapped.ConfirmSelect();
            }
        }

        /// <summary>
        /// Only the creation of the batch object is timed. Later calls on the returned batch go to
        /// it directly and are not profiled by this wrapper.
        /// </summary>
        public IBasicPublishBatch CreateBasicPublishBatch()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.CreateBasicPublishBatch"))
            {
                return _wrapped.CreateBasicPublishBatch();
            }
        }

        /// <summary>
        /// A publish path that builds its properties through this wrapper records two separate
        /// steps: this one and BasicPublish.
        /// </summary>
        public IBasicProperties CreateBasicProperties()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.CreateBasicProperties"))
            {
                return _wrapped.CreateBasicProperties();
            }
        }

        public void ExchangeBind(string destination, string source, string routingKey, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeBind"))
            {
                _wrapped.ExchangeBind(destination, source, routingKey, arguments);
            }
        }

        /// <summary>
        /// NoWait variants get their own labels. Timings of the waiting and non-waiting forms of
        /// each bind, declare, unbind and delete therefore stay separate.
        /// </summary>
        public void ExchangeBindNoWait(string destination, string source, string routingKey, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeBindNoWait"))
            {
                _wrapped.ExchangeBindNoWait(destination, source, routingKey, arguments);
            }
        }

        public void ExchangeDeclare(string exchange, string type, bool durable, bool autoDelete, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeDeclare"))
            {
                _wrapped.ExchangeDeclare(exchange, type, durable, autoDelete, arguments);
            }
        }

        public void ExchangeDeclareNoWait(string exchange, string type, bool durable, bool autoDelete, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeDeclareNoWait"))
            {
                _wrapped.ExchangeDeclareNoWait(exchange, type, durable, autoDelete, arguments);
            }
        }

        public void ExchangeDeclarePassive(string exchange)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeDeclarePassive"))
            {
                _wrapped.ExchangeDeclarePassive(exchange);
            }
        }

        public void ExchangeDelete(string exchange, bool ifUnused)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeDelete"))
            {
                _wrapped.ExchangeDelete(exchange, ifUnused);
            }
        }

        public void ExchangeDeleteNoWait(string exchange, bool ifUnused)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeDeleteNoWait"))
            {
                _wrapped.ExchangeDeleteNoWait(exchange, ifUnused);
            }
        }

        public void ExchangeUnbind(string destination, string source, string routingKey, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeUnbind"))
            {
                _wrapped.ExchangeUnbind(destination, source, routingKey, arguments);
            }
        }

        public void ExchangeUnbindNoWait(string destination, string source, string routingKey, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ExchangeUnbindNoWait"))
            {
                _wrapped.ExchangeUnbindNoWait(destination, source, routingKey, arguments);
            }
        }

        public void QueueBind(string queue, string exchange, string routingKey, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueBind"))
            {
                _wrapped.QueueBind(queue, exchange, routingKey, arguments);
            }
        }

        public void QueueBindNoWait(string queue, string exchange, string routingKey, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueBindNoWait"))
            {
                _wrapped.QueueBindNoWait(queue, exchange, routingKey, arguments);
            }
        }

        public QueueDeclareOk QueueDeclare(string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueDeclare"))
            {
                return _wrapped.QueueDeclare(queue, durable, exclusive, autoDelete, arguments);
            }
        }

        public void QueueDeclareNoWait(string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueDeclareNoWait"))
            {
                _wrapped.QueueDeclareNoWait(queue, durable, exclusive, autoDelete, arguments);
            }
        }

        public QueueDeclareOk QueueDeclarePassive(string queue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueDeclarePassive"))
            {
                return _wrapped.QueueDeclarePassive(queue);
            }
        }

        /// <summary>
        /// The count is returned from inside the step, so the recorded time includes whatever work
        /// the wrapped model does to obtain it.
        /// </summary>
        public uint MessageCount(string queue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.MessageCount"))
            {
                return _wrapped.MessageCount(queue);
            }
        }

        public uint ConsumerCount(string queue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.ConsumerCount"))
            {
                return _wrapped.ConsumerCount(queue);
            }
        }

        public uint QueueDelete(string queue, bool ifUnused, bool ifEmpty)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueDelete"))
            {
                return _wrapped.QueueDelete(queue, ifUnused, ifEmpty);
            }
        }

        public void QueueDeleteNoWait(string queue, bool ifUnused, bool ifEmpty)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueDeleteNoWait"))
            {
                _wrapped.QueueDeleteNoWait(queue, ifUnused, ifEmpty);
            }
        }

        public uint QueuePurge(string queue)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueuePurge"))
            {
                return _wrapped.QueuePurge(queue);
            }
        }

        public void QueueUnbind(string queue, string exchange, string routingKey, IDictionary<string, object> arguments)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.QueueUnbind"))
            {
                _wrapped.QueueUnbind(queue, exchange, routingKey, arguments);
            }
        }

        /// <summary>
        /// Each transaction command is its own step. The profile does not group the steps of one
        /// transaction together.
        /// </summary>
        public void TxCommit()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.TxCommit"))
            {
                _wrapped.TxCommit();
            }
        }

        public void TxRollback()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.TxRollback"))
            {
                _wrapped.TxRollback();
            }
        }

        public void TxSelect()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.TxSelect"))
            {
                _wrapped.TxSelect();
            }
        }

        public bool WaitForConfirms()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.WaitForConfirms"))
            {
                return _wrapped.WaitForConfirms();
            }
        }

        public bool WaitForConfirms(TimeSpan timeout)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.WaitForConfirms"))
            {
                return _wrapped.WaitForConfirms(timeout);
            }
        }

        /// <summary>
        /// The out parameter passes straight through, so timedOut is assigned by the wrapped call
        /// before this method returns.
        /// </summary>
        public bool WaitForConfirms(TimeSpan timeout, out bool timedOut)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.WaitForConfirms"))
            {
                return _wrapped.WaitForConfirms(timeout, out timedOut);
            }
        }

        /// <summary>
        /// An exception from the wrapped call leaves the using block, which still closes the step
        /// before the exception propagates.
        /// </summary>
        public void WaitForConfirmsOrDie()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.WaitForConfirmsOrDie"))
            {
                _wrapped.WaitForConfirmsOrDie();
            }
        }

        public void WaitForConfirmsOrDie(TimeSpan timeout)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.WaitForConfirmsOrDie"))
            {
                _wrapped.WaitForConfirmsOrDie(timeout);
            }
        }

        /// <summary>
        /// Disposing the wrapper disposes the wrapped model inside a step, so shutdown time appears
        /// in the profile. Every member of this wrapper still forwards to that same disposed model
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Dispose"))
            {
                _wrapped.Dispose();
            }
        }
    }
}
