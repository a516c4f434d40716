/*
 * Base exception for a document that cannot be found, with the standard exception constructors
 * (including the protected serialization one) that the queue and async-request variants chain to.
 */
using System;
using System.Runtime.Serialization;

namespace SelroTia.Exceptions
{
    [Serializable]
    public class DocumentNotFoundException : Exception
    {
        public DocumentNotFoundException()
        {
        }

        public DocumentNotFoundException(string message) : base(message)
        {
        }

        public DocumentNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DocumentNotFoundException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
