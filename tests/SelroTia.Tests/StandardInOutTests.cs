/*
 * Runs the publish, pull and confirm cycle of a StandardIn/StandardOut pair. Producer publishes to
 * the In service; consumer polls getData on the Out service until the document arrives, then
 * confirms it with the requestID that the publish returned. GetData, Confirm and WaitForData are
 * shared with StandardOutCheckTests.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using static SelroTia.Tests.GatewayTests;

namespace SelroTia.Tests
{
    /// <summary>
    /// publishData to a StandardIn service, getData and confirm on its StandardOut service
    /// </summary>
    public class StandardInOutTests
    {
        /// <summary>
        /// getData is sent with this empty element as its whole body.
        /// </summary>
        public const string GetData = @"<c:RequestDocument xmlns:c=""http://confirmation.example/Confirmation/v1.0""/>";

        /// <summary>
        /// requestID must be the one handed out with the document, since it identifies the entry to
        /// confirm.
        /// </summary>
        public static string Confirm(string requestId) =>
            $@"<c:systemEventNotification xmlns:c=""http://confirmation.example/Confirmation/v1.0""><c:requestID>{requestId}</c:requestID></c:systemEventNotification>";

        /// <summary>
        /// getData until the document queued by the asynchronous steps comes, or 004 after a while
        /// </summary>
        public static async Task<XDocument> WaitForData(string service, string soapAction, string body)
        {
            XDocument answer = null;
            // Makes up to 50 getData calls as consumer, 200 ms apart, retrying only while the
            // answer is 004. The last answer is returned either way.
            for (var i = 0; i < 50 && (answer == null || Value(answer, "resultCode") == "004"); i++)
            {
                if (answer != null)
                    await Task.Delay(200);
                answer = await Post(service, soapAction, Envelope("consumer", "consumer", body));
            }
            return answer;
        }

        /// <summary>
        /// documentID is the only variable part; the act number is fixed at N-1 and checked after
        /// the pull.
        /// </summary>
        private static string Inspection(string documentId) =>
            @"<p:InspectionOfActPackageIn xmlns:p=""http://issk.ugd.mos.ru/MGSN/InspectionOfActPackageIn/v1.0"">"
            + $"<p:documentID>{documentId}</p:documentID><p:InspectionOfAct><x:DocContent xmlns:x=\"http://issk.ugd.mos.ru/MGSN/InspectionOfAct/v1.0\">"
            + "<x:ActCheck><x:EvAktNum>N-1</x:EvAktNum></x:ActCheck></x:DocContent></p:InspectionOfAct></p:InspectionOfActPackageIn>";

        [Fact]
        public async Task PublishedDocumentIsPulledAndConfirmed()
        {
            var documentId = Guid.NewGuid().ToString();
            var published = await Post("S_001_007_01", "publishData", Envelope("producer", "producer", Inspection(documentId)));
            Assert.Equal("000", Value(published, "resultCode"));
            var requestId = Value(published, "requestID");

            // The document reaches the Out queue only after the asynchronous steps, hence the
            // polling.
            var data = await WaitForData("S_001_007_02", "getData", GetData);
            Assert.Equal(documentId, Value(data, "documentID"));
            // The Out service hands back the same requestID that publishData returned, which ties
            // the pulled document to the publish.
            Assert.Equal(requestId, Value(data, "requestID"));
            Assert.Equal("N-1", Value(data, "EvAktNum"));

            var confirmed = await Post("S_001_007_02", "confirm", Envelope("consumer", "consumer", Confirm(requestId)));
            Assert.Equal("000", Value(confirmed, "resultCode"));
            // Confirming the same requestID a second time is refused, and getData afterwards finds
            // nothing and answers 004.
            var again = await Post("S_001_007_02", "confirm", Envelope("consumer", "consumer", Confirm(requestId)));
            Assert.Equal("Неверный requestID полученного сообщения", Value(again, "resultDescription"));
            Assert.Equal("004", Value(await Post("S_001_007_02", "getData", Envelope("consumer", "consumer", GetData)), "resultCode"));
        }

        [Fact]
        public async Task UnknownCommandIsRefused()
        {
            // Each service accepts only its own command: getData on the In service and publishData
            // on the Out service are both refused.
            var answer = await Post("S_001_007_01", "getData", Envelope("producer", "producer", Inspection("1")));
            Assert.Equal("Неизвестная команда", Value(answer, "resultDescription"));
            answer = await Post("S_001_007_02", "publishData", Envelope("consumer", "consumer", GetData));
            Assert.Equal("Неизвестная команда", Value(answer, "resultDescription"));
        }

        [Fact]
        public async Task BodyThatFailsItsSchemaIsRefused()
        {
            var answer = await Post("S_001_007_01", "publishData", Envelope("producer", "producer",
                @"<p:InspectionOfActPackageIn xmlns:p=""http://issk.ugd.mos.ru/MGSN/InspectionOfActPackageIn/v1.0""><p:InspectionOfAct/></p:InspectionOfActPackageIn>"));
            // 003 marks a schema failure. Here the required documentID is missing, and the
            // description names it.
            Assert.Equal("003", Value(answer, "resultCode"));
            Assert.Contains("documentID", Value(answer, "resultDescription"));
        }
    }
}
