using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using static SelroTia.Tests.GatewayTests;
using static SelroTia.Tests.StandardInOutTests;

namespace SelroTia.Tests
{
    /// <summary>
    /// One StandardIn service feeding several StandardOut services: only the Out service whose configured type matches queues the document
    /// </summary>
    public class FanOutTests
    {
        private static string GetDataIn(string confirmationNamespace) =>
            $@"<c:RequestDocument xmlns:c=""{confirmationNamespace}""/>";

        private static string ConfirmIn(string confirmationNamespace, string requestId) =>
            $@"<c:systemEventNotification xmlns:c=""{confirmationNamespace}""><c:requestID>{requestId}</c:requestID></c:systemEventNotification>";

        /// <summary>
        /// getData on the matching Out service, 004 on the others, confirm, then 004 on the matching one too
        /// </summary>
        private static async Task<XDocument> PullOnlyFrom(string matching, string[] outs, string confirmationNamespace)
        {
            var getData = GetDataIn(confirmationNamespace);
            var data = await WaitForData(matching, "getData", getData);
            foreach (var other in outs.Where(o => o != matching))
                Assert.Equal("004", Value(await Post(other, "getData", Envelope("consumer", "consumer", getData)), "resultCode"));

            var confirmed = await Post(matching, "confirm", Envelope("consumer", "consumer", ConfirmIn(confirmationNamespace, Value(data, "requestID"))));
            Assert.Equal("000", Value(confirmed, "resultCode"));
            Assert.Equal("004", Value(await Post(matching, "getData", Envelope("consumer", "consumer", getData)), "resultCode"));
            return data;
        }

        [Fact]
        public async Task DocumentTypeSelectsOneU007Out()
        {
            var parentId = Guid.NewGuid().ToString();
            var gpzu = @"<g:GPZU xmlns:g=""http://xmlns.oracle.com/MSG_GPZU_Doc""><g:DocHeader><g:DocNumber>G-1</g:DocNumber>"
                + $"<g:DocDate>2024-05-01</g:DocDate><g:ParentID>{parentId}</g:ParentID></g:DocHeader></g:GPZU>";
            var message = @"<m:receiveMessage xmlns:m=""http://MessagingSystemLibrary/MessageListenerInterface""><documentType>GPZU</documentType>"
                + $"<document>{System.Security.SecurityElement.Escape(gpzu)}</document><messageID>{parentId}</messageID></m:receiveMessage>";
            var published = await Post("U_007_283_300", "http://MessagingSystemLibrary/MessageListenerInterface/receiveMessage",
                Envelope("producer", "producer", message));
            Assert.Equal("PROCESSED", Value(published, "status"));

            var outs = new[] { "U_007_284_OUT", "U_007_286_OUT", "U_007_288_OUT", "U_007_292_OUT", "U_007_294_OUT", "U_007_296_OUT", "U_007_298_OUT", "U_007_300_OUT" };
            var data = await PullOnlyFrom("U_007_288_OUT", outs, "http://bus.ugd.mos.ru/000/Confirmation/v1.0");
            Assert.Equal(parentId, Value(data, "documentID"));
            Assert.Equal("G-1", Value(data, "DocNumber"));
        }

        [Fact]
        public async Task CaseTypeSelectsOneIsogdOut()
        {
            var documentId = Guid.NewGuid().ToString();
            var message = @"<w:infoWrapperIn xmlns:w=""http://gateway.citydocs.example/ISOGD/COMMON_CONF_IN/v1.0"">"
                + $"<w:documentID>{documentId}</w:documentID><w:document>"
                + @"<c:registrationProtocol xmlns:c=""http://gateway.citydocs.example/ISOGD/COMMON_CONF/v1.0""><c:CaseType>conf_351</c:CaseType>"
                + "<c:CaseNumber>CN-1</c:CaseNumber></c:registrationProtocol></w:document></w:infoWrapperIn>";
            var published = await Post("U_ISOGD_CONF_In", "urn:publishData", Envelope("producer", "producer", message));
            Assert.Equal("000", Value(published, "resultCode"));

            var outs = new[] { 347, 349, 351, 353, 355, 357, 365, 367 }.Select(n => $"U_ISOGD_{n}_Out").ToArray();
            var data = await PullOnlyFrom("U_ISOGD_351_Out", outs, "http://gateway.citydocs.example/000/Confirmation/v1.0");
            Assert.Equal(Value(published, "requestID"), Value(data, "requestID"));
            Assert.Equal(documentId, Value(data, "documentID"));
        }
    }
}
