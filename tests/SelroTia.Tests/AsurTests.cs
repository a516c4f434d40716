using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using Xunit;
using static SelroTia.Tests.GatewayTests;

namespace SelroTia.Tests
{
    /// <summary>
    /// U_EGRUL_363 requests answered by the provider's callbacks to ASUR_In_001 (ASUR v5), and the documents
    /// S_002_001_03 serves to ASUR v3
    /// </summary>
    public class AsurTests
    {
        private const string Egrul = "http://bus.docs.example/U_EGRUL_363/v1.0";
        private const string Coordinate = "http://asguf.mos.ru/rkis_gu/coordinate/v5/";
        private const string V3 = "http://asur.mos.ru/isur/documents/v3";
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Hosts.Gateway) };

        private static async Task<(string RequestId, AsyncRequest Task)> RequestEgrul()
        {
            var answer = await Post("U_EGRUL_363", "requestDocAsync", Envelope("consumer", "consumer",
                $@"<e:requestDoc xmlns:e=""{Egrul}""><e:ogrn>1027700132195</e:ogrn></e:requestDoc>"));
            Assert.Equal("000", Value(answer, "resultCode"));
            var requestId = Value(answer, "requestID");
            // what the provider gets in the task ASUR_In_001 sends
            return (requestId, new DalPostgreSQL(Hosts.PostgreSql).GetAsyncRequest(null, null, requestId));
        }

        private static async Task SetFilesAndStatus(AsyncRequest task, string status)
        {
            var envelope = @"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Header>"
                + $@"<a:ServiceHeader xmlns:a=""{Coordinate}""><a:FromOrgCode>2002</a:FromOrgCode><a:ToOrgCode>1001</a:ToOrgCode>"
                + $"<a:MessageId>{Guid.NewGuid()}</a:MessageId><a:ServiceNumber>{task.ServiceNumber}</a:ServiceNumber></a:ServiceHeader></s:Header>"
                + $@"<s:Body><a:StatusMessage xmlns:a=""{Coordinate}""><a:RequestId>{task.OuterRequestID}</a:RequestId>{status}</a:StatusMessage></s:Body></s:Envelope>";
            var content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPAction", $"\"{Coordinate}SetFilesAndStatus\"");
            Assert.Equal(HttpStatusCode.Accepted, (await Client.PostAsync("soap/ASUR_In_001", content)).StatusCode);
        }

        private static Task<XDocument> GetDoc(string requestId) => Post("U_EGRUL_363", "getDoc", Envelope("consumer", "consumer",
            $@"<e:getDoc xmlns:e=""{Egrul}""><e:requestID>{requestId}</e:requestID></e:getDoc>"));

        private static async Task<XDocument> WaitForDoc(string requestId)
        {
            var answer = await GetDoc(requestId);
            for (var i = 0; i < 50 && (Value(answer, "resultCode") == "005" || Value(answer, "resultCode") == "004"); i++)
            {
                await Task.Delay(200);
                answer = await GetDoc(requestId);
            }
            return answer;
        }

        [Fact]
        public async Task EgrulDocumentOfTheProviderIsFetchedAndConfirmed()
        {
            var (requestId, task) = await RequestEgrul();
            Assert.Equal("005", Value(await GetDoc(requestId), "resultCode"));

            await SetFilesAndStatus(task, "<a:StatusCode>1004</a:StatusCode><a:Documents><a:ServiceDocument>"
                + "<EGRUL><ShortName>Ромашка</ShortName></EGRUL></a:ServiceDocument></a:Documents>");
            var doc = await WaitForDoc(requestId);
            Assert.Equal(requestId, Value(doc, "requestID"));
            Assert.Equal("Ромашка", Value(doc, "ShortName"));

            var confirmed = await Post("U_EGRUL_363", "confirm", Envelope("consumer", "consumer",
                $@"<e:confirmDoc xmlns:e=""{Egrul}""><e:requestID>{requestId}</e:requestID></e:confirmDoc>"));
            Assert.Equal("000", Value(confirmed, "resultCode"));
        }

        [Fact]
        public async Task ErrorOfTheProviderIsWhatGetDocAnswers()
        {
            var (requestId, task) = await RequestEgrul();
            await SetFilesAndStatus(task, "<a:StatusCode>1002</a:StatusCode><a:Note>Сведения не найдены</a:Note>");
            Assert.Equal("FAIL: Ошибка при обработке сообщения внешним провайдером (Сведения не найдены)",
                Value(await GetDoc(requestId), "resultDescription"));
        }

        private static Task<XDocument> PostV3(string operation, string root, string appData) => Post("S_002_001_03", $"{V3}/Service/{operation}",
            $@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Body><v:{root} xmlns:v=""{V3}"" xmlns:m=""http://smev.gosuslugi.ru/rev120315"">"
            + "<m:Message><m:Sender><m:Code>ASUR01001</m:Code><m:Name>АСУР</m:Name></m:Sender><m:Recipient><m:Code>MGE001001</m:Code><m:Name>Архив</m:Name></m:Recipient>"
            + "<m:TypeCode>GSRV</m:TypeCode><m:Status>REQUEST</m:Status><m:Date>2026-12-10T12:00:00</m:Date><m:ExchangeType>2</m:ExchangeType></m:Message>"
            + $"<m:MessageData><m:AppData>{appData}</m:AppData></m:MessageData></v:{root}></s:Body></s:Envelope>");

        private static Task<XDocument> ByTicket(string ticket) =>
            PostV3("GetDocumentsByAsyncTicket", "getDocumentsByAsyncTicketRequest", $"<v:AsyncTicket>{ticket}</v:AsyncTicket>");

        private static Task<XDocument> AskBinaryView(string regNumber) => PostV3("GetDocuments", "getDocumentsRequest", "<v:TaskData><v:ResultView>BinaryView</v:ResultView><v:Parameter>"
            + $"<ServiceProperties><regnumber>{regNumber}</regnumber><date>2026-11-30</date></ServiceProperties></v:Parameter></v:TaskData>");

        private static async Task<XDocument> WaitForResult(string ticket)
        {
            var result = await ByTicket(ticket);
            for (var i = 0; i < 100 && Value(result, "Status") == "INPROGRESS"; i++)
            {
                await Task.Delay(300);
                result = await ByTicket(ticket);
            }
            return result;
        }

        [Fact]
        public async Task DocumentAskedByAsurV3IsServedByItsTicket()
        {
            var process = await AskBinaryView("77-1/2026");
            Assert.Equal("PROCESS", Value(process, "Status"));
            // the archive (mocked) has no document of this number
            var missing = await AskBinaryView("test_non_existent-1/2026");

            Assert.Equal("INPROGRESS", Value(await ByTicket(Value(process, "AsyncTicket")), "Status"));
            var result = await WaitForResult(Value(process, "AsyncTicket"));
            Assert.Equal("RESULT", Value(result, "Status"));
            Assert.Equal("idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE", Value(result, "FileIdInStore"));
            Assert.Equal("REJECT", Value(await WaitForResult(Value(missing, "AsyncTicket")), "Status"));

            Assert.Equal("REJECT", Value(await ByTicket(Guid.NewGuid().ToString()), "Status"));
        }
    }
}
