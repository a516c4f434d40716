/*
 * Configures one concrete GPZU get service. The service inherits all request handling from
 * GpzuGetService and differs only in its injected config. The config class adds the Act value,
 * which is passed to IGpzuApp on every fetch.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using Dal.PostgreSQL;
using SelroTia.Services.StandardGet;

namespace SelroTia.Services.GPZU_Get
{
    /// <summary>
    /// Standard get settings plus Act, which GpzuGetService reads by casting Config.
    /// </summary>
    public class GpzuGetServiceConfig : StandardGetConfig
    {
        public string Act { get; set; }
    }

    public class S_011_012_10 : GpzuGetService
    {
        private readonly ServiceConfig<S_011_012_10, GpzuGetServiceConfig> S_011_012_10_Config;

        /// <summary>
        /// The base class reads the endpoint, timeout, credentials and Act through this property on
        /// each request.
        /// </summary>
        protected override StandardGetConfig Config { get { return S_011_012_10_Config.Custom; } }
        public S_011_012_10(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage
            , ServiceXmlUrlResolver<S_011_012_10> xmlResolver, IGpzuApp gpzuApp, ServiceConfig<S_011_012_10, GpzuGetServiceConfig> serviceConfig)
            : base(bus, dal, configCache, logger, storage, xmlResolver, gpzuApp)
        {
            S_011_012_10_Config = serviceConfig;
        }
    }
}
