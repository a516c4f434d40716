using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using static SelroTia.Tests.GatewayTests;
using static SelroTia.Tests.StandardInOutTests;

namespace SelroTia.Tests
{
    /// <summary>
    /// The ODOPM change feed (ODOPM_In_001 -> ODOPM_Out_001) and the pollers feeding S_014_001_03 and S_017_001_01
    /// </summary>
    public class FeedTests
    {
        private const string OdopmConfirmation = "http://bus.gateway.example/000/Confirmation/v1.0";

        /// <summary>
        /// getData and confirm on a Standard-Out service as many times as the poll brought documents
        /// </summary>
        private static async Task<XDocument[]> PullAndConfirm(string service, int count)
        {
            var documents = new XDocument[count];
            for (var i = 0; i < count; i++)
            {
                documents[i] = await WaitForData(service, "getData", GetData);
                var confirmed = await Post(service, "confirm", Envelope("consumer", "consumer", Confirm(Value(documents[i], "requestID"))));
                Assert.Equal("000", Value(confirmed, "resultCode"));
            }
            return documents;
        }

        [Fact]
        public async Task OdopmChangeIsPulledAndConfirmed()
        {
            var change = @"<c:ChangeElement xmlns:c=""http://changes.example/receive_changes"">"
                + @"<c:in>&lt;package id=""P-42""&gt;&lt;item&gt;value&lt;/item&gt;&lt;/package&gt;</c:in><c:intype>U</c:intype></c:ChangeElement>";
            var received = await Post("ODOPM_In_001", "receive_change", Envelope("producer", "producer", change));
            Assert.Equal("OK:P-42", Value(received, "out"));

            var data = await WaitForData("ODOPM_Out_001", "getData", $@"<c:RequestDocument xmlns:c=""{OdopmConfirmation}""/>");
            Assert.Equal("1", Value(data, "catalog"));
            Assert.Equal("P-42", data.Descendants().Single(e => e.Name.LocalName == "package").Attribute("id")?.Value);

            var confirm = $@"<c:systemEventNotification xmlns:c=""{OdopmConfirmation}""><c:requestID>{Value(data, "requestID")}</c:requestID></c:systemEventNotification>";
            Assert.Equal("000", Value(await Post("ODOPM_Out_001", "confirm", Envelope("consumer", "consumer", confirm)), "resultCode"));
        }

        [Fact]
        public async Task DazuDocumentsReachS_014_001_04()
        {
            var started = await Post("S_014_001_03_Adapt", null, Envelope("producer", "producer", "<a/>"));
            Assert.Equal("000", Value(started, "resultCode"));

            var documents = await PullAndConfirm("S_014_001_04", 2);
            Assert.Equal(new[] { "02/04/02510-2103625", "77:07:0009003:56" }, documents
                .Select(d => Value(d, "UNUMBER") ?? d.Descendants().Single(e => e.Name.LocalName == "Cadastr").Attribute("CadastralNumber")?.Value)
                .OrderBy(n => n));
        }

        [Fact]
        public async Task PaidWorkTitulsReachS_017_001_02()
        {
            var started = await Post("S_017_001_01_Adapt?date=2019-02-01", null, Envelope("producer", "producer", "<a/>"));
            Assert.Equal("Document count = 2", Value(started, "resultDescription"));

            var documents = await PullAndConfirm("S_017_001_02", 2);
            Assert.Equal(new[] { "700201", "701907" }, documents.Select(d => Value(d, "NUMBER_TIT")).OrderBy(n => n));
            Assert.All(documents, d => Assert.Null(Value(d, "documentID")));
        }
    }
}
