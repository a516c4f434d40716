/*
 * Exception for a document missing from a queue, derived from DocumentNotFoundException and
 * carrying the short user id as a public readonly field alongside the message.
 */
using System;
using System.Runtime.Serialization;

namespace SelroTia.Exceptions
{
    [Serializable]
    public class DocumentNotFoundInQueueException : DocumentNotFoundException
    {
        public readonly short UserId;

        /// <summary>
        /// The default message includes the id: userId 12 yields "Document not found in queue.
        /// UserID = 12".
        /// </summary>
        public DocumentNotFoundInQueueException(short userId)
            : base($"Document not found in queue. UserID = {userId}")
        {
            UserId = userId;
        }

        public DocumentNotFoundInQueueException(string message, short userId) : base(message)
        {
            UserId = userId;
        }

        public DocumentNotFoundInQueueException(string message, Exception inner, short userId) : base(message, inner)
        {
            UserId = userId;
        }

        protected DocumentNotFoundInQueueException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
