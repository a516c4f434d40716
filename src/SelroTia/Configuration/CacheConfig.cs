/*
 * Holds cache lifetimes as TimeSpan values for XSD, WSDL and configuration entries.
 */
using System;
namespace SelroTia.Configuration
{
    public class CacheConfig
    {
        public TimeSpan XsdCacheTimeout { get; set; }

        public TimeSpan WsdlCacheTimeout { get; set; }

        public TimeSpan ConfigCacheTimeout { get; set; }
    }
}
