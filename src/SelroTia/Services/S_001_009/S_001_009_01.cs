/*
 * Fills the Document for an incoming PrescriptionMGSNPackageIn package, and cleans its content.
 * GetDocument reads documentID, OrderNum and a date taken from the document header. CorrectMessage
 * removes xsi:schemaLocation from the root and writes the result back into the request.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Dal.PostgreSQL;
using Dal.PostgreSQL.Entity;
using SelroTia.Services.StandardInOut;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

namespace SelroTia.Services.S_001_009
{
    public class S_001_009_01 : StandardInService
    {
        public S_001_009_01(IBusClient bus, IDal dal, ILoggerFactory logger,StorageMongo storage, ServiceXmlUrlResolver<S_001_009_01> xmlResolver)
            : base(bus, dal, logger, storage, xmlResolver)
        {
        }

        protected override Document GetDocument(string content)
        {
            var document = base.GetDocument(content);

            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("s1", "http://issk.ugd.mos.ru/MGSN/PrescriptionMGSNPackageIn/v1.0");
            nsm.AddNamespace("s2", "http://issk.ugd.mos.ru/MGSN/PrescriptionMGSN/v1.0");
            // A third namespace is needed because DocDate sits in the shared header element, not
            // in the prescription namespace.
            nsm.AddNamespace("s3", "http://issk.ugd.mos.ru/MGSN/HeaderControlCommonForm/v1.0");

            var doc = XDocument.Parse(content);
            document.OuterDocumentID = doc.XPathSelectElement("/s1:PrescriptionMGSNPackageIn/s1:documentID", nsm)?.Value;
            document.OuterDocumentNumber = doc.XPathSelectElement("/s1:PrescriptionMGSNPackageIn/s1:PrescriptionMGSN/s2:DocContent/s2:OrderNum", nsm)?.Value;

            // The date comes from DocHeader, not DocContent as in the other services. If it is
            // missing, OuterDateTime is left as the base set it, and an empty value throws a
            // FormatException.
            var date = doc.XPathSelectElement("/s1:PrescriptionMGSNPackageIn/s1:PrescriptionMGSN/s2:DocHeader/s3:DocDate", nsm)?.Value;
            if (date != null)
            {
                document.OuterDateTime = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            
            return document;
        }

        protected override void CorrectMessage(ServiceRequest msg)
        {
            XDocument doc = XDocument.Parse(msg.Content);

            XmlNamespaceManager nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("a", "http://issk.ugd.mos.ru/MGSN/PrescriptionMGSNPackageIn/v1.0");

            XElement root = doc.XPathSelectElement("/a:PrescriptionMGSNPackageIn", nsm);
            // If the root name or namespace does not match, the request content is left untouched.
            if (root != null)
            {
                XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
                // The ?. makes removal a no-op when the attribute is absent. Even then, the
                // content below is still rewritten.
                root.Attribute(xsi + "schemaLocation")?.Remove();

                // XDocument.ToString reindents the XML and leaves out any XML declaration, so the
                // stored content can differ from the received text even when nothing was removed.
                msg.Content = doc.ToString();
            }
        }
    }
}
