/*
 * Publishes catalogue records through source services and reads each record's result back with
 * getDoc. It polls because sending happens after publishData has already answered. It also writes
 * async requests straight through the data layer, to check that getDoc finds only records of its
 * own service and user. Another test listens on RabbitMQ to inspect what one service sends out.
 * Every record number is a fresh GUID, so separate runs never see each other's records.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using Newtonsoft.Json.Linq;
using Npgsql;
using RabbitMQ.Client;
using Xunit;
using static SelroTia.Tests.GatewayTests;

namespace SelroTia.Tests
{
    /// <summary>
    /// publishData of catalogue records to a source service, sent to ODOPM by U_ODOPM_001 (mocked), getDoc of the result
    /// </summary>
    public class OdopmTests
    {
        /// <summary>
        /// getDoc until the result of the record is stored (005 while in progress), or the last answer after a while
        /// </summary>
        private static async Task<XDocument> WaitForDoc(string service, string docNum)
        {
            XDocument answer = null;
            // Makes up to 50 getDoc calls 200 ms apart, about ten seconds, repeating while the
            // answer is 005 or 004. The last answer is returned either way, so a timeout shows up
            // as a failed assertion on its fields.
            for (var i = 0; i < 50 && (answer == null || Value(answer, "resultCode") == "005" || Value(answer, "resultCode") == "004"); i++)
            {
                // The first call goes out at once; only retries wait.
                if (answer != null)
                    await Task.Delay(200);
                answer = await GetDoc(service, docNum);
            }
            return answer;
        }

        /// <summary>
        /// Always sent as producer, and the record is looked up by docNum alone.
        /// </summary>
        private static Task<XDocument> GetDoc(string service, string docNum) => Post(service, "getDoc", Envelope("producer", "producer",
            $@"<g:GetResponse xmlns:g=""http://bus.ugd.mos.ru/000/GetResponse/v1.0""><g:docNum>{docNum}</g:docNum></g:GetResponse>"));

        [Fact]
        public async Task PublishedRecordIsSentToOdopmAndItsResultReturned()
        {
            var docNum = "AGR-" + Guid.NewGuid().ToString("N");
            var published = await Post("U_007_301_302", "publishData", Envelope("producer", "producer",
                @"<a:agrList xmlns:a=""http://bus.ugd.mos.ru/007/AGR/v1.1""><a:agr>"
                + $"<a:DOC_NUM>{docNum}</a:DOC_NUM><a:Action>added</a:Action><a:UIDNFTN>u-1</a:UIDNFTN><a:NAME>АГР</a:NAME>"
                + "<a:ADRESS>ул. Примерная, 1</a:ADRESS><a:DOC_DATE>01.02.2026</a:DOC_DATE><a:FUNK_NAZ>жилое</a:FUNK_NAZ>"
                + "<a:AdmArea>ЦАО</a:AdmArea><a:District>Арбат</a:District></a:agr></a:agrList>"));
            Assert.Equal("000", Value(published, "resultCode"));

            var result = await WaitForDoc("U_007_301_302", docNum);
            // Status "1" with this message is what the stored result of a sent record must carry.
            Assert.Equal("1", Value(result, "status"));
            Assert.Equal("Успешно", Value(result, "message"));
        }

        /// <summary>
        /// Builds one ppt record. DOC_NUM also seeds UIDNFTN and FILE, so every record is distinct.
        /// </summary>
        private static string Ppt(string docNum) =>
            $"<p:ppt><p:DOC_NUM>{docNum}</p:DOC_NUM><p:Action>added</p:Action><p:UIDNFTN>u-{docNum}</p:UIDNFTN><p:DOC_DATE>01.02.2026</p:DOC_DATE>"
            + $"<p:NAME>ППТ</p:NAME><p:VID_DOC>постановление</p:VID_DOC><p:VID_PPT>ППТ</p:VID_PPT><p:FILE>{docNum}.pdf</p:FILE></p:ppt>";

        [Fact]
        public async Task EveryPublishedPptGetsItsOwnResult()
        {
            var first = "PPT-" + Guid.NewGuid().ToString("N");
            var second = "PPT-" + Guid.NewGuid().ToString("N");
            // Both records go out in a single publishData call, and each must then get a result
            // under its own DOC_NUM.
            var published = await Post("U_007_313_314", "publishData", Envelope("producer", "producer",
                $@"<p:pptList xmlns:p=""http://bus.ugd.mos.ru/007/PPT/v1.1"">{Ppt(first)}{Ppt(second)}</p:pptList>"));
            Assert.Equal("000", Value(published, "resultCode"));

            Assert.Equal("1", Value(await WaitForDoc("U_007_313_314", first), "status"));
            Assert.Equal("1", Value(await WaitForDoc("U_007_313_314", second), "status"));
        }
    
        /// <summary>
        /// Reads a seeded user's ID by login as a short, so that async requests can be attached to
        /// that user.
        /// </summary>
        private static short UserId(string login)
        {
            using (var connection = new NpgsqlConnection(Hosts.PostgreSql))
            using (var command = new NpgsqlCommand($"SELECT ID FROM Users WHERE Login = '{login}'", connection))
            {
                connection.Open();
                return (short)command.ExecuteScalar();
            }
        }

        [Fact]
        public async Task RecordOfAnotherServiceOrUserIsNotFound()
        {
            var dal = new DalPostgreSQL(Hosts.PostgreSql);
            // The first pair puts the record on another service. The second puts it on the queried
            // service but under consumer, while getDoc asks as producer.
            foreach (var (service, login) in new[] { ("U_007_303_304", "producer"), ("U_007_301_302", "consumer") })
            {
                var docNum = "AGR-" + Guid.NewGuid().ToString("N");
                // The record is written with an ErrorText, so a wrong match would answer with that
                // error instead of 004.
                dal.AddAsyncRequest(new AsyncRequest { ServiceId = (short)dal.GetServiceIdByCode(service), MessageID = Guid.NewGuid(),
                    UserID = UserId(login), OuterRequestID = docNum, ErrorText = "не своя ошибка" });
                // Both services answer 004 when queried directly, without polling. This shows the
                // record is invisible to other services and to other users.
                Assert.Equal("004", Value(await GetDoc("U_007_301_302", docNum), "resultCode"));
                Assert.Equal("004", Value(await GetDoc("U_007_313_314", docNum), "resultCode"));
            }
        }

        private static string Permission(string number) =>
            $"<d:Permission><d:PermissionNumber>{number}</d:PermissionNumber><d:PermissionBeginDate>2026-01-01</d:PermissionBeginDate>"
            + $"<d:PermissionEndDate>2027-01-01</d:PermissionEndDate><d:PermissionFile>{number}.pdf</d:PermissionFile><d:PermissionStatus>действует</d:PermissionStatus></d:Permission>";

        /// <summary>
        /// Single demands exactly one Item whose Comment equals the given text and returns its
        /// Value. No match, or more than one, throws.
        /// </summary>
        private static string Item(XElement catalog, string comment) =>
            catalog.Descendants("Item").Single(i => (string)i.Element("Comment") == comment).Element("Value").Value;

        [Fact]
        public async Task EveryPermissionIsSentAsItsOwnRecordWithItsFiles()
        {
            using (var connection = new ConnectionFactory { HostName = Hosts.RabbitMq }.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // QueueDeclare with no arguments creates a server-named queue for this connection.
                // Binding it with "#" before publishing catches every message sent to the outbound
                // exchange.
                var queue = channel.QueueDeclare().QueueName;
                channel.QueueBind(queue, "U_003_322_323.outbound", "#");
                var published = await Post("U_003_322_323", "publishData", Envelope("producer", "producer",
                    @"<w:infoWrapperIn xmlns:w=""http://bus.registry.example/003/U_003_322_IN/v1.1"" xmlns:d=""http://bus.registry.example/003/U_003_322_323/v1.1"">"
                    + $"<w:documentID>DOC-{Guid.NewGuid():N}</w:documentID><w:delete>0</w:delete><w:documentNumber>1</w:documentNumber><w:document>"
                    + "<d:ID>1</d:ID><d:ObjectName>Дом</d:ObjectName><d:ObjectAddress>ул. Примерная, 1</d:ObjectAddress><d:Coordinates>1 1</d:Coordinates>"
                    + "<d:AreaCoordinates>1 1</d:AreaCoordinates>" + Permission("RS-1") + Permission("RS-2")
                    + "<d:AdmArea>ЦАО</d:AdmArea><d:District>Арбат</d:District><d:ConstructionWorkType>строительство</d:ConstructionWorkType>"
                    + "<d:MainFunctional>жилое</d:MainFunctional><d:SourceOfFinance>частное</d:SourceOfFinance><d:ObjectStatus>строится</d:ObjectStatus>"
                    + "<d:EntryState>действует</d:EntryState></w:document></w:infoWrapperIn>"));
                Assert.Equal("000", Value(published, "resultCode"));

                BasicGetResult sent = null;
                // BasicGet with autoAck true takes one message or returns null. It is tried up to
                // 50 times, 200 ms apart.
                for (var i = 0; i < 50 && (sent = channel.BasicGet(queue, true)) == null; i++)
                    await Task.Delay(200);
                // The message is JSON whose Content field holds the transformed XML as a string.
                var transform = XDocument.Parse((string)JObject.Parse(Encoding.UTF8.GetString(sent.Body))["Content"]);
                // Catalogs are grouped by CatalogId. The lookup gives an empty sequence for an
                // absent id, so a missing catalog fails the comparison instead of throwing.
                var catalogs = transform.Descendants("Catalog").ToLookup(c => (string)c.Element("CatalogId"));
                // ID_Permission and ID_PermissionFile of the seed's U_003_322_323Config
                Assert.Equal(new[] { "RS-1", "RS-2" }, catalogs["3222"].Select(c => Item(c, "system_object_id")));
                // Each permission produces its own catalog in both groups, in the order the
                // permissions were published.
                Assert.Equal(new[] { "RS-1", "RS-2" }, catalogs["3223"].Select(c => Item(c, "system_global_object_id")));
            }
        }
    }
}
