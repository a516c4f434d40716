/*
 * Reads and builds SOAP 1.1 envelopes as strings. It pulls the WS-Security username and password,
 * the inner markup of the Header and Body, and the method name from the SOAPAction HTTP header,
 * and it wraps given header and body nodes back into an envelope. Each parsing method parses the
 * text afresh with XDocument.Parse, so malformed XML throws an XmlException. Each also binds the
 * envelope namespace to the prefix s for its XPath queries.
 */
using System;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Common
{
    public static class Soap
    {
        public static (string, string) ExtractUserNameAndPassword(string soapBody)
        {
            var xdoc = XDocument.Parse(soapBody);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsManager.AddNamespace("o", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            
            // The paths match only an Envelope at the document root with exactly the registered
            // namespaces, so either tuple item comes back null when its element is not found.
            var userNameElem = xdoc.XPathSelectElement("/s:Envelope/s:Header/o:Security/o:UsernameToken/o:Username", nsManager);
            var passwordElem = xdoc.XPathSelectElement("/s:Envelope/s:Header/o:Security/o:UsernameToken/o:Password", nsManager);
            return (userNameElem?.Value, passwordElem?.Value);
        }

        /// <summary>
        /// Parses SOAP header and returns SOAP method 
        /// </summary>
        /// <param name="headerDictionary">SOAP header with SOAPAction</param>
        /// <param name="supressErrors">Ignore all errors</param>
        /// <returns>SOAP method</returns>
        public static string ParseSoapHeader(IHeaderDictionary headerDictionary, bool supressErrors)
        {
            // With supressErrors set, a missing or empty SOAPAction yields null instead of an
            // ArgumentException, so callers must check for null.
            if (!headerDictionary.ContainsKey("SOAPAction"))
            {
                if (supressErrors)
                {
                    return null;
                }

                throw new ArgumentException("SOAPAction not set in headers");                
            }

            // Only the first value is used when the header carries several.
            var soapMethodNameHeader = headerDictionary["SOAPAction"].FirstOrDefault();

            if (string.IsNullOrEmpty(soapMethodNameHeader))
            {
                if (supressErrors)
                {
                    return null;
                }
                
                throw new ArgumentException("SOAPAction header is empty");
            }
            
            // SOAPAction is usually sent quoted, so "GetUser" in quotes becomes GetUser; only
            // quotes at the two ends are removed.
            return soapMethodNameHeader.Trim('"'); // Remove " symbols from method name
        }

        public static string ExtractBody(string soapBody)
        {
            var xdoc = XDocument.Parse(soapBody);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            var contentBody = xdoc.XPathSelectElement("/s:Envelope/s:Body", nsManager);
            if (contentBody == null)
            {
                return null;
            }

            // Child nodes, including text and comments, are concatenated as serialized XML without
            // the Body tags themselves; an empty Body gives an empty string, while a missing Body
            // gives null.
            var body = contentBody.Nodes().Aggregate("", (str, node) => str + node.ToString());
            return body;
        }

        /// <summary>
        /// Mirrors ExtractBody for the Header element, returning null when the envelope has no
        /// Header.
        /// </summary>
        public static string ExtractHeader(string soapBody)
        {
            var xdoc = XDocument.Parse(soapBody);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            var contentHeader = xdoc.XPathSelectElement("/s:Envelope/s:Header", nsManager);
            if (contentHeader == null)
            {
                return null;
            }

            var body = contentHeader.Nodes().Aggregate("", (str, node) => str + node.ToString());
            return body;
        }

        /// <summary>
        /// Wrap header and body elements into soap envelope
        /// </summary>
        /// <param name="headerElement"></param>
        /// <param name="bodyElement"></param>
        /// <returns></returns>
        public static string WrapIntoSoap(XNode headerElement, XNode bodyElement)
        {
            XNamespace xnsSoapEnv = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace xnsSoapEnc = "http://schemas.xmlsoap.org/soap/encoding/";
            XNamespace xnsXsd = "http://www.w3.org/2001/XMLSchema";
            XNamespace xnsXsi = "http://www.w3.org/2001/XMLSchema-instance";

            // Explicit xmlns attributes make the output use the soapenv, soapenc, xsd and xsi
            // prefixes instead of generated ones; all four are declared even when no child uses
            // them.
            var soapMessage =
                new XElement(
                    xnsSoapEnv + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenc", xnsSoapEnc),
                    new XAttribute(XNamespace.Xmlns + "soapenv", xnsSoapEnv),
                    new XAttribute(XNamespace.Xmlns + "xsd", xnsXsd),
                    new XAttribute(XNamespace.Xmlns + "xsi", xnsXsi));

                // Header is added before Body, the order SOAP requires, and a null node leaves
                // that element out entirely.
                if (headerElement != null)
                {
                    soapMessage.Add(new XElement(xnsSoapEnv + "Header", headerElement));
                }

                if (bodyElement != null)
                {
                    soapMessage.Add(new XElement(xnsSoapEnv + "Body", bodyElement));
                }
            

            // Serializing the XDocument this way produces indented markup without an XML
            // declaration.
            return new XDocument(soapMessage).ToString();
        }

        /// <summary>
        /// Throws XmlException for text that is not XML and ArgumentException when the root is not
        /// a SOAP 1.1 Envelope; it returns normally otherwise.
        /// </summary>
        public static void CheckIsSoap(string soapBody)
        {
            var xdoc = XDocument.Parse(soapBody);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            var soapEnvElement = xdoc.XPathSelectElement("/s:Envelope", nsManager);

            if (soapEnvElement == null)
            {
                throw new ArgumentException("Message is not a valid SOAP");
            }
        }
    }
}
