/*
 * Signals that a document is missing from a given storage and carries the user and storage IDs as
 * public read-only fields. Each of the three message constructors sets both fields. The
 * serialization constructor only forwards to the base, so it does not restore UserId or StorageId.
 */
using System;
using System.Runtime.Serialization;

namespace SelroTia.Exceptions
{
    [Serializable]
    public class DocumentNotFoundInStorageException : DocumentNotFoundException
    {
        public readonly short UserId;
        public readonly Guid StorageId;

        /// <summary>
        /// The message embeds both IDs, e.g. user 5 yields "UserID = 5" followed by the storage
        /// GUID.
        /// </summary>
        public DocumentNotFoundInStorageException(short userId, Guid storageId)
			: base($"Document not found in storage. UserID = {userId}, StorageID = {storageId}")
        {
            UserId = userId;
            StorageId = storageId;
        }

        public DocumentNotFoundInStorageException(string message, short userId, Guid storageId)
            : base(message)
        {
            UserId = userId;
            StorageId = storageId;
        }

        public DocumentNotFoundInStorageException(string message, Exception inner, short userId, Guid storageId)
            : base(message, inner)
        {
            UserId = userId;
            StorageId = storageId;
        }

        protected DocumentNotFoundInStorageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
