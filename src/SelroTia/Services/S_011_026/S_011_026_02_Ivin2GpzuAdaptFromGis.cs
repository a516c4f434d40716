/*
 * Outbound side for S_011_026_01 that builds a new GPZU_Out package instead of renaming the root.
 * It copies the delete flag and the children of GPZU from the incoming GPZU_In content. It adds
 * the ConfirmUID as requestID and the stored outer ID as documentID, and leaves out each optional
 * part that is empty.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using System.Xml.XPath;

using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_011_026
{
    /// <summary>
    /// Выдача информации по ИВ из «Плана ГПЗУ» в АИСУП
    /// </summary>
    public class S_011_026_02 : StandardOutService
    {
        public override string SupplierServiceName => "S_011_026_01";

        public S_011_026_02(IBusClient bus, IDal dal, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<S_011_026_02> xmlResolver) : base(bus, dal, logger, storage, xmlResolver) { }
        
        #region Overrides of StandardOutService

        /// <inheritdoc />
        protected override string GetDocumentResponse(Document document, string content)
        {
            var namespaceManager = new XmlNamespaceManager(new NameTable());
            namespaceManager.AddNamespace("s", "http://integration.example/MKA/GPZU_In/v1.0");
            var xDoc = XDocument.Parse(content);
            var gpzuElement = xDoc.XPathSelectElement("/s:GPZU_In/s:GPZU", namespaceManager);
            // Nodes() is lazy: it is read by Any() and again when the new GPZU element is built.
            // Because those nodes still belong to the source tree, LINQ to XML adds copies of
            // them.
            var gpzuNodes = gpzuElement?.Nodes();
            var deleteValue = xDoc.XPathSelectElement("/s:GPZU_In/s:delete", namespaceManager)?.Value;

            XNamespace docNamespace = "http://integration.example/MKA/GPZU_Out/v1.0";
            // Element order is fixed: requestID, then documentID, delete and GPZU, with each of
            // the last three only when present.
            var xOut = new XElement(docNamespace + "GPZU_Out",
                new XAttribute(XNamespace.Xmlns + "out", docNamespace.ToString()),
                new XElement(docNamespace + "requestID", document.ConfirmUID)
                );
            if (!string.IsNullOrEmpty(document.OuterDocumentID))
            {
                xOut.Add(new XElement(docNamespace + "documentID", document.OuterDocumentID));
            }
            if (!string.IsNullOrEmpty(deleteValue))
            {
                xOut.Add(new XElement(docNamespace + "delete", deleteValue));
            }
            if (gpzuNodes != null && gpzuNodes.Any())
            {
                xOut.Add(new XElement(docNamespace + "GPZU", gpzuNodes));
            }
            return xOut.ToString();
        }

        #endregion
    }
}
