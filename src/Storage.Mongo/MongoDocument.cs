/*
 * Defines the shape of one stored content record in MongoDB, plus the compression marker that
 * tells readers how BinaryData was encoded.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Storage.Mongo
{
    class MongoDocument
    {
        public ObjectId Id { get; set; }
        
        public Guid StorageId { get; set; }
        
        public DateTime cDateTime { get; set; }
        
        /// <summary>
        /// The value is saved as the enum name, such as "Lz4", rather than as its number.
        /// </summary>
        [BsonRepresentation(MongoDB.Bson.BsonType.String)]
        public CompressType CompressType { get; set; }
        
        public string ServiceName { get; set; }
        
        public int Size { get; set; }
        
        public byte[] BinaryData { get; set; }
    }

    enum CompressType
    {
        None = 0,
        Lz4
    }
}
