/*
 * Exception for a document missing from an AsyncRequest. It carries the short user id and the
 * outer request id as public readonly fields, so handlers can read them without parsing the
 * message. Because it derives from DocumentNotFoundException, catch blocks for that base also
 * catch it.
 */
using System;
using System.Runtime.Serialization;

namespace SelroTia.Exceptions
{
    [Serializable]
    public class AsyncRequestNotFoundException : DocumentNotFoundException
    {
        public readonly short UserId;
        public readonly string OuterRequestId;

        /// <summary>
        /// The default message embeds both values: userId 7 and outerRequestId "abc" give "Document
        /// not found in AsyncRequest. UserID = 7, OuterRequestId = abc". A null outerRequestId
        /// interpolates as empty text.
        /// </summary>
        public AsyncRequestNotFoundException(short userId, string outerRequestId)
            : base($"Document not found in AsyncRequest. UserID = {userId}, {nameof(OuterRequestId)} = {outerRequestId}")
        {
            UserId = userId;
            OuterRequestId = outerRequestId;
        }

        public AsyncRequestNotFoundException(string message, short userId, string outerRequestId) : base(message)
        {
            UserId = userId;
            OuterRequestId = outerRequestId;
        }

        public AsyncRequestNotFoundException(string message, Exception inner, short userId, string outerRequestId) : base(message, inner)
        {
            UserId = userId;
            OuterRequestId = outerRequestId;
        }

        protected AsyncRequestNotFoundException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
