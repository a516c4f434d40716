/*
 * Holds settings for the S_002_001_03 service. They are shaped for XmlSerializer, where each
 * TimeSpan is ignored and carried through a string property with the same element name.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace SelroTia.Services.S_002_001_03
{
    public class S_002_001_03Config
    {
        public string AnonymusLogin { get; set; }
        public string AnonymusPassword { get; set; }
        public string VerifyingServiceUrl { get; set; }
        public string SignServiceUrl { get; set; }
        public string PemCertServiceUrl { get; set; }
        public string DigestServiceUrl { get; set; }
        public string SenderCode { get; set; }
        public string SenderName { get; set; }
        public string RecipientCode { get; set; }
        public string RecipientName { get; set; }
        public string OriginatorCode { get; set; }
        public string OriginatorName { get; set; }
        public string ServiceMnemonic { get; set; }
        public string ServiceVersion { get; set; }
        public string TypeCode { get; set; }
        public string ExchangeType { get; set; }
        public string ResponsibleLastName { get; set; }
        public string ResponsibleFirstName { get; set; }
        public string ResponsiblePhone { get; set; }
        public string ResponsibleEmail { get; set; }
        public string DepartmentName { get; set; }

        public string MgeUrl { get; set; }

        /// <summary>
        /// XmlSerializer does not map TimeSpan to a readable value, so the string property below
        /// carries it.
        /// </summary>
        [XmlIgnore]
        public System.TimeSpan MgeTimeout {get; set;}

        [Browsable(false)]
        [XmlElement("MgeTimeout")]
        public string  MgeTimeoutString
        {
            get { return XmlConvert.ToString(this.MgeTimeout); }
            set { this.MgeTimeout = XmlConvert.ToTimeSpan(value);}
        }

        public string TshedUrl { get; set; }
        public string TshedUserName { get; set; }
        public string TshedPassword { get; set; }
        
        [XmlIgnore]
        public System.TimeSpan TshedTimeout {get; set;}

        [Browsable(false)]
        [XmlElement("TshedTimeout")]
        public string  TshedTimeoutString
        {
            get { return XmlConvert.ToString(this.TshedTimeout); }
            set { this.TshedTimeout = XmlConvert.ToTimeSpan(value);}
        }
        
    }
}
