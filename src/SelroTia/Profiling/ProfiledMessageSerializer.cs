/*
 * Wraps an IMessageSerializer from RawRabbit and times each serialize and deserialize call as a
 * MiniProfiler step named after the inner runtime class. The calls are synchronous, so each step
 * closes as soon as the inner method returns or throws.
 */
using System;
using RabbitMQ.Client.Events;
using RawRabbit.Serialization;
using StackExchange.Profiling;

namespace SelroTia.Profiling
{
    public class ProfiledMessageSerializer : IMessageSerializer
    {
        private readonly IMessageSerializer _wrapped;
        private readonly string _wrappedType;

        public ProfiledMessageSerializer(IMessageSerializer wrapped)
        {
            if (wrapped == null)
            {
                throw new ArgumentNullException(nameof(wrapped));
            }
            _wrapped = wrapped;
            _wrappedType = wrapped.GetType().Name;
        }

        public T Deserialize<T>(byte[] bytes)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Deserialize"))
            {
                return _wrapped.Deserialize<T>(bytes);
            }
        }

        /// <summary>
        /// All three Deserialize overloads share one label, so profiler output cannot tell which
        /// overload ran. Only Serialize gets a label of its own.
        /// </summary>
        public object Deserialize(byte[] bytes, Type messageType)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Deserialize"))
            {
                return _wrapped.Deserialize(bytes, messageType);
            }
        }

        public object Deserialize(BasicDeliverEventArgs args)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Deserialize"))
            {
                return _wrapped.Deserialize(args);
            }
        }

        public byte[] Serialize<T>(T obj)
        {
            using (MiniProfiler.Current.Step($"{_wrappedType}.Serialize"))
            {
                // T is inferred from the static type of obj, so the inner generic Serialize is
                // called with the same T.
                return _wrapped.Serialize(obj);
            }
        }
    }
}
