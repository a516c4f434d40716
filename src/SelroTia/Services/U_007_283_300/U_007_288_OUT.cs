/*
 * Outbound service that answers with a GPZUPackageOut package built from two namespaces. The
 * config supplies the accepted document type. Unlike the single-namespace packages, the document
 * identifier is read from the payload's own header, and the payload body is moved into a second
 * namespace.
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
    public class U_007_288_OUT : U_007_283_300_OUT
    {
        protected readonly ServiceConfig<U_007_288_OUT, U_007_283_300_OutConfig> U_007_288_OutConfig;

        protected override string DocumentType => U_007_288_OutConfig.Custom.DocumentType;

        /// <summary>
        /// Namespace of the package wrapper and of the GPZUDocData element itself.
        /// </summary>
        XNamespace _packageOut = "http://bus.ugd.mos.ru/007/GPZUPackageOut/v1.0";
        /// <summary>
        /// Namespace that each element below GPZUDocData is moved into.
        /// </summary>
        XNamespace _out = "http://bus.ugd.mos.ru/007/GPZU/v1.0";
        /// <summary>
        /// Namespace the incoming payload uses for DocHeader and ParentID.
        /// </summary>
        XNamespace _in = "http://xmlns.oracle.com/MSG_GPZU_Doc";

        public U_007_288_OUT(
            IBusClient bus, 
            IDal dal,
            IMemoryCache configCache,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<U_007_284_OUT> xmlResolver,
            ServiceConfig<U_007_288_OUT, U_007_283_300_OutConfig> serviceConfig) :
            base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            U_007_288_OutConfig = serviceConfig;
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            // DocHeader must be present in the _in namespace, or the chained Element call throws.
            // A missing ParentID only leaves documentID empty.
            var docContent = GetDocumentContent(content);
            // Идентификатор родительского документа
            var parentId = XElement.Parse(docContent).Element(_in + "DocHeader").Element(_in + "ParentID")?.Value;
            // The returned element stays in _packageOut as GPZUDocData. The loop below renames
            // only its descendants, giving each one the _out namespace with its original local
            // name. Attributes are left untouched.
            var docData = GetReplacedRootElement(docContent, _packageOut, "GPZUDocData", null, true);
            foreach (XElement node in docData.Descendants())
            {
                node.Name = _out + node.Name.LocalName;
            }
            // Both prefixes are declared on the root, so the serialized output uses out for
            // payload elements and out2 for the package wrapper.
            var doc = new XDocument(
                new XElement(_packageOut + "GPZUPackageOut",
                    new XAttribute(XNamespace.Xmlns + "out", _out),
                    new XAttribute(XNamespace.Xmlns + "out2", _packageOut),                    
                    new XElement(_packageOut + "requestID", document.ConfirmUID),
                    new XElement(_packageOut + "documentID", parentId),
                    new XElement(_packageOut + "delete", 0),
                    docData));

            return doc.ToString();
        }
    }
}
