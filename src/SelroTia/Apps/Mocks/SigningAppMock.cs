/*
 * Implements ISigningApp without any cryptography. VerifyXml always reports success, and the PEM
 * and digest methods return constant strings. SignXml only inserts an empty signature skeleton.
 * Every method returns an already completed task.
 */
using SelroTia.Apps.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SelroTia.Apps.Mocks
{
    public class SigningAppMock : ISigningApp
    {
        /// <summary>
        /// Reports true for any input, even malformed XML, since the document is never parsed.
        /// </summary>
        public Task<bool> VerifyXml(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            return Task.FromResult(true);
        }

        public Task<string> SignXml(string requestId, string url, string xml, string[] signIds, IDictionary<string, object> logContext)
        {            
            var ns = (XNamespace)"http://www.w3.org/2000/09/xmldsig#";

            var nameTable = new NameTable();

            // The prefixes serve only the XPath query below and map to the SOAP envelope,
            // WS-Security and XML-DSig namespaces.
            var namespaceManager = new XmlNamespaceManager(nameTable);
            namespaceManager.AddNamespace("s1", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaceManager.AddNamespace("s2", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            namespaceManager.AddNamespace("s3", ns.NamespaceName);

            // Unlike VerifyXml, this throws XmlException on malformed input.
            var document = XDocument.Parse(xml);

            // Requires an existing Envelope/Header/Security/Signature path, and no missing element
            // is created.
            var signatureElement = document.XPathSelectElement("/s1:Envelope/s1:Header/s2:Security/s3:Signature", namespaceManager);
            if (signatureElement != null)
            {
                // AddFirst places SignedInfo and SignatureValue ahead of Signature's existing
                // children, leaving DigestValue and SignatureValue empty. signIds is ignored, and
                // the reference always targets #body.
                signatureElement.AddFirst(
                    new XElement(ns + "SignedInfo", 
                        new XElement(ns + "CanonicalizationMethod", 
                            new XAttribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#")),
                        new XElement(ns + "SignatureMethod",
                            new XAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411")),
                        new XElement(ns + "Reference",
                            new XAttribute("URI", "#body"),
                            new XElement(ns + "Transforms",
                                new XElement(ns + "Transform",
                                    new XAttribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#"))),
                            new XElement(ns + "DigestMethod",
                                new XAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#gostr3411")),
                            new XElement(ns + "DigestValue", ""))
                    ),
                    new XElement(ns + "SignatureValue", ""));
                // ToString re-indents the document and omits any XML declaration.
                return Task.FromResult(document.ToString());
            }
            // With no Signature element, the input comes back unchanged.
            return Task.FromResult(xml);
        }

        public Task<string> CreatePemSign(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            // Holds only the PEM begin and end markers.
            var result = @"-----BEGIN PKCS7-----
-----END PKCS7-----";
            return Task.FromResult(result);
        }

        public Task<string> GetDigestBase64(string requestId, string url, string xml, IDictionary<string, object> logContext)
        {
            return Task.FromResult("");
        }
    }
}
