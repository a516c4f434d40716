/*
 * Settings for a StandardGet service: endpoint, call timeout and anonymous credentials. The
 * timeout passes through ServiceTimeoutString as an XML duration such as PT30S, while
 * XmlSerializer skips the TimeSpan itself.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace SelroTia.Services.StandardGet
{
    public class StandardGetConfig
    {
        public string EndpointAddress { get; set; }

        [XmlIgnore]
        public TimeSpan ServiceTimeout { get; set; }

        [Browsable(false)]
        [XmlElement("ServiceTimeout")]
        public string ServiceTimeoutString
        {
            get { return System.Xml.XmlConvert.ToString(ServiceTimeout); }
            set { ServiceTimeout = System.Xml.XmlConvert.ToTimeSpan(value); }
        }

        public string AnonymousLogin { get; set; }
        public string AnonymousPassword { get; set; }
    }
}
