/*
 * Outbound service for one configured document type that answers with an AGRPackageOut package.
 * The base class selects it through DocumentType, read from this service's config.
 * GetDocumentResponse turns the envelope's document text into the package.
 */
using SelroTia.Services.StandardInOut;
using RawRabbit;
using RawRabbit.Exceptions;
using Common;
using Dal.PostgreSQL.Entity;
using System.Xml.Linq;
using Dal.PostgreSQL;
using Microsoft.Extensions.Caching.Memory;
using Storage.Mongo;
using Microsoft.Extensions.Logging;

namespace SelroTia.Services.U_007_283_300
{
    public class U_007_284_OUT : U_007_283_300_OUT
    {
        protected readonly ServiceConfig<U_007_284_OUT, U_007_283_300_OutConfig> U_007_284_OutConfig;

        protected override string DocumentType => U_007_284_OutConfig.Custom.DocumentType;

        XNamespace _out = "http://bus.ugd.mos.ru/007/AGRPackageOut/v1.0";

        public U_007_284_OUT(
            IBusClient bus,
            IDal dal,
            IMemoryCache configCache,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<U_007_284_OUT> xmlResolver,
            ServiceConfig<U_007_284_OUT, U_007_283_300_OutConfig> serviceConfig) :
            base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            U_007_284_OutConfig = serviceConfig;
        }

        /// <summary>
        /// The root declares the out prefix and holds these children in order: requestID from
        /// ConfirmUID, documentID from OuterDocumentNumber (the field inbound GetDocument fills
        /// from NumberField), and a delete flag fixed at 0. Last comes the payload returned by
        /// GetReplacedRootElement under the name AGRDocData. A null identifier is ignored by the
        /// XElement constructor, giving an empty element rather than an error.
        /// </summary>
        protected override string GetDocumentResponse(Document document, string content)
        {
            var docContent = GetDocumentContent(content);
            var doc = new XDocument(
                new XElement(_out + "AGRPackageOut",
                    new XAttribute(XNamespace.Xmlns + "out", _out),
                    new XElement(_out + "requestID", document.ConfirmUID),
                    new XElement(_out + "documentID", document.OuterDocumentNumber),
                    new XElement(_out + "delete", 0),
                    GetReplacedRootElement(docContent, _out, "AGRDocData")));

            return doc.ToString();
        }
    }
}
