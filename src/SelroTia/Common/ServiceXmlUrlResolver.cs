/*
 * Base for per-service resolvers: adds a mapping from a SOAP action to the XSD namespace of its
 * operation, and inherits schema fetching and caching unchanged.
 */
using SelroTia.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace SelroTia
{
    public abstract class ServiceXmlUrlResolver : FileXmlUrlResolver
    {
        public abstract string GetXsdNamespaceForOperation(string soapAction);

        protected ServiceXmlUrlResolver(IMemoryCache cache, IOptions<CacheConfig> cacheConfig,
            IOptions<WsdlConfig> wsdlConfig) : base(cache, cacheConfig, wsdlConfig)
        {
        }
    }
}
