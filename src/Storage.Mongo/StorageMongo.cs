/*
 * Stores text content in a MongoDB collection, keyed by a Guid the caller supplies. Saving encodes
 * the text as UTF-8, LZ4-compresses it and inserts a document. Reading finds the first document
 * with that Guid and reverses those steps according to its CompressType. Each call fetches the
 * database and collection again from one shared client.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using MongoDB.Driver;

namespace Storage.Mongo
{
    public class StorageMongo
    {
        private readonly string _databaseName;
        private readonly MongoClient _client;
        private readonly string _filesCollectionName;
        private readonly Lz4 _lz4;

        public StorageMongo(string connectionString, string filesCollectionName)
        {
            // The database is the one named in the connection string itself.
            _databaseName = MongoUrl.Create(connectionString).DatabaseName;
            _client = new MongoClient(connectionString);
            _filesCollectionName = filesCollectionName;
            _lz4 = new Lz4();
        }

        public async Task DeleteContentAsync(Guid storageId)
        {
            // This removes at most one document, even if several share the id.
            await _client.GetDatabase(_databaseName)
                .GetCollection<MongoDocument>(_filesCollectionName)
                .DeleteOneAsync(d => d.StorageId == storageId);
        }

        public async Task SaveContentAsync(string serviceName, Guid storageId, string content, DateTime? cDateTime = default(DateTime?))
        {
            IMongoCollection<MongoDocument> collection = _client.GetDatabase(_databaseName)
                .GetCollection<MongoDocument>(_filesCollectionName);
            
            // Size records this UTF-8 length before compression; for "héllo" that is 6 bytes,
            // since é takes two.
            var decompressed = Encoding.UTF8.GetBytes(content);
            var compressedData = _lz4.Compress(decompressed);
            
            var mongoDoc = new MongoDocument
            {
                StorageId = storageId,
                ServiceName = serviceName,
                cDateTime = cDateTime ?? DateTime.UtcNow,
                Size = decompressed.Length,
                CompressType = CompressType.Lz4,
                BinaryData = compressedData
            };
            // Nothing checks for an existing document with this StorageId, so saving twice leaves
            // two documents.
            await collection.InsertOneAsync(mongoDoc);
        }

        public async Task<string> GetContentAsync(Guid storageId)
        {
            var doc = await (await _client.GetDatabase(_databaseName)
                    .GetCollection<MongoDocument>(_filesCollectionName)
                    .FindAsync(MongoDB.Driver.Builders<MongoDocument>.Filter
                        .Eq(x => x.StorageId, storageId)))
                .FirstOrDefaultAsync();
            // A missing id yields null rather than an exception.
            if (doc == null)
                return null;

            switch (doc.CompressType)
            {
                    // Uncompressed documents can still be read, although saves here always use
                    // Lz4.
                    case CompressType.None:
                        return Encoding.UTF8.GetString(doc.BinaryData);
                    case CompressType.Lz4:
                        var data = _lz4.Decompress(doc.BinaryData);
                        return Encoding.UTF8.GetString(data);
                    default:
                        throw new ArgumentException($"Compress algorithm {doc.CompressType} not supported");
            }
        }
        
        public async Task<bool> FileExists(Guid storageId)
        {
            // The full document, including BinaryData, is loaded only to test whether it exists.
            var doc = await (await _client.GetDatabase(_databaseName)
                    .GetCollection<MongoDocument>(_filesCollectionName)
                    .FindAsync(MongoDB.Driver.Builders<MongoDocument>.Filter
                        .Eq(x => x.StorageId, storageId)))
                .FirstOrDefaultAsync();
            
            return (doc != null);
        }
    }
}
