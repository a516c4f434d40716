/*
 * Receives inbound SOAP messages, turns each into a stored document and answers with a
 * receiveMessage response. GetDocument reads the envelope's documentType and finds the matching
 * entry in the custom config. It then parses the XML text carried in the document element, moves
 * it into the configured schema namespace if it has none, and validates it. Finally it fills the
 * outer ID, number and date from the envelope and the configured field paths. CorrectMessage
 * replaces the caller's credentials with the configured anonymous pair, and the config classes at
 * the end define the entries GetDocument matches against.
 */
using System;
using System.Linq;
using SelroTia.Services.StandardInOut;
using RawRabbit;
using RawRabbit.Exceptions;
using Common;
using Dal.PostgreSQL.Entity;
using System.Xml.Linq;
using Dal.PostgreSQL;
using System.Xml;
using Storage.Mongo;
using Microsoft.Extensions.Logging;
using System.Xml.Schema;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.IO;
using System.Globalization;

namespace SelroTia.Services.U_007_283_300
{
    public class U_007_283_300 : StandardInService
    {
        protected readonly IMemoryCache _configCache;
        #region Path from main method

        /// <summary>
        /// Built from the same namespace as _message, with the receiveMessage operation name
        /// appended.
        /// </summary>
        protected override string PublishRequestType => "http://MessagingSystemLibrary/MessageListenerInterface/receiveMessage";

        /// <summary>
        /// Custom.Documents drives the type lookup in GetDocument, and Custom.AnonymousLogin and
        /// AnonymousPassword are applied in CorrectMessage.
        /// </summary>
        protected readonly ServiceConfig<U_007_283_300, U_007_283_300_InConfig> U_007_283_300_InConfig;

        /// <summary>
        /// Namespace of the receiveMessageResponse element built in GetResponseContent.
        /// </summary>
        XNamespace _message = "http://MessagingSystemLibrary/MessageListenerInterface";

        public U_007_283_300(
            IBusClient bus,
            IDal dal,
            IMemoryCache configCache,
            ILoggerFactory loggerFactory,
            StorageMongo storage,
            ServiceXmlUrlResolver<U_007_283_300> xmlResolver,
            ServiceConfig<U_007_283_300, U_007_283_300_InConfig> serviceConfig) :
            base(bus, dal, loggerFactory, storage, xmlResolver)
        {
            _configCache = configCache;
            U_007_283_300_InConfig = serviceConfig;
        }

        /// <summary>
        /// Each failure throws rather than returning a partial document. An unknown or missing type
        /// raises ArgumentException, malformed XML or a missing document element makes
        /// XElement.Parse throw, and an unparseable date makes DateTime.Parse throw.
        /// </summary>
        protected override Document GetDocument(string content)
        {
            var elements = XElement.Parse(content);
            var docType = elements.Element("documentType");

            if (docType == null || U_007_283_300_InConfig.Custom.Documents == null)
                throw new ArgumentException("Неизвестный тип документа");

            // The match ignores case, so a documentType of "agr" selects an entry whose Type is
            // "AGR". When entries repeat, the first one in config order wins.
            var type = U_007_283_300_InConfig.Custom.Documents.FirstOrDefault(d => d.Type.ToUpper() == docType.Value.ToUpper());

            if (type == null)
                throw new ArgumentException("Неизвестный тип документа");

            // The document element carries the payload as text, so its Value is parsed a second
            // time as a separate XML tree. If the element is absent, the null result makes
            // XElement.Parse throw.
            var docContent = GetDocumentContent(content);
            var docContentElements = XElement.Parse(docContent);

            // Only the root is moved into the schema namespace, and its children keep their parsed
            // names. That is why GetFieldValue tries plain names before namespaced ones.
            if (String.IsNullOrEmpty(docContentElements.Name.NamespaceName))
            {
                docContentElements.Add(new XAttribute(XNamespace.Xmlns + "n2", type.Schema));
                docContentElements.Name = ((XNamespace)type.Schema) + docContentElements.Name.LocalName;
            }
            // Validation runs on the rebuilt element, so the namespace fix-up above must come
            // first for a namespace-less payload to be checked against type.Schema.
            Xsd.ValidateXsdSchemas(docContentElements.ToString(), new[] { type.Schema }, _xmlResolver, XmlSeverityType.Warning);

            var document = base.GetDocument(content);
            // A missing messageID leaves OuterDocumentID null instead of failing.
            document.OuterDocumentID = elements.Element("messageID")?.Value;
            if (!String.IsNullOrEmpty(type.NumberField))
            {
                document.OuterDocumentNumber = GetFieldValue(docContentElements, type.Schema, type.NumberField);
            }
            if (!String.IsNullOrEmpty(type.DateField))
            {
                var outerDateTime = GetFieldValue(docContentElements, type.Schema, type.DateField);
                // A date path that finds nothing leaves OuterDateTime unset. A found value is
                // parsed with the invariant culture and converted to UTC, so a time with a +03:00
                // offset is shifted back three hours.
                if (outerDateTime != null)
                    document.OuterDateTime = DateTime.Parse(outerDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }

            return document;
        }

        protected override void CorrectMessage(ServiceRequest msg)
        {
            // Credentials on the incoming request are always overwritten, so every request runs
            // under the configured anonymous account.
            msg.UserName = U_007_283_300_InConfig.Custom.AnonymousLogin;
            msg.Password = U_007_283_300_InConfig.Custom.AnonymousPassword;
        }

        public override string GetResponseContent(ServiceResponse serviceResponse)
        {
            if (!serviceResponse.IsSystemEvent) return base.GetResponseContent(serviceResponse);

            // Only a system event with result code 000 gets the custom receiveMessageResponse with
            // a PROCESSED status, and the status child has no namespace. Every other case uses the
            // base rendering.
            if (serviceResponse.ResultCode == "000")
                return Soap.WrapIntoSoap(null, new XElement(_message + "receiveMessageResponse", new XElement("status", "PROCESSED")));

            return base.GetResponseContent(serviceResponse);
        }

        #endregion

        /// <summary>
        /// Returns the text of the envelope's document element, or null when that element is
        /// missing.
        /// </summary>
        private string GetDocumentContent(string content)
        {
            return XElement.Parse(content).Element("document")?.Value;
        }

        /// <summary>
        /// Walks a slash-separated path down from the given element, one child per segment, trying
        /// the plain name before the name in nmsp. For "Header/Number" it finds Header under the
        /// root, then Number under Header. Once a step finds nothing, the loop stops and null is
        /// returned.
        /// </summary>
        private string GetFieldValue(XElement element, XNamespace nmsp, string path)
        {
            var paths = path.Split('/');
            foreach (var field in paths)
            {
                if(element == null) break;
                var node = element.Element(field);
                if (node == null)
                    node = element.Element(nmsp + field);
                element = node;
            }

            return element?.Value;
        }

    }

    public class U_007_283_300_InConfig
    {
        public string AnonymousLogin { get; set; }

        public string AnonymousPassword { get; set; }

        /// <summary>
        /// Entries appear as repeated Document elements directly under the config element, with no
        /// wrapping array element.
        /// </summary>
        [XmlElement("Document")]
        public U_007_283_300_Document[] Documents { get; set; }
    }

    /// <summary>
    /// One accepted document type. Type is compared case-insensitively with documentType, and
    /// Schema serves as both the payload namespace and the validation schema. NumberField and
    /// DateField are slash-separated paths below the payload root, and an empty path skips that
    /// extraction.
    /// </summary>
    public class U_007_283_300_Document
    {
        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string Schema { get; set; }

        [XmlAttribute]
        public string NumberField { get; set; }

        [XmlAttribute]
        public string DateField { get; set; }
    }
}
