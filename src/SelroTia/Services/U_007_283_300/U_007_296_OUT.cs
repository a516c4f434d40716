/*
 * Outbound service that answers with a PPTPackageOut package built from two namespaces. The config
 * supplies the accepted document type. The document identifier is taken from the payload's
 * registrationNumber, and the payload body is moved from the wrapper namespace into a second one.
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
    public class U_007_296_OUT : U_007_283_300_OUT
    {
        protected readonly ServiceConfig<U_007_296_OUT, U_007_283_300_OutConfig> U_007_296_OutConfig;

        protected override string DocumentType => U_007_296_OutConfig.Custom.DocumentType;

        /// <summary>
        /// Namespace of the package wrapper and of the PPTDocData element itself.
        /// </summary>
        XNamespace _packageOut = "http://bus.ugd.mos.ru/007/PPTPackageOut/v1.0";
        /// <summary>
        /// Namespace that each element below PPTDocData is moved into.
        /// </summary>
        XNamespace _out = "http://bus.ugd.mos.ru/007/PPT/v1.0";

        public U_007_296_OUT(
            IBusClient bus,
            IDal dal,
            IMemoryCache configCache,
            ILoggerFactory logger,
            StorageMongo storage,
            ServiceXmlUrlResolver<U_007_284_OUT> xmlResolver,
            ServiceConfig<U_007_296_OUT, U_007_283_300_OutConfig> serviceConfig) :
            base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            U_007_296_OutConfig = serviceConfig;
        }

        protected override string GetDocumentResponse(Document document, string content)
        {
            var docContent = GetDocumentContent(content);
            // registrationNumber is looked up as a namespace-less child of the payload root. When
            // it is absent, regNo is null and documentID ends up empty.
            var regNo = XElement.Parse(docContent).Element("registrationNumber")?.Value;
            // The returned PPTDocData element keeps the _packageOut namespace. The loop renames
            // only its descendants into _out with the same local names, and attributes keep their
            // names.
            var docData = GetReplacedRootElement(docContent, _packageOut, "PPTDocData", null, true);
            foreach (XElement node in docData.Descendants())
            {
                node.Name = _out + node.Name.LocalName;
            }
            // Declaring out and out2 on the root makes the serialized package use those prefixes
            // for payload and wrapper elements.
            var doc = new XDocument(
                new XElement(_packageOut + "PPTPackageOut",
                    new XAttribute(XNamespace.Xmlns + "out", _out),
                    new XAttribute(XNamespace.Xmlns + "out2", _packageOut),
                    new XElement(_packageOut + "requestID", document.ConfirmUID),
                    new XElement(_packageOut + "documentID", regNo),
                    new XElement(_packageOut + "delete", 0),
                    docData));

            return doc.ToString();
        }
    }
}
