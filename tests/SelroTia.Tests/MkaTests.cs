/*
 * Publishes a resolvePackage request through U_ISOGD_335, then checks the Document row that the
 * asynchronous forwarding records under the returned requestID.
 */
using System.Threading.Tasks;
using Xunit;
using static SelroTia.Tests.GatewayTests;

namespace SelroTia.Tests
{
    /// <summary>
    /// Documents forwarded to MKA messaging by the U_MKA_In / U_ISOGD_Post services (MKA mocked)
    /// </summary>
    public class MkaTests
    {
        [Fact]
        public async Task ResolvePackageIsSentAndRecordedWithTheMessageId()
        {
            var answer = await Post("U_ISOGD_335", "resolvePackage", Envelope("producer", "producer",
                @"<c:resolvePackage xmlns:c=""http://gateway.citydocs.example/ISOGD/COMMON_ISOGD_Load/v1.0"">"
                + "<c:systemID>ISOGD_LOAD</c:systemID><c:binaryData>SVNPR0Q=</c:binaryData></c:resolvePackage>"));
            Assert.Equal("000", Value(answer, "resultCode"));
            // requestID is cast with uuid() to match ConfirmUID, and the row's OuterDocumentID
            // must be "000000". WaitForDocument polls because the row is written after the SOAP
            // answer.
            Assert.Equal("000000", await StandardGetTests.WaitForDocument(
                "SELECT OuterDocumentID FROM Document WHERE ConfirmUID = uuid(@value)", Value(answer, "requestID")));
        }
    }
}
