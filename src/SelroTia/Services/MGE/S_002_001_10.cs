/*
 * A concrete MGE get service. It uses the plain StandardGetConfig, with no extra settings, and
 * MgeGetService does all of the request checking and fetching.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using Dal.PostgreSQL;
using SelroTia.Services.StandardGet;
namespace SelroTia.Services.MGE
{
    public class S_002_001_10 : MgeGetService
    {
        private readonly ServiceConfig<S_002_001_10, StandardGetConfig> S_002_001_10_Config;

        /// <summary>
        /// MgeGetService reads the endpoint address and timeout through this property on each
        /// fetch.
        /// </summary>
        protected override StandardGetConfig Config { get { return S_002_001_10_Config.Custom; } }
        public S_002_001_10(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage
            , ServiceXmlUrlResolver<S_002_001_10> xmlResolver, IMgeApp mgeApp, ServiceConfig<S_002_001_10, StandardGetConfig> serviceConfig)
            : base(bus, dal, configCache, logger, storage, xmlResolver, mgeApp)
        {
            S_002_001_10_Config = serviceConfig;
        }
    }
}
