/*
 * Settings for the paid-work adapter: remote endpoint, timeout and attempt count. The timeout is
 * serialized through ServiceTimeoutString as an XML duration, for example PT30S for 30 seconds.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace SelroTia.Services.S_017_001
{
    public class S_017_001_01_Config
    {
        public String EndpointAddress { get; set; }

        [XmlIgnore]
        public TimeSpan ServiceTimeout { get; set; }

        [Browsable(false)]
        [XmlElement("ServiceTimeout")]
        public string ServiceTimeoutString { get => XmlConvert.ToString(ServiceTimeout); set => ServiceTimeout = XmlConvert.ToTimeSpan(value); }

        public int TryCount { get; set; }
    }
}
