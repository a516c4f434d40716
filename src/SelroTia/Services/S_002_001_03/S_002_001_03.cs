/*
 * Serves a two-stage document request over signed SOAP. The synchronous path logs in a fixed
 * configured user, checks the SOAP action, schema and signature, and then acts on one of two
 * actions. A GetDocuments request stores an AsyncRequest row, answers with a signed PROCESS ticket
 * and publishes an internal "task" message. ProcessRequestAsync consumes that message, fetches the
 * requested views, saves an AsurResult XML to storage and links its Document to the AsyncRequest.
 * A GetDocumentsByAsyncTicket request then reads the row's ErrorText and DocumentID to answer
 * REJECT, INPROGRESS or RESULT. Every reply is built by WrapAsurMessage and passed through Sign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Common;
using SelroTia.Apps;
using SelroTia.Apps.Implementations;
using SelroTia.Apps.Interfaces;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RawRabbit;
using RawRabbit.Context;
using Storage.Mongo;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace SelroTia.Services.S_002_001_03
{
	/// <summary>
	/// Runs under the name S_002_001_03. The sync and async halves of one ticket share state only
	/// through the AsyncRequest row, the Document row and the stored content keyed by the
	/// Document's StorageId.
	/// </summary>
	public class S_002_001_03 : ServiceBase
    {
        /// <summary>
        /// Its Custom section supplies every endpoint, timeout, store credential, envelope
        /// sender/recipient code and Responsible/Department field used below.
        /// </summary>
        public readonly ServiceConfig<S_002_001_03, S_002_001_03Config> ServiceConfig;
        private readonly ISigningApp _signingApp;
        private readonly IMgeApp _mgeApp;
        private readonly ITshedApp _tshedApp;
        private ILogger _signingAppLogger;

        public S_002_001_03(IBusClient bus, IDal dal, ILoggerFactory loggerFactory, StorageMongo storage, ISigningApp signingApp, IMgeApp mgeApp, ITshedApp tshedApp, ServiceXmlUrlResolver<S_002_001_03> xmlResolver, ServiceConfig<S_002_001_03, S_002_001_03Config> serviceConfig, IHostingEnvironment hostingEnvironment)
            : base(bus, dal, loggerFactory, storage, xmlResolver)
        {
            _signingApp = signingApp;
            _mgeApp = mgeApp;
            _tshedApp = tshedApp;
            ServiceConfig = serviceConfig;
            // Registers the prefixes that the XPath queries in ProcessRequestSync rely on; a query
            // that uses a prefix not registered here makes XPathSelectElement throw instead of
            // returning null.
            _namespaceManager.AddNamespace("s", _soapEnvelope.ToString());
            _namespaceManager.AddNamespace("wsse", _o.ToString());
            _namespaceManager.AddNamespace("asurv3", _asurv3.ToString());
            _namespaceManager.AddNamespace("smev", _smev.ToString());
            _namespaceManager.AddNamespace("cmis", _cmis.ToString());
            _signingAppLogger = loggerFactory.CreateLogger<SigningApp>();
        }

        /// <summary>
        /// The single exchange this service listens on.
        /// </summary>
        protected override IEnumerable<string> ListenToExchanges { get; } = new[] { "S_002_001_03.process" };

        public override string Name { get; } = "S_002_001_03";

        /// <summary>
        /// Set as wsu:Id on the SOAP Body in WrapAsurMessage and passed to SignXml in Sign as the
        /// id to sign, so both uses must keep the same value.
        /// </summary>
        const string BodyId = "body";
        /// <summary>
        /// Set as wsu:Id on BinarySecurityToken, while the KeyInfo reference in WrapAsurMessage
        /// uses the literal "#SenderCertificate", so changing this constant alone breaks that link.
        /// </summary>
        const string BinarySecurityTokenId = "SenderCertificate";

        private XNamespace _soapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        private XNamespace _xsd = "http://www.w3.org/2001/XMLSchema";
        private XNamespace _xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private XNamespace _u = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private XNamespace _o = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private XNamespace _xmldsig = "http://www.w3.org/2000/09/xmldsig#";
        private XNamespace _cmis = "http://www.w3.org";

        private XNamespace _asurv3 = "http://asur.mos.ru/isur/documents/v3";
        private XNamespace _smev = "http://smev.gosuslugi.ru/rev120315";

        /// <summary>
        /// Built by the field initializer before the constructor body runs, so the AddNamespace
        /// calls there can fill it; it is shared by every sync request and by the parse of stored
        /// results.
        /// </summary>
        private readonly XmlNamespaceManager _namespaceManager = new XmlNamespaceManager(new NameTable());

        public override string SupplierServiceName => throw new NotImplementedException();

        /// <summary>
        /// Consumes the task message published by ProcessRequestSync and always answers Ok; any
        /// failure is written to the AsyncRequest's ErrorText instead, where the ticket query reads
        /// it back as a DataNotFound rejection.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestAsync(ServiceRequest msg, MessageContext ctx)
        {
            AsyncRequest asyncRequest = null;
            try
            {
                if (!msg.AsyncRequestId.HasValue)
                {
                    throw new ArgumentException("Для документа не задан AsyncRequest");
                }

                // The row is loaded before the UserId check, so a missing UserId still reaches
                // AddError through the catch below; only a missing AsyncRequestId leaves no error
                // on a row.
                asyncRequest = _dal.GetAsyncRequest(msg.AsyncRequestId.Value);

                if (!msg.UserId.HasValue)
                {
                    throw new ArgumentException("Для документа не задан UserID");
                }

                // Reads the unnamespaced Task document written in ProcessRequestSync; its Date was
                // written from a DateTime, and DateTime.Parse reads it back here.
                var xtask = XDocument.Parse(msg.Content);
                string resView = xtask.XPathSelectElement("Task/ResultView")?.Value;
                string number = xtask.XPathSelectElement("Task/RegNumber")?.Value;
                DateTime date = DateTime.Parse(xtask.XPathSelectElement("Task/Date")?.Value);

                // "XmlAndBinaryView" sets both flags, "BinaryView" or "XmlView" sets one, and any
                // other value sets neither. With neither set, no condition in the check below
                // holds, so a result with an empty TaskResult is stored.
                bool binView = resView == "XmlAndBinaryView" || resView == "BinaryView";
                bool xmlView = resView == "XmlAndBinaryView" || resView == "XmlView";

                string requestCode = null;
                string base64Data = null;
                string fileIdInStore = null;
                string fileChecksumBase64 = null;

                if (binView)
                {
                    // Each view is tried on its own. An exception is only logged as a warning, so
                    // the other view can still run, and the failed view's outputs stay null.
                    try
                    {
                        (fileIdInStore, fileChecksumBase64) = await ProcessBinaryView(number, date, msg.RequestId, msg.LogContext);
                    }
                    catch (Exception ex)
                    {
                        using (_logger.BeginScope(msg.LogContext))
                        {
                            _logger.LogWarning(EventId, ex, "BinaryView exception");
                        }
                    }
                }

                if (xmlView)
                {
                    try
                    {
                        (requestCode, base64Data) = await ProcessXmlView(number, date, msg.RequestId, msg.RequestId, msg.LogContext);
                    }
                    catch (Exception ex)
                    {
                        using (_logger.BeginScope(msg.LogContext))
                        {
                            _logger.LogWarning(EventId, ex, "XmlView exception");
                        }
                    }
                }

                // A view counts as present only when both of its outputs came back non-null.
                bool xmlViewExist = requestCode != null && base64Data != null;
                bool binViewExist = fileIdInStore != null && fileChecksumBase64 != null;

                // Traced for "XmlAndBinaryView": if only the binary view succeeded, all three
                // conditions are false and a result with only BinaryViewLink is stored; if only
                // the XML view succeeded, the third condition holds and the request is rejected.
                if ((xmlView && binView && !xmlViewExist && !binViewExist) ||
                    (xmlView && !binView && !xmlViewExist) ||
                    (binView && !binViewExist))
                {
                    // This text is what the ticket query returns as the DataNotFound comment,
                    // since any non-null ErrorText there counts as a failure.
                    AddError(asyncRequest, "Данные не найдены");
                    return ServiceResponse.Ok
                        .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                }

                // The XElement constructor skips null children, so each part appears only for a
                // view that exists. ProcessRequestSync later selects AsurResult/asurv3:TaskResult
                // and AsurResult/smev:AppDocument, so these element names and namespaces must stay
                // in step with those queries.
                var asurResult = new XDocument(
                    new XElement("AsurResult",
                        new XElement(_asurv3 + "TaskResult",
                            !xmlViewExist ? null : new XElement(_asurv3 + "XmlView",
                                new XElement(_asurv3 + "FileId", 1)),
                            !binViewExist ? null : new XElement(_asurv3 + "BinaryViewLink",
                                new XElement(_asurv3 + "StoreCode", "ASUR"),
                                new XElement(_asurv3 + "FileIdInStore", fileIdInStore),
                                new XElement(_asurv3 + "StoreName", "Isur"),
                                new XElement(_asurv3 + "FileChecksum", fileChecksumBase64))),
                        !xmlViewExist ? null : new XElement(_smev + "AppDocument",
                            new XElement(_smev + "RequestCode", requestCode),
                            new XElement(_smev + "BinaryData", base64Data))));

                string asurResultXml = asurResult.ToString();

                // The GUID is the storage key: it goes into Document.StorageId here, SaveContent
                // writes under it, and the ticket query reads it back with
                // GetContent(document.StorageId).
                Guid guid = Guid.NewGuid();
                int docId = _dal.AddDocument(msg.RequestId, new Document { ServiceID = Id, StorageId = guid, cUserID = (short)msg.UserId.Value });
                msg.DocumentId = docId;

                // DocumentID is set on the AsyncRequest only after the content is saved, so until
                // then the ticket query answers INPROGRESS. If SaveContent throws, the catch
                // records the error and DocumentID stays empty.
                await SaveContent(guid, asurResultXml);

                asyncRequest.DocumentID = msg.DocumentId;
                _dal.UpdateAsyncRequest(asyncRequest);

                return ServiceResponse.Ok
                    .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
            }
            catch (Exception ex)
            {
                // Logs every unexpected failure as an error and copies the exception message into
                // ErrorText when the row was loaded; the reply is Ok either way.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} async exception");
                }

                if (asyncRequest != null)
                {
                    AddError(asyncRequest, ex.Message);
                }
                return ServiceResponse.Ok
                    .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
            }
        }

        /// <summary>
        /// Fetches the document with type argument 1 and computes an MD5 checksum of its raw bytes.
        /// It uploads the bytes as a CMIS AtomPub entry through SendView and returns the
        /// cmis:objectId from the reply along with the checksum. A missing document or a missing
        /// objectId throws ArgumentException, which the caller catches and logs.
        /// </summary>
        private async Task<(string fileId, string hash)> ProcessBinaryView(string number, DateTime date, string asyncTicketId, IDictionary<string, object> logContext)
        {
            FileDetail detail = await _mgeApp.GetDocument(
                ServiceConfig.Custom.MgeUrl, ServiceConfig.Custom.MgeTimeout, number, date, 1, logContext);
            if (detail == null)
            {
                throw new ArgumentException("pdf not found in mge");
            }

            string fileChecksumBase64;
            using (MD5 md5 = MD5.Create())
            {
                // The hash covers the raw bytes, not the base64 form; MD5 yields 16 bytes, which
                // encode to a 24-character base64 string ending in "==".
                byte[] resultHash = md5.ComputeHash(detail.Content);
                fileChecksumBase64 = Convert.ToBase64String(resultHash);
            }

            XNamespace atom = "http://www.w3.org/2005/Atom";
            XNamespace cmis = "http://docs.oasis-open.org/ns/cmis/core/200908/";
            XNamespace cmisra = "http://docs.oasis-open.org/ns/cmis/restatom/200908/";
            XNamespace chemistry = "http://chemistry.apache.org/";

            // The entry id is urn:uuid plus the async ticket (the request id), and both the title
            // and the file name are "<number>.pdf" with the number unchanged, so "12/34" gives
            // "12/34.pdf". The timestamp is UTC with milliseconds, and the object type is
            // IsurDocument.
            XDocument createAtomRequest = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement(atom + "entry",
                    new XAttribute(XNamespace.Xmlns + "atom", atom.ToString()),
                    new XAttribute(XNamespace.Xmlns + "cmis", cmis.ToString()),
                    new XAttribute(XNamespace.Xmlns + "cmisra", cmisra.ToString()),
                    new XAttribute(XNamespace.Xmlns + "chemistry", chemistry.ToString()),
                    new XElement(atom + "id", $"urn:uuid:{asyncTicketId}"),
                    new XElement(atom + "title", $"{number}.pdf"),
                    new XElement(atom + "updated", DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")),
                    new XElement(cmisra + "content",
                        new XElement(cmisra + "mediatype", "application/pdf"),
                        new XElement(chemistry + "filename", $"{number}.pdf"),
                        new XElement(cmisra + "base64", Convert.ToBase64String(detail.Content))),
                    new XElement(cmisra + "object",
                        new XElement(cmis + "properties",
                            new XElement(cmis + "propertyId",
                                new XAttribute("propertyDefinitionId", "cmis:objectTypeId"),
                                new XElement(cmis + "value", "IsurDocument")),
                            new XElement(cmis + "propertyString",
                                new XAttribute("propertyDefinitionId", "cmis:name"),
                                new XElement(cmis + "value", $"{number}.pdf"))))));

            string createAtomRequestXml;
            // XDocument.Save writes the writer's Encoding into the XML declaration; a plain
            // StringWriter reports UTF-16, so this subclass keeps the declaration at utf-8 as set
            // in XDeclaration.
            using (var sw = new Utf8StringWriter())
            {
                createAtomRequest.Save(sw);
                createAtomRequestXml = sw.ToString();
            }

            string createAtomResponseXml = await _tshedApp.SendView(
                ServiceConfig.Custom.TshedUrl, ServiceConfig.Custom.TshedUserName, ServiceConfig.Custom.TshedPassword, ServiceConfig.Custom.TshedTimeout,
                number, date, 1, createAtomRequestXml, logContext);

            // Parse throws on a reply that is not XML; that exception reaches the caller's catch
            // like the ArgumentExceptions here.
            var createAtomResponse = XDocument.Parse(createAtomResponseXml);

            // A local manager is needed because these Atom and CMIS prefixes map to other URIs
            // than the shared _namespaceManager, whose cmis prefix points elsewhere.
            var createAtomNamespaceManager = new XmlNamespaceManager(new NameTable());
            createAtomNamespaceManager.AddNamespace("atom", atom.ToString());
            createAtomNamespaceManager.AddNamespace("cmis", cmis.ToString());
            createAtomNamespaceManager.AddNamespace("cmisra", cmisra.ToString());
            // Picks the value of the propertyId whose propertyDefinitionId is cmis:objectId; that
            // id becomes FileIdInStore in the stored result.
            string fileId = createAtomResponse
                .XPathSelectElement(
                    @"/atom:entry/cmisra:object/cmis:properties/cmis:propertyId[@propertyDefinitionId='cmis:objectId']/cmis:value",
                    createAtomNamespaceManager)?.Value;
            if (fileId == null)
            {
                throw new ArgumentException("objectId not found in tshed answer");
            }

            return (fileId, fileChecksumBase64);
        }

        /// <summary>
        /// Only the reported Encoding changes; the text is still held as a .NET string, and the
        /// override matters only for the declaration an XmlWriter emits.
        /// </summary>
        class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

        /// <summary>
        /// Pairs a zip entry name with its bytes. StringContent decodes and encodes UTF-8 on each
        /// access, so bytes that are not valid UTF-8 come back as U+FFFD and do not round-trip
        /// exactly. A null Content makes the getter throw.
        /// </summary>
        class InMemoryFile
        {
            public string FileName { get; set; }

            public byte[] Content { get; set; }

            public string StringContent
            {
                get { return Encoding.UTF8.GetString(Content); }
                set { Content = Encoding.UTF8.GetBytes(value); }
            }
        }

        /// <summary>
        /// Fetches two documents with type arguments 2 and 4 as "&lt;number&gt;.xml" and
        /// "&lt;number&gt;.xml.sig", and gets a digest of each from the digest service. It then
        /// builds an AppliedDocuments manifest listing both, signs it through the PEM service and
        /// zips all four files. It returns "req_&lt;ticket&gt;" and the zip as base64.
        /// </summary>
        private async Task<(string requestCode, string base64Data)> ProcessXmlView(string number, DateTime date, string asyncTicketId, string requestId, IDictionary<string, object> logContext)
        {
            // Only the file names use the replaced form ("12/34" becomes "12-34.xml"); GetDocument
            // still receives the original number.
            string safeNumber = number.Replace('/', '-');
            var xml = new InMemoryFile
            {
                FileName = $"{safeNumber}.xml",
                Content = (await _mgeApp.GetDocument(
                    ServiceConfig.Custom.MgeUrl, ServiceConfig.Custom.MgeTimeout, number, date, 2, logContext)).Content
            };
            var xmlSig = new InMemoryFile
            {
                FileName = $"{safeNumber}.xml.sig",
                Content = (await _mgeApp.GetDocument(
                    ServiceConfig.Custom.MgeUrl, ServiceConfig.Custom.MgeTimeout, number, date, 4, logContext)).Content
            };
            // Both digests are taken over the UTF-8 decoded text from StringContent, not over the
            // raw bytes.
            string xmlDigest = await _signingApp.GetDigestBase64(requestId, ServiceConfig.Custom.DigestServiceUrl, xml.StringContent, logContext);
            string xmlSigDigest = await _signingApp.GetDigestBase64(requestId, ServiceConfig.Custom.DigestServiceUrl, xmlSig.StringContent, logContext);

            XNamespace request = "http://smev.gosuslugi.ru/request/rev111111";
            // The manifest numbers the data file 1 and its signature 2, and only the first entry
            // carries an ID attribute, set to the async ticket.
            var reqXDocument = new XDocument(
                new XElement(request + "AppliedDocuments",
                    new XElement(request + "AppliedDocument",
                        new XAttribute(request + "ID", asyncTicketId),
                        new XElement(request + "Name", xml.FileName),
                        new XElement(request + "Number", 1),
                        new XElement(request + "Type", "application/xml"),
                        new XElement(request + "DigestValue", xmlDigest)),
                    new XElement(request + "AppliedDocument",
                        new XElement(request + "Name", xmlSig.FileName),
                        new XElement(request + "Number", 2),
                        new XElement(request + "Type", "application/octet-stream"),
                        new XElement(request + "DigestValue", xmlSigDigest))));

            InMemoryFile reqXml;
            using (var memoryStream = new MemoryStream())
            using (var sw = new StreamWriter(memoryStream, Encoding.UTF8))
            {
                reqXDocument.Save(sw);
                reqXml = new InMemoryFile
                {
                    FileName = $"req_{asyncTicketId}.xml",
                    Content = memoryStream.ToArray()
                };
            }

            // The signature text from CreatePemSign is stored UTF-8 encoded under the name
            // "req_<ticket>.xml.sig", next to the manifest it signs.
            var reqXmlSig = new InMemoryFile { FileName = $"req_{asyncTicketId}.xml.sig" };
            string reqXmlSigString = await _signingApp.CreatePemSign(requestId, ServiceConfig.Custom.PemCertServiceUrl, reqXml.StringContent, logContext);
            reqXmlSig.StringContent = reqXmlSigString;

            string requestCode = $"req_{asyncTicketId}";
            string base64Data;
            using (var memoryStream = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposal of the archive. The
                // archive must be disposed before ToArray because ZipArchive writes its central
                // directory on dispose, and without it the bytes are not a complete zip.
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    // Entries are written in this order: data XML, its signature, manifest,
                    // manifest signature.
                    InMemoryFile[] files = { xml, xmlSig, reqXml, reqXmlSig };
                    foreach (var inMemoryFile in files)
                    {
                        var entry = archive.CreateEntry(inMemoryFile.FileName);
                        using (var entryStream = entry.Open())
                        {
                            await entryStream.WriteAsync(inMemoryFile.Content, 0, inMemoryFile.Content.Length);
                        }
                    }
                }

                base64Data = Convert.ToBase64String(memoryStream.ToArray());
            }

            return (requestCode, base64Data);
        }

        /// <summary>
        /// Handles incoming SOAP calls in a fixed order: user login, SOAP action check, schema
        /// check, signature check, then dispatch on the action. Every rejection is still a signed
        /// envelope; only unexpected exceptions produce a 500.
        /// </summary>
        protected override async Task<ServiceResponse> ProcessRequestSync(ServiceRequest msg, MessageContext ctx)
        {
            try
            {
                // временное решение
                var user = _dal.AuthorizeByLoginAndPasswordHash(Id,
                    ServiceConfig.Custom.AnonymusLogin, Hasher.GetMD5(ServiceConfig.Custom.AnonymusPassword));
                // When the configured login fails, every request gets a signed REJECT with reason
                // MissingRights and an Ok status, before the SOAP action is even looked at.
                if (user == null)
                {
                    var response = ServiceResponse.Ok
                        .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                    var result = await Sign(msg,
                        WrapAsurMessage("getDocumentsResponse", "REJECT", WrapAppData(false, WrapErrorTaskResult("MissingRights", "У вас нет прав для доступа к системе"))));
                    return response
                        .WithContent(result);
                }

                // The authorized user is copied into the message and the log context; its ID is
                // later cast to short for AsyncRequest.UserID and carried into the async message.
                msg.UserId = user.ID;
                msg.UserName = user.Name;
                msg.LogContext["user_name"] = user.Name;
                msg.LogContext["user_id"] = user.ID;

                // дальше все как у целевой технологии
                if (msg.RequestType != "http://asur.mos.ru/isur/documents/v3/Service/GetDocuments" &&
                    msg.RequestType != "http://asur.mos.ru/isur/documents/v3/Service/GetDocumentsByAsyncTicket")
                {
                    // Only the GetDocuments and GetDocumentsByAsyncTicket actions pass; anything
                    // else gets a signed REJECT with reason Other.
                    var response = ServiceResponse.Ok
                        .WithDescription("Неизвестная команда")
                        .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                    var result = await Sign(msg, WrapAsurMessage("getDocumentsResponse", "REJECT", WrapAppData(false,
                        WrapErrorTaskResult("Other", "Неизвестная команда (SoapAction)"))));
                    return response
                        .WithContent(result);
                }

                // Runs before the signature check; an exception from it ends in the outer catch,
                // which returns SystemError with HTTP 500.
                ValidateXsdForService(msg.Content, msg.RequestType, XmlSeverityType.Warning);                

                // Verification covers FullSoapMessage, not just msg.Content; a mismatch returns
                // InvalidRequest carrying a signed REJECT.
                if (!await _signingApp.VerifyXml(msg.RequestId, ServiceConfig.Custom.VerifyingServiceUrl, msg.FullSoapMessage, msg.LogContext))
                {
                    var response = ServiceResponse.InvalidRequest
                        .WithContent(await Sign(msg,WrapAsurMessage("getDocumentsResponse", "REJECT", WrapAppData(false, 
                            WrapErrorTaskResult("Other", "Подпись не соответствует загруженным данным")))));
                    return response;
                }

                // The XPath queries below are relative to the document node, so the root of
                // msg.Content must itself be getDocumentsRequest or
                // getDocumentsByAsyncTicketRequest.
                XDocument request = XDocument.Parse(msg.Content);
                switch (msg.RequestType)
                {
                    case "http://asur.mos.ru/isur/documents/v3/Service/GetDocuments":
                        string resultView = request.XPathSelectElement(@"asurv3:getDocumentsRequest/smev:MessageData/smev:AppData/asurv3:TaskData/asurv3:ResultView", _namespaceManager)?.Value;
                        // ServiceProperties, date and regnumber have no prefix in these paths, so
                        // they match only elements in no namespace.
                        string date = request.XPathSelectElement(@"asurv3:getDocumentsRequest/smev:MessageData/smev:AppData/asurv3:TaskData/asurv3:Parameter/ServiceProperties/date", _namespaceManager)?.Value;
                        string regNumber = request.XPathSelectElement(@"asurv3:getDocumentsRequest/smev:MessageData/smev:AppData/asurv3:TaskData/asurv3:Parameter/ServiceProperties/regnumber", _namespaceManager)?.Value;
                        // Accepts only the three ResultView values, requires date and regnumber,
                        // and requires the date to parse; otherwise the request is rejected below.
                        if ((resultView == "BinaryView" || resultView == "XmlView" || resultView == "XmlAndBinaryView")
                            && date != null && regNumber != null && DateTime.TryParse(date, out var dt))
                        {
                            // Drops any time of day, so the task always carries midnight of the
                            // given day.
                            dt = dt.Date;
                            string requesterMessageId = request.XPathSelectElement(@"asurv3:getDocumentsRequest/smev:Message/smev:RequestIdRef", _namespaceManager)?.Value;
                            // Guid.Parse throws FormatException if RequestId is not a GUID, which
                            // the outer catch turns into a 500. OuterRequestID may be null when
                            // RequestIdRef is absent.
                            AsyncRequest asyncRequest = new AsyncRequest
                            {
                                ServiceId = Id,
                                MessageID = Guid.Parse(msg.RequestId),
                                UserID = (short)msg.UserId.Value,
                                OuterRequestID = requesterMessageId,
                                ServiceNumber = regNumber
                            };
                            asyncRequest.ID = _dal.AddAsyncRequest(asyncRequest);
                            msg.LogContext["asyncrequest_id"] = asyncRequest.ID;
                            msg.LogContext["asyncrequest_outerrequestid"] = asyncRequest.OuterRequestID;

                            // The ticket handed back is msg.RequestId, the same value stored as
                            // MessageID, which is how GetDocumentsByAsyncTicket later finds this
                            // row. PlanDate is the current local time with offset.
                            XElement taskProcess = new XElement(_asurv3 + "TaskProcess",
                                new XElement(_asurv3 + "AsyncTicket", msg.RequestId),
                                new XElement(_asurv3 + "PlanDate", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffffzzz")));

                            // The signed reply is built before publishing. If PublishToProcess
                            // then throws, the outer catch returns a 500 while the row stays with
                            // neither DocumentID nor ErrorText, and ticket queries for it answer
                            // INPROGRESS.
                            var syncResult = await Sign(msg,WrapAsurMessage("getDocumentsResponse", "PROCESS", WrapAppData(false, taskProcess)));

                            // The element names here must match the "Task/..." paths read in
                            // ProcessRequestAsync.
                            XDocument task = new XDocument(
                                new XElement("Task",
                                    new XElement("ResultView", resultView),
                                    new XElement("RegNumber", regNumber),
                                    new XElement("Date", dt)));

                            // Carries the AsyncRequest id that ProcessRequestAsync requires and
                            // the user id it later casts to short.
                            var asyncMessage = new ServiceRequest
                            {
                                RequestId = msg.RequestId,
                                AsyncRequestId = asyncRequest.ID,
                                Content = task.ToString(),
                                UserId = user.ID,
                                UserName = user.Name,
                                RequestType = "task",
                                LogContext = msg.LogContext,
                            };
                            await PublishToProcess(asyncMessage);

                            // The synchronous reply carries only the PROCESS ticket; the documents
                            // come from a later ticket query.
                            return ServiceResponse.Ok
                                .WithDescription("Сохранение документов прошло успешно")
                                .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
                                .WithContent(syncResult);
                        }
                        else
                        {
                            // Any of the field checks above failing returns InvalidRequest with a
                            // signed REJECT of reason Other.
                            var response = ServiceResponse.InvalidRequest
                                .WithDescription("Не правильно заполнено поле regnumber, date или ResultView")
                                .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                            var result = await Sign(msg,WrapAsurMessage("getDocumentsResponse", "REJECT", WrapAppData(false, 
                                WrapErrorTaskResult("Other", "Не правильно заполнено поле regnumber, date или ResultView"))));
                            return response
                                .WithContent(result);
                        }

                    case "http://asur.mos.ru/isur/documents/v3/Service/GetDocumentsByAsyncTicket":
                    {
                        // Ticket replies use WrapAppData(true), so they include the Responsible
                        // and Department blocks.
                        string asyncTicket = request.XPathSelectElement(@"asurv3:getDocumentsByAsyncTicketRequest/smev:MessageData/smev:AppData/asurv3:AsyncTicket", _namespaceManager)?.Value;

                        if (asyncTicket == null)
                        {
                            {
                                var response = ServiceResponse.Ok
                                    .WithDescription("Не заполнено поле AsyncTicket")
                                    .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                                var result = await Sign(msg,WrapAsurMessage("getDocumentsByAsyncTicketResponse", "REJECT", WrapAppData(true,
                                    WrapErrorTaskResult("Other", "Не заполнено поле AsyncTicket"))));
                                return response
                                    .WithContent(result);
                            }
                        }

                        // The state of the row picks the answer. No row or a set ErrorText gives
                        // REJECT/DataNotFound, using ErrorText as the comment when present. No
                        // DocumentID gives INPROGRESS, a missing Document row or stored content
                        // gives REJECT/DataNotFound, and otherwise the answer is RESULT.
                        var asyncRequest = _dal.GetAsyncRequest(messageId: asyncTicket);

                        if (asyncRequest == null || asyncRequest.ErrorText != null)
                        {
                            var response = ServiceResponse.Ok
                                .WithDescription("Данные не найдены")
                                .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                            var result = await Sign(msg,WrapAsurMessage("getDocumentsByAsyncTicketResponse", "REJECT", WrapAppData(true,
                                WrapErrorTaskResult("DataNotFound",asyncRequest?.ErrorText ?? "Данные не найдены"))));
                            return response
                                .WithContent(result);
                        }

                        if (!asyncRequest.DocumentID.HasValue)
                        {
                            // The envelope is built with null appData and then its MessageData is
                            // removed entirely, so the INPROGRESS body holds only the Message
                            // block.
                            XDocument exStore = WrapAsurMessage("getDocumentsByAsyncTicketResponse", "INPROGRESS", null);
                            exStore.Descendants(_smev + "MessageData").Remove();
                            var response = ServiceResponse.Ok
                                .WithDescription("Документ обрабатывается")
                                .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                            var result = await Sign(msg, exStore);
                            return response
                                .WithContent(result);
                        }

                        // A DocumentID with no matching row is logged as a warning and answered
                        // like missing data.
                        var document = _dal.GetDocument(asyncRequest.DocumentID.Value);
                        if (document == null)
                        {
                            using (_logger.BeginScope(msg.LogContext))
                            {
                                _logger.LogWarning(EventId, "Document not found in queue");
                            }
                            var response = ServiceResponse.Ok.WithDescription("Данные не найдены")
                                .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                            string xmlResult = await Sign(msg,WrapAsurMessage("getDocumentsByAsyncTicketResponse", "REJECT", WrapAppData(true, 
                                WrapErrorTaskResult("DataNotFound", "Данные не найдены"))));
                            return response
                                .WithContent(xmlResult);
                        }

                        // A Document row whose content cannot be read from storage is answered the
                        // same way.
                        string doc = await GetContent(document.StorageId);
                        if (doc == null)
                        {
                            using (_logger.BeginScope(msg.LogContext))
                            {
                                _logger.LogWarning(EventId, "Document not found in storage");
                            }
                            var response = ServiceResponse.Ok.WithDescription("Данные не найдены")
                                .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext);
                            string xmlResult =  await Sign(msg,WrapAsurMessage("getDocumentsByAsyncTicketResponse", "REJECT", WrapAppData(true,
                                WrapErrorTaskResult("DataNotFound", "Данные не найдены"))));
                            return response
                                .WithContent(xmlResult);
                        }
                        else
                        {
                            // APP PART 
                            XDocument docDocument = XDocument.Parse(doc);
                            // For a binary-only result there is no AppDocument, so appDocument is
                            // null and is left out of MessageData; a null TaskResult would leave
                            // AppData with only Responsible and Department.
                            XElement taskResult = docDocument.XPathSelectElement(@"AsurResult/asurv3:TaskResult", _namespaceManager);
                            XElement appDocument = docDocument.XPathSelectElement(@"AsurResult/smev:AppDocument", _namespaceManager);
                            string result = await Sign(msg, WrapAsurMessage("getDocumentsByAsyncTicketResponse", "RESULT", WrapAppData(true, taskResult), appDocument));
                            return ServiceResponse.Ok.WithDescription("Сохранение документов прошло успешно")
                                .WithRequestId(msg.RequestId).WithLogContext(msg.LogContext)
                                .WithContent(result);
                        }
                    }

                    // Cannot be reached, because the SOAP action was already limited to the two
                    // cases above; if it were, the ArgumentException would become a 500 in the
                    // catch.
                    default:
                        throw new ArgumentException();
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled above is logged and returned as SystemError with HTTP
                // 500 and "FAIL:" followed by the message.
                using (_logger.BeginScope(msg.LogContext))
                {
                    _logger.LogError(EventId, ex, $"{Name} sync exception");
                }

                return ServiceResponse.SystemError
                    .WithDescription($"FAIL:{ex.Message}")
                    .WithRequestId(msg.RequestId).WithHttpCode(500).WithLogContext(msg.LogContext);
            }
        }

        /// <summary>
        /// Builds smev:AppData: when includeResponsible is true it adds Responsible (name, phone
        /// and email from config) and Department. taskResult always comes last, and null parts are
        /// skipped by XElement.
        /// </summary>
        public XElement WrapAppData(bool includeResponsible, XElement taskResult)
        {

            XElement appData = new XElement(_smev + "AppData",
                !includeResponsible ? null : new XElement(_asurv3 + "Responsible",
                    new XElement(_asurv3 + "LastName", ServiceConfig.Custom.ResponsibleLastName),
                    new XElement(_asurv3 + "FirstName", ServiceConfig.Custom.ResponsibleFirstName),
                    new XElement(_asurv3 + "Phone", ServiceConfig.Custom.ResponsiblePhone),
                    new XElement(_asurv3 + "Email", ServiceConfig.Custom.ResponsibleEmail)),
                !includeResponsible ? null : new XElement(_asurv3 + "Department",
                    new XElement(_asurv3 + "Name", ServiceConfig.Custom.DepartmentName)), 
                taskResult);
            return appData;
        }

        /// <summary>
        /// The reject reasons passed in by this class are MissingRights, Other and DataNotFound.
        /// </summary>
        public XElement WrapErrorTaskResult(string rejectReason, string comment)
        {
            return new XElement(_asurv3 + "TaskResult",
                new XElement(_asurv3 + "RejectReason", rejectReason),
                new XElement(_asurv3 + "Comment", comment)
            );
        }

        /// <summary>
        /// Builds an unsigned SOAP skeleton: a Security header with an empty BinarySecurityToken
        /// and a Signature holding only KeyInfo, and a Body with wsu:Id "body" containing the
        /// responseType element. That element holds smev:Message (config codes, status, current
        /// local time) and smev:MessageData. The status values passed in by this class are PROCESS,
        /// REJECT, INPROGRESS and RESULT.
        /// </summary>
        public XDocument WrapAsurMessage(string responseType, string status, XElement appData, XElement appDocument = null)
        {
            XDocument response = new XDocument(
                new XElement(_soapEnvelope + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "ds", _xmldsig.ToString()),
                    new XAttribute(XNamespace.Xmlns + "soapenv", _soapEnvelope.ToString()),
                    new XAttribute(XNamespace.Xmlns + "wsu", _u.ToString()),
                    new XElement(_soapEnvelope + "Header",
                        new XElement(_o + "Security",
                            new XAttribute(_soapEnvelope + "actor", "RSMEVAUTH"),
                            new XAttribute(XNamespace.Xmlns + "wsse", _o.ToString()),
                            new XElement(_o + "BinarySecurityToken",
                                new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"),
                                new XAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3"),
                                new XAttribute(_u + "Id", BinarySecurityTokenId)
                            ),
                            new XElement(_xmldsig + "Signature",
                                new XAttribute("xmlns", _xmldsig.ToString()),
                                new XElement(_xmldsig + "KeyInfo",
                                    new XElement(_o + "SecurityTokenReference",
                                        new XElement(_o + "Reference",
                                            new XAttribute("URI", "#SenderCertificate"),
                                            new XAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3")))))
                        )
                    ),
                    new XElement(_soapEnvelope + "Body",
                        new XAttribute(_u + "Id", BodyId),
                        new XElement(_asurv3 + responseType,
                            new XAttribute(XNamespace.Xmlns + "NS2", _asurv3.ToString()),
                            new XElement(_smev + "Message",
                                new XAttribute(XNamespace.Xmlns + "NS3", _smev.ToString()),
                                new XElement(_smev + "Sender",
                                    new XElement(_smev + "Code", ServiceConfig.Custom.SenderCode),
                                    new XElement(_smev + "Name", ServiceConfig.Custom.SenderName)),
                                new XElement(_smev + "Recipient",
                                    new XElement(_smev + "Code", ServiceConfig.Custom.RecipientCode),
                                    new XElement(_smev + "Name", ServiceConfig.Custom.RecipientName)),
                                new XElement(_smev + "Originator",
                                    new XElement(_smev + "Code", ServiceConfig.Custom.OriginatorCode),
                                    new XElement(_smev + "Name", ServiceConfig.Custom.OriginatorName)),
                                new XElement(_smev + "Service",
                                    new XElement(_smev + "Mnemonic", ServiceConfig.Custom.ServiceMnemonic),
                                    new XElement(_smev + "Version", ServiceConfig.Custom.ServiceVersion)),
                                new XElement(_smev + "TypeCode", ServiceConfig.Custom.TypeCode),
                                new XElement(_smev + "Status", status),
                                new XElement(_smev + "Date", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                                new XElement(_smev + "ExchangeType", ServiceConfig.Custom.ExchangeType)),
                            new XElement(_smev + "MessageData",
                                new XAttribute(XNamespace.Xmlns + "NS4", _smev.ToString()),
                                appData,
                                appDocument)))));
            return response;
        }

        /// <summary>
        /// Sends the serialized envelope to SignXml with BodyId as the element to sign, then parses
        /// the returned XML. Parse throws on empty or malformed output, so callers get either an
        /// exception or a string.
        /// </summary>
        public async Task<string> Sign(ServiceRequest msg, XDocument document)
        {
            string docXml = document.ToString();
            string signedXml = await _signingApp.SignXml(
                msg.RequestId,
                ServiceConfig.Custom.SignServiceUrl,
                docXml,
                new[] { BodyId }, msg.LogContext);
            var xDocument = XDocument.Parse(signedXml);
            var signResult = xDocument.Root;
            if (signResult != null)
            {
                // ReplaceAttributes removes every existing attribute, so after signing the root
                // keeps exactly these three namespace declarations and Security keeps only actor
                // and its wsse declaration.
                signResult.ReplaceAttributes(
                    new XAttribute(XNamespace.Xmlns + "ds", _xmldsig.ToString()),
                    new XAttribute(XNamespace.Xmlns + "soapenv", _soapEnvelope.ToString()),
                    new XAttribute(XNamespace.Xmlns + "wsu", _u.ToString()));
                signResult.Element(_soapEnvelope + "Header")?.Element(_o + "Security")?.ReplaceAttributes(
                    new XAttribute(_soapEnvelope + "actor", "RSMEVAUTH"),
                    new XAttribute(XNamespace.Xmlns + "wsse", _o.ToString()));
            }
            return signResult?.ToString();
        }

        /// <summary>
        /// Writes the error text and saves the row at once; from then on the ticket query treats
        /// the request as failed.
        /// </summary>
        private void AddError(AsyncRequest asurRequest, string errorText)
        {
            asurRequest.ErrorText = errorText;
            _dal.UpdateAsyncRequest(asurRequest);
        }

        /// <summary>
        /// Returns the response content unchanged, which here is the signed envelope string or
        /// null.
        /// </summary>
        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            return serviceResponse.Content;
        }
    }
}
