// Stand-in MongoDB server for tests and local runs (no MongoDB server can be installed here).
// In-memory and small: it speaks the wire protocol (OP_QUERY handshake, OP_MSG) and answers the
// commands MongoDB.Driver sends for StorageMongo's calls: isMaster/hello, insert (documents with
// their _id), find (plain equality filters) and delete.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    public static class Program
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private const int MaxBsonObjectSize = 16 * 1024 * 1024;
        private const int MaxMessageSize = 48000000;

        /// <summary>
        /// All data lives only in this process's memory and is lost when it exits, unlike a real
        /// MongoDB server, which keeps it on disk.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<BsonDocument>> Collections = new();
        private static int _lastConnectionId;
        private static int _lastRequestId;

        public static async Task Main(string[] args)
        {
            // Keep binary subtypes 3 and 4 exactly as the client sent them (no Guid re-encoding).
#pragma warning disable CS0618
            BsonDefaults.GuidRepresentationMode = GuidRepresentationMode.V3;
#pragma warning restore CS0618
            int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"MongoServer listening on 127.0.0.1:{port}");
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private static async Task ServeAsync(TcpClient client)
        {
            int connectionId = Interlocked.Increment(ref _lastConnectionId);
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                var header = new byte[16];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                        int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                        int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                        if (length < 16 || length > MaxMessageSize)
                        {
                            return;
                        }
                        var body = new byte[length - 16];
                        await stream.ReadExactlyAsync(body);
                        byte[] reply = opCode switch
                        {
                            OpMsg => HandleMsg(body, requestId, connectionId),
                            OpQuery => HandleQuery(body, requestId, connectionId),
                            _ => throw new InvalidDataException($"unsupported opCode {opCode}")
                        };
                        if (reply != null)
                        {
                            await stream.WriteAsync(reply);
                        }
                    }
                }
                catch (Exception e) when (e is EndOfStreamException || e is IOException || e is InvalidDataException)
                {
                    // Client closed the connection or sent something this server does not speak.
                }
            }
        }

        // OP_MSG: uint32 flagBits, sections (kind 0: body document; kind 1: int32 size, cstring
        // identifier, documents), optional CRC-32C when checksumPresent (bit 0) is set.
        private static byte[] HandleMsg(byte[] body, int requestId, int connectionId)
        {
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
            // Only the checksum's four bytes are skipped; unlike a real server, this one never
            // checks the CRC-32C itself.
            int end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
            int pos = 4;
            BsonDocument command = null;
            var sequences = new List<(string Name, BsonArray Documents)>();
            while (pos < end)
            {
                byte kind = body[pos++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref pos);
                }
                else if (kind == 1)
                {
                    int sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                    pos += 4;
                    string name = ReadCString(body, ref pos);
                    var documents = new BsonArray();
                    while (pos < sectionEnd)
                    {
                        documents.Add(ReadDocument(body, ref pos));
                    }
                    sequences.Add((name, documents));
                }
                else
                {
                    throw new InvalidDataException($"unsupported OP_MSG section kind {kind}");
                }
            }
            if (command == null)
            {
                throw new InvalidDataException("OP_MSG without a body section");
            }
            foreach (var (name, documents) in sequences)
            {
                command[name] = documents;
            }
            BsonDocument result = Execute(command, command.GetValue("$db", "admin").AsString, connectionId);
            if ((flags & 2) != 0)
            {
                return null;
            }
            var payload = new MemoryStream();
            payload.Write(new byte[5]);
            payload.Write(result.ToBson());
            return Frame(payload.ToArray(), requestId, OpMsg);
        }

        // OP_QUERY (used by the driver only for the first handshake): int32 flags,
        // cstring fullCollectionName, int32 numberToSkip, int32 numberToReturn, document query.
        // Answered with OP_REPLY: int32 responseFlags, int64 cursorID, int32 startingFrom,
        // int32 numberReturned, documents.
        private static byte[] HandleQuery(byte[] body, int requestId, int connectionId)
        {
            int pos = 4;
            string fullName = ReadCString(body, ref pos);
            pos += 8;
            BsonDocument query = ReadDocument(body, ref pos);
            if (query.Contains("$query"))
            {
                query = query["$query"].AsBsonDocument;
            }
            BsonDocument result = fullName.EndsWith(".$cmd")
                ? Execute(query, fullName.Substring(0, fullName.Length - 5), connectionId)
                : Error("OP_QUERY is only supported for commands", 352, "UnsupportedOpQueryCommand");
            var payload = new MemoryStream();
            payload.Write(new byte[16]);
            payload.Write(BitConverter.GetBytes(1));
            payload.Write(result.ToBson());
            return Frame(payload.ToArray(), requestId, OpReply);
        }

        private static BsonDocument Execute(BsonDocument command, string db, int connectionId)
        {
            string name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
            try
            {
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster":
                        return Hello(connectionId);
                    case "insert":
                        return Insert(command, db);
                    case "find":
                        return Find(command, db);
                    case "delete":
                        return Delete(command, db);
                    default:
                        return Error($"no such command: '{name}'", 59, "CommandNotFound");
                }
            }
            catch (Exception e) when (e is InvalidCastException || e is KeyNotFoundException)
            {
                return Error($"{name}: {e.Message}", 2, "BadValue");
            }
        }

        private static BsonDocument Hello(int connectionId)
        {
            // Always reports a writable standalone primary that supports sessions, so the driver
            // adds session fields to its commands; unlike a real server, Execute ignores those
            // fields and keeps no session state.
            return new BsonDocument
            {
                { "helloOk", true },
                { "ismaster", true },
                { "isWritablePrimary", true },
                { "maxBsonObjectSize", MaxBsonObjectSize },
                { "maxMessageSizeBytes", MaxMessageSize },
                { "maxWriteBatchSize", 100000 },
                { "localTime", DateTime.UtcNow },
                { "logicalSessionTimeoutMinutes", 30 },
                { "connectionId", connectionId },
                { "minWireVersion", 0 },
                { "maxWireVersion", 21 },
                { "readOnly", false },
                { "ok", 1.0 }
            };
        }

        /// <summary>
        /// Unlike a real server, documents are appended just as they arrive: no _id is added when
        /// one is missing, and a repeated _id is stored a second time instead of failing with a
        /// duplicate-key error.
        /// </summary>
        private static BsonDocument Insert(BsonDocument command, string db)
        {
            List<BsonDocument> documents = GetCollection(db, command["insert"].AsString);
            BsonArray added = command["documents"].AsBsonArray;
            lock (documents)
            {
                foreach (BsonValue value in added)
                {
                    documents.Add(value.AsBsonDocument);
                }
            }
            return new BsonDocument { { "n", added.Count }, { "ok", 1.0 } };
        }

        /// <summary>
        /// Unlike a real server, this ignores sort, projection, skip and batchSize, and the first
        /// batch holds every match instead of a bounded number of documents.
        /// </summary>
        private static BsonDocument Find(BsonDocument command, string db)
        {
            string collection = command["find"].AsString;
            BsonDocument filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            long limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
            List<BsonDocument> documents = GetCollection(db, collection);
            var batch = new BsonArray();
            lock (documents)
            {
                // Everything goes into the first batch (cursor id 0), so no getMore is ever needed.
                batch.AddRange(documents.Where(d => Matches(d, filter)).Take(limit > 0 ? (int)limit : int.MaxValue));
            }
            var cursor = new BsonDocument
            {
                { "firstBatch", batch },
                { "id", 0L },
                { "ns", $"{db}.{collection}" }
            };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
        }

        private static BsonDocument Delete(BsonDocument command, string db)
        {
            List<BsonDocument> documents = GetCollection(db, command["delete"].AsString);
            int deleted = 0;
            lock (documents)
            {
                foreach (BsonValue value in command["deletes"].AsBsonArray)
                {
                    BsonDocument filter = value["q"].AsBsonDocument;
                    if (value.AsBsonDocument.GetValue("limit", 0).ToInt32() == 1)
                    {
                        int index = documents.FindIndex(d => Matches(d, filter));
                        if (index >= 0)
                        {
                            documents.RemoveAt(index);
                            deleted++;
                        }
                    }
                    else
                    {
                        deleted += documents.RemoveAll(d => Matches(d, filter));
                    }
                }
            }
            return new BsonDocument { { "n", deleted }, { "ok", 1.0 } };
        }

        // A filter is a conjunction of top-level fields, each compared with a value.
        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (BsonElement condition in filter)
            {
                if (!document.TryGetValue(condition.Name, out BsonValue actual) || !SameValue(actual, condition.Value))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool SameValue(BsonValue a, BsonValue b)
        {
            return a.Equals(b) || (a.IsNumeric && b.IsNumeric && a.CompareTo(b) == 0);
        }

        private static List<BsonDocument> GetCollection(string db, string collection)
        {
            return Collections.GetOrAdd($"{db}.{collection}", _ => new List<BsonDocument>());
        }

        private static BsonDocument Error(string message, int code, string codeName)
        {
            return new BsonDocument
            {
                { "ok", 0.0 },
                { "errmsg", message },
                { "code", code },
                { "codeName", codeName }
            };
        }

        private static BsonDocument ReadDocument(byte[] buffer, ref int pos)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(pos));
            BsonDocument document = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(buffer, pos, length));
            pos += length;
            return document;
        }

        private static string ReadCString(byte[] buffer, ref int pos)
        {
            int end = Array.IndexOf(buffer, (byte)0, pos);
            string value = Encoding.UTF8.GetString(buffer, pos, end - pos);
            pos = end + 1;
            return value;
        }

        // Standard header: int32 messageLength, requestID, responseTo, opCode.
        private static byte[] Frame(byte[] payload, int responseTo, int opCode)
        {
            var message = new byte[16 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _lastRequestId));
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
            payload.CopyTo(message, 16);
            return message;
        }
    }
}
