/*
 * Holds the settings of the ODOPM integration: endpoint and signing and verifying service
 * addresses, credentials, and two timeouts. XmlSerializer skips each TimeSpan and instead writes
 * and reads it through a string twin in XML duration form.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace SelroTia.Services.ODOPM
{
    public class OdopmConfig
    {
        public string OdopmEndpointAddress { get; set; }
        public string OdopmDictionaryEndpointAddress { get; set; }
        public string SigningServiceUrl { get; set; }
        public string VerifyingServiceUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        [XmlIgnore]
        public TimeSpan DictionaryCacheTimeout { get; set; }

        [Browsable(false)]
        [XmlElement("DictionaryCacheTimeout")]
        public string DictionaryCacheTimeoutString
        {
            // XmlConvert uses the ISO 8601 duration format. For example, 90 seconds is written as
            // PT1M30S, and that text parses back to the same TimeSpan. A malformed value makes the
            // setter throw.
            get { return System.Xml.XmlConvert.ToString(DictionaryCacheTimeout); }
            set { DictionaryCacheTimeout = System.Xml.XmlConvert.ToTimeSpan(value); }
        }

        [XmlIgnore]
        public TimeSpan OdopmServiceTimeout { get; set; }

        [Browsable(false)]
        [XmlElement("OdopmServiceTimeout")]
        public string OdopmServiceTimeoutString
        {
            get { return System.Xml.XmlConvert.ToString(OdopmServiceTimeout); }
            set { OdopmServiceTimeout = System.Xml.XmlConvert.ToTimeSpan(value); }
        }
    }
}
