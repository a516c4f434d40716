using System;
using System.Threading.Tasks;
using System.Xml.Linq;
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
            var body = $@"<g:GetResponse xmlns:g=""http://bus.ugd.mos.ru/000/GetResponse/v1.0""><g:docNum>{docNum}</g:docNum></g:GetResponse>";
            XDocument answer = null;
            for (var i = 0; i < 50 && (answer == null || Value(answer, "resultCode") == "005" || Value(answer, "resultCode") == "004"); i++)
            {
                if (answer != null)
                    await Task.Delay(200);
                answer = await Post(service, "getDoc", Envelope("producer", "producer", body));
            }
            return answer;
        }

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
            Assert.Equal("1", Value(result, "status"));
            Assert.Equal("Успешно", Value(result, "message"));
        }

        private static string Ppt(string docNum) =>
            $"<p:ppt><p:DOC_NUM>{docNum}</p:DOC_NUM><p:Action>added</p:Action><p:UIDNFTN>u-{docNum}</p:UIDNFTN><p:DOC_DATE>01.02.2026</p:DOC_DATE>"
            + $"<p:NAME>ППТ</p:NAME><p:VID_DOC>постановление</p:VID_DOC><p:VID_PPT>ППТ</p:VID_PPT><p:FILE>{docNum}.pdf</p:FILE></p:ppt>";

        [Fact]
        public async Task EveryPublishedPptGetsItsOwnResult()
        {
            var first = "PPT-" + Guid.NewGuid().ToString("N");
            var second = "PPT-" + Guid.NewGuid().ToString("N");
            var published = await Post("U_007_313_314", "publishData", Envelope("producer", "producer",
                $@"<p:pptList xmlns:p=""http://bus.ugd.mos.ru/007/PPT/v1.1"">{Ppt(first)}{Ppt(second)}</p:pptList>"));
            Assert.Equal("000", Value(published, "resultCode"));

            Assert.Equal("1", Value(await WaitForDoc("U_007_313_314", first), "status"));
            Assert.Equal("1", Value(await WaitForDoc("U_007_313_314", second), "status"));
        }
    }
}
