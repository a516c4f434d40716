/*
 * Tests the shared libraries directly, without the gateway: SOAP and Basic-header parsing, XSD
 * validation, LZ4 round trips, MongoDB content storage, and the PostgreSQL data layer's service
 * lookup, login check and document queue. The storage and database tests need the hosts from Hosts
 * to be running; the rest run in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Common;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using Npgsql;
using Storage.Mongo;
using Xunit;

namespace SelroTia.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Carries credentials user/pass and a one-element body in namespace urn:a, which the
        /// assertions below expect back.
        /// </summary>
        private const string Envelope = @"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""
 xmlns:o=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"">
<s:Header><o:Security><o:UsernameToken><o:Username>user</o:Username><o:Password>pass</o:Password></o:UsernameToken></o:Security></s:Header>
<s:Body><a xmlns=""urn:a"">1</a></s:Body></s:Envelope>";

        [Fact]
        public void SoapEnvelopeGivesItsCredentialsAndBody()
        {
            Soap.CheckIsSoap(Envelope);
            Assert.Equal(("user", "pass"), Soap.ExtractUserNameAndPassword(Envelope));
            // ExtractBody returns the inner XML of Body, and the namespace declaration stays on
            // the element.
            Assert.Equal(@"<a xmlns=""urn:a"">1</a>", Soap.ExtractBody(Envelope));
            Assert.Throws<ArgumentException>(() => Soap.CheckIsSoap("<a/>"));
            // An envelope with no Body gives null rather than an exception.
            Assert.Null(Soap.ExtractBody(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""/>"));
        }

        [Fact]
        public void BasicAuthorizationHeaderGivesUserAndPassword()
        {
            // The password keeps its colon, so the decoded header is split at the first colon
            // only.
            Assert.Equal(("user", "pa:ss"), Http.ExtractUserNameAndPassword(Http.GetAuthorizationHeader("user", "pa:ss")));
            // A decoded value with no colon, or a scheme other than Basic, yields an empty pair
            // instead of throwing.
            Assert.Equal(("", ""), Http.ExtractUserNameAndPassword("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("nocolon"))));
            Assert.Equal(("", ""), Http.ExtractUserNameAndPassword("Bearer abc"));
        }

        /// <summary>
        /// Answers every URI with the same schema, which declares element a in urn:a as xs:int.
        /// Validation therefore needs no files and no network.
        /// </summary>
        private class SchemaResolver : XmlUrlResolver
        {
            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn) =>
                new MemoryStream(Encoding.UTF8.GetBytes(@"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema""
 targetNamespace=""urn:a"" elementFormDefault=""qualified""><xs:element name=""a"" type=""xs:int""/></xs:schema>"));
        }

        [Fact]
        public void XsdValidationRejectsAnInvalidDocument()
        {
            Xsd.ValidateXsdSchemas(@"<a xmlns=""urn:a"">1</a>", new[] { "urn:a" }, new SchemaResolver());
            Assert.Throws<XmlSchemaValidationException>(() =>
                Xsd.ValidateXsdSchemas(@"<a xmlns=""urn:a"">x</a>", new[] { "urn:a" }, new SchemaResolver()));
            // The element is in urn:b, which no loaded schema covers. With Warning passed as the
            // severity, the call is expected to throw even in that case.
            Assert.Throws<XmlSchemaValidationException>(() =>
                Xsd.ValidateXsdSchemas(@"<b xmlns=""urn:b""/>", new[] { "urn:a" }, new SchemaResolver(), XmlSeverityType.Warning));
        }

        [Fact]
        public void Lz4CompressedDataDecompressesWhole()
        {
            // Each letter is ((i % 7) * i) % 26 past 'a'; for example, i = 3 gives 9, which is
            // 'j'. All characters are ASCII, so 200000 characters make 200000 bytes, and the
            // repeating pattern must shrink when compressed.
            var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 200000).Select(i => (char)('a' + i % 7 * i % 26))));
            var lz4 = new Lz4();
            var compressed = lz4.Compress(data);
            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, lz4.Decompress(compressed));
        }

        [Fact]
        public async System.Threading.Tasks.Task StoredContentIsReadBackUntilDeleted()
        {
            var storage = new StorageMongo(Hosts.Mongo, "files");
            var id = Guid.NewGuid();
            // The Cyrillic tag and the 100000-character payload check that multibyte and large
            // content both come back unchanged.
            var content = "<документ>" + new string('x', 100000) + "</документ>";
            await storage.SaveContentAsync("S_001_007_01", id, content);
            Assert.Equal(content, await storage.GetContentAsync(id));
            Assert.True(await storage.FileExists(id));
            await storage.DeleteContentAsync(id);
            Assert.False(await storage.FileExists(id));
            // After deletion both the existence check and the read report absence, the read by
            // returning null.
            Assert.Null(await storage.GetContentAsync(id));
        }

        /// <summary>
        /// Runs any statement that returns a single scalar and converts the result to short, so it
        /// serves both SELECT and INSERT ... RETURNING. Convert.ToInt16 throws OverflowException
        /// for values above 32767.
        /// </summary>
        private static short Insert(NpgsqlConnection connection, string sql)
        {
            using (var command = new NpgsqlCommand(sql, connection))
                return Convert.ToInt16(command.ExecuteScalar());
        }

        [Fact]
        public void QueuedDocumentIsPeekedUntilConfirmedOnce()
        {
            // A fresh code on each run keeps the inserted service and login from clashing with
            // rows left by earlier runs.
            var code = "Q" + Guid.NewGuid().ToString("N");
            short outId, userId;
            using (var connection = new NpgsqlConnection(Hosts.PostgreSql))
            {
                connection.Open();
                // the seed keeps no password as its bare MD5
                Assert.Equal(0, Insert(connection, "SELECT COUNT(*) FROM Users WHERE lower(PasswordHash) IN (md5('producer'), md5('consumer'))"));
                // One more than the largest SystemID in Users gives a system that no other user
                // has, so the queue row below belongs to this test alone.
                var system = Insert(connection, "SELECT COALESCE(MAX(SystemID), 0) + 1 FROM Users");
                outId = Insert(connection, $"INSERT INTO Service(Code) VALUES ('{code}') RETURNING ID");
                // The password is stored as a bcrypt hash of its MD5. That is why the data layer
                // is given Hasher.GetMD5 of the password rather than the password itself.
                userId = Insert(connection, $"INSERT INTO Users(Name, Login, PasswordHash, SystemID) VALUES ('c', '{code}', crypt(md5('секрет'), gen_salt('bf')), {system}) RETURNING ID");
                Insert(connection, $"INSERT INTO Service_User(ServiceID, UserID) VALUES ({outId}, {userId}) RETURNING 0");
                Insert(connection, $"INSERT INTO Queue(ServiceID, SystemID) VALUES ({outId}, {system}) RETURNING ID");
            }

            var dal = new DalPostgreSQL(Hosts.PostgreSql);
            // The code was stored with an upper-case Q. Finding it by the lowered code shows that
            // the lookup ignores case.
            Assert.Equal(outId, dal.GetServiceIdByCode(code.ToLower()));
            Assert.Equal(userId, dal.AuthorizeByLoginAndPasswordHash(outId, code, Hasher.GetMD5("секрет")).ID);
            Assert.Null(dal.AuthorizeByLoginAndPasswordHash(outId, code, Hasher.GetMD5("wrong")));

            var confirmUid = Guid.NewGuid().ToString();
            var documentId = dal.AddDocument(confirmUid, new Document { ServiceID = outId, OuterDocumentID = "1", StorageId = Guid.NewGuid() });
            // Adding a document does not queue it; only EnqueueDocument makes it visible to
            // PeekDocument.
            Assert.Null(dal.PeekDocument(userId, outId));
            dal.EnqueueDocument(documentId, outId, userId);

            // Peeking twice returns the same document, so a peek does not remove it from the
            // queue.
            Assert.Equal(documentId, dal.PeekDocument(userId, outId).ID);
            Assert.Equal(documentId, dal.PeekDocument(userId, outId).ID);
            // A confirmation that is not the document's ConfirmUID, here not even a GUID, dequeues
            // nothing and leaves the entry in place.
            Assert.Null(dal.DequeueDocument(userId, outId, "not a guid"));
            Assert.Equal(documentId, dal.DequeueDocument(userId, outId, confirmUid));
            // Once confirmed, the entry is gone: a second dequeue with the same UID and a later
            // peek both give null.
            Assert.Null(dal.DequeueDocument(userId, outId, confirmUid));
            Assert.Null(dal.PeekDocument(userId, outId));
        }

        [Fact]
        public void UnknownServiceCodeIsNotFound()
        {
            // An unknown code throws rather than returning a default id.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() =>
                new DalPostgreSQL(Hosts.PostgreSql).GetServiceIdByCode("no such service"));
        }
    }
}
