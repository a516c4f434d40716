/*
 * Gives typed access to a service's stored XML configuration. The service name is resolved once
 * from an instance of T, the matching XML is read through IDal and deserialized to TConfig, and
 * the result is cached under that name for ConfigCacheTimeout.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Common;
using SelroTia.Configuration;
using SelroTia.Services;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Dal.PostgreSQL;

namespace SelroTia
{
    public class ServiceConfig<T, TConfig> where T : ServiceBase
    {
        private readonly IMemoryCache _cache;
        private readonly IOptions<CacheConfig> _cacheConfig;
        private readonly IDal _dal;
        private readonly Lazy<string> _serviceName;

        public ServiceConfig(IServiceProvider serviceProvider, IDal dal, IMemoryCache cache, IOptions<CacheConfig> cacheConfig)
        {
            _cache = cache;
            _cacheConfig = cacheConfig;
            _dal = dal;
            // Resolution waits until Custom is first read and runs only once per ServiceConfig. A
            // null instance yields a null name.
            _serviceName = new Lazy<string>(() => serviceProvider.CreateInstance<T>()?.Name);
        }

        public TConfig Custom => _cache.GetOrCreate(_serviceName.Value, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = _cacheConfig.Value.ConfigCacheTimeout;
            var xml = new XmlSerializer(typeof(TConfig));
            using (var reader = new StringReader(_dal.GetServiceConfig(_serviceName.Value)))
            {
                return (TConfig) xml.Deserialize(reader);
            }
        });
    }
}
