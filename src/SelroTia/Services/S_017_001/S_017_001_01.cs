/*
 * Stores incoming paid-work data packages as documents and forwards them. Besides its own process
 * exchange, it listens to an exchange named after S_017_001_01_Adapt, whose PaidWorkDataPackageIn
 * messages match the paths read in GetDocument. ProcessRequestAsync requires a user id, builds the
 * Document record through GetDocument, registers it, saves the raw content under a new storage id
 * and then publishes the message onward.
 */
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelroTia.Services.S_017_001
{
    public class S_017_001_01 : StandardInService
    {
        protected override string PublishRequestType => "urn:publishData";
        /// <summary>
        /// The second name is the adapter's class name plus .outbound, and the adapter's Name is
        /// its class name.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges => new[] { String.Format("{0}.process", Name), "S_017_001_01_Adapt.outbound" };

        private readonly XNamespace docIn = "http://integration-bus.example/DEPFIN/PaidWorkDataPackageIn/v1.0";
        private readonly XNamespace doc = "http://integration-bus.example/DEPFIN/PaidWorkData/v1.0";

        public S_017_001_01(IBusClient bus,
            IDal dal,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<S_017_001_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            using (_logger.BeginScope(msg.LogContext))
            using (_logger.BeginScope(new Dictionary<string, object> { ["service_id"] = Name }))
                try
                {
                    // Without a user id nothing is stored. The adapter copies UserId onto every
                    // request it publishes.
                    if (!msg.UserId.HasValue)
                        return ServiceResponse.Unauthorized
                            .WithRequestId(msg.RequestId)
                            .WithLogContext(msg.LogContext)
                            .WithDescription("Для документа не задан UserID");

                    var document = GetDocument(msg.Content);
                    document.StorageId = Guid.NewGuid();
                    document.cUserID = (short)msg.UserId.Value;

                    // The returned id is set on the message before publishing, so the outgoing
                    // message refers to the registered record. The first argument is a fresh
                    // random GUID string.
                    msg.DocumentId = _dal.AddDocument(Guid.NewGuid().ToString(), document);

                    // Saving comes before publishing, so a failed save keeps the message from
                    // going out, while the database record already exists.
                    await SaveContent(document.StorageId, msg.Content);
                    await PublishToOutbound(msg);

                    return ServiceResponse.Ok
                        .WithRequestId(msg.RequestId)
                        .WithLogContext(msg.LogContext);
                }
                catch (Exception e)
                {
                    _logger.LogError(EventId, e, $"{Name} async exception");

                    // The exception is rethrown after logging, so the caller's handling still sees
                    // the failure.
                    throw;
                }
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s1", docIn.NamespaceName);
            nsManager.AddNamespace("s2", doc.NamespaceName);

            var x = XDocument.Parse(content);

            // documentID carries the NUMBER_TIT value that the adapter writes into the wrapper.
            document.OuterDocumentID = x.XPathSelectElement("/s1:PaidWorkDataPackageIn/s1:documentID", nsManager)?.Value;
            // The number is read from the first GKS/GK under TITUL. When the adapter has inserted
            // an empty GKS/GK pair, NUMBER_GK is absent and the number is null.
            document.OuterDocumentNumber = x.XPathSelectElement("/s1:PaidWorkDataPackageIn/s1:responsePaidWorkData/s2:TITUL/s2:GKS/s2:GK/s2:NUMBER_GK", nsManager)?.Value;

            // The outer date is not read from the content. It is set to three days before the
            // current local time.
            document.OuterDateTime = DateTime.Now.AddDays(-3);

            return document;
        }
    }
}
