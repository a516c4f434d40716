/*
 * Parses a signed XML string, finds every XML-DSig Signature element in it, and checks each one
 * against the X.509 certificate that its KeyInfo points to through a WS-Security reference.
 * Parsing, signature loading and certificate lookup are chained Lazy values, so nothing is parsed
 * until Verify or AllUsedTokenHashes is first used, and parse errors surface there rather than in
 * the constructor. The document is loaded once and shared by every SmevSignedXml, and certificates
 * are keyed by the token id taken from each signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Common;
using Microsoft.IdentityModel.Tokens;

namespace SelroTia.Services.ASUR
{
    public class CryptoProSignedDocument
    {
        private readonly Lazy<SmevSignedXml[]> _signedElemets;
        private readonly Lazy<Dictionary<string, X509Certificate2>> _usedTokens;
        private const string WsSecurityWsseNamespaceUrl = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string WsSecurityWsuNamespaceUrl = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        public CryptoProSignedDocument(string xml)
        {
            var xmlDocument = new Lazy<XmlDocument>(() =>
            {
                // Whitespace is preserved so that the canonicalized content matches what was
                // signed; dropping it would change digests.
                XmlDocument document = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };
                document.LoadXml(xml);
                return document;
            });
            _signedElemets = new Lazy<SmevSignedXml[]>(() => xmlDocument.Value.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)
                .Cast<XmlElement>()
                .Select(e =>
                {
                    // Every signature is bound to the same whole document, so its references can
                    // resolve elements anywhere in it.
                    var signedXml = new SmevSignedXml(xmlDocument.Value);
                    signedXml.LoadXml(e);
                    return signedXml;
                })
                .ToArray());
            _usedTokens = new Lazy<Dictionary<string, X509Certificate2>>(() => _signedElemets
                .Value
                .Select(signedElement => (signedElement: signedElement, tokenId: GetTokenId(signedElement)))
                .ToDictionary(t => t.tokenId, t =>
                {
                    // The overridden GetIdElement finds the token by its wsu:Id, and its text is
                    // read as the Base64 certificate bytes.
                    var el = t.signedElement.GetIdElement(xmlDocument.Value, t.tokenId);
                    if (el == null)
                    {
                        throw new XmlException("Не удалось найти сертификат");
                    }

                    return new X509Certificate2(Convert.FromBase64String(el.InnerText));
                }));

        }

        private string GetTokenId(SmevSignedXml signedElement)
        {
            // Only the first wsse:Reference inside KeyInfo is used.
            var references = signedElement.KeyInfo.GetXml().GetElementsByTagName("Reference", WsSecurityWsseNamespaceUrl);
            if (references.Count == 0)
            {
                throw new XmlException("Не удалось найти ссылку на сертификат");
            }

            var uri = ((XmlElement)references[0]).GetAttribute("URI");
            if (string.IsNullOrEmpty(uri) || uri[0] != '#')
            {
                throw new XmlException("У сертификата не задан URI");
            }

            // Strips the leading '#', so "#X509-1" gives the id "X509-1".
            return uri.Substring(1);
        }

        /// <summary>
        /// Gives one Hasher.GetMD5 result of the raw certificate bytes for each distinct token.
        /// </summary>
        public string[] AllUsedTokenHashes => _usedTokens.Value.Select(t => Hasher.GetMD5(t.Value.RawData)).ToArray();

        public void Verify()
        {
            // Stops at the first invalid signature. If the document holds no signatures, the check
            // passes.
            foreach (SmevSignedXml signedElement in _signedElemets.Value)
            {
                bool signed = signedElement.CheckSignature(_usedTokens.Value[GetTokenId(signedElement)].PublicKey.Key);
                if (!signed)
                {
                    throw new SecurityTokenDecryptionFailedException("Подпись не верна");
                }
            }
        }

        private class SmevSignedXml : SignedXml
        {
            public SmevSignedXml(XmlDocument document) : base(document)
            {
            }

            /// <summary>
            /// Matches on the wsu:Id attribute and returns the first match in document order, or
            /// null if there is none.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                XmlNamespaceManager nsManager = new XmlNamespaceManager(document.NameTable);
                nsManager.AddNamespace("wsu", WsSecurityWsuNamespaceUrl);
                foreach (XmlElement element in document.SelectNodes("//*[@wsu:Id]", nsManager))
                {
                    if (element.GetAttribute("Id", WsSecurityWsuNamespaceUrl) == idValue)
                    {
                        return element;
                    }
                }

                return null;
            }
        }
    }
}
