/*
 * Publishes conclusions to one In service that feeds two Out services, whose checks take or refuse
 * each document by documentAction and type_doc. Publish sends a document and returns its
 * documentID. Pull waits for that document on one Out service and confirms it, so that service's
 * queue moves on.
 */
using System;
using System.Threading.Tasks;
using Xunit;
using static SelroTia.Tests.GatewayTests;
using static SelroTia.Tests.StandardInOutTests;

namespace SelroTia.Tests
{
    /// <summary>
    /// An Out service whose CheckService refuses a published document does not queue it
    /// </summary>
    public class StandardOutCheckTests
    {
        private static string Conclusions(string documentId, string documentAction, string typeDoc) =>
            @"<p:ConclusionsInformationIn xmlns:p=""http://integration-bus.example/MGGT/ConclusionsInformationIn/v1.0"">"
            + $"<p:documentID>{documentId}</p:documentID><p:documentAction>{documentAction}</p:documentAction><p:documentData>"
            + @"<c:document xmlns:c=""http://integration-bus.example/MGGT/ConclusionsInformation/v1.0"">"
            + $"<c:type_doc>{typeDoc}</c:type_doc></c:document></p:documentData></p:ConclusionsInformationIn>";

        /// <summary>
        /// Each call uses a fresh documentID, so a pulled document can be told apart from earlier
        /// ones.
        /// </summary>
        private static async Task<string> Publish(string documentAction, string typeDoc)
        {
            var documentId = Guid.NewGuid().ToString();
            var published = await Post("S_018_001_01", "publishData", Envelope("producer", "producer", Conclusions(documentId, documentAction, typeDoc)));
            Assert.Equal("000", Value(published, "resultCode"));
            return documentId;
        }

        private static async Task Pull(string service, string documentId)
        {
            var data = await WaitForData(service, "getData", GetData);
            Assert.Equal(documentId, Value(data, "documentID"));
            // Confirming with the requestID from the pulled data removes the document from that
            // consumer's queue.
            var confirmed = await Post(service, "confirm", Envelope("consumer", "consumer", Confirm(Value(data, "requestID"))));
            Assert.Equal("000", Value(confirmed, "resultCode"));
        }

        [Fact]
        public async Task DocumentRefusedByCheckServiceIsNotQueued()
        {
            // a draft: S_018_001_02_draft takes it, S_018_001_02_exdrawing refuses it
            var draft = await Publish("0", "draft");
            // The first document is pulled and confirmed before the next publish. The draft queue
            // therefore holds only the second document when it is pulled below.
            await Pull("S_018_001_02_draft", draft);

            // documentAction 1 is taken by both; exdrawing must hand out this one, not the draft before it
            var both = await Publish("1", "draft");
            await Pull("S_018_001_02_exdrawing", both);
            await Pull("S_018_001_02_draft", both);
            // 004 here shows the first draft was never queued for exdrawing; had it been, this
            // call would have returned it.
            Assert.Equal("004", Value(await Post("S_018_001_02_exdrawing", "getData", Envelope("consumer", "consumer", GetData)), "resultCode"));
        }
    }
}
