/*
 * A concrete MGSN get service whose only difference from its siblings is DocType 3 and its own
 * injected config. All request handling is inherited from MgsnGetService, which forwards that
 * DocType on every IMgsnApp fetch.
 */
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;
using Dal.PostgreSQL;
using SelroTia.Services.StandardGet;
namespace SelroTia.Services.MGSN
{
    public class S_001_003_10 : MgsnGetService
    {
        private readonly ServiceConfig<S_001_003_10, StandardGetConfig> S_001_003_10_Config;

        protected override int DocType { get { return 3; } }
        /// <summary>
        /// MgsnGetService reads the endpoint address and timeout through this property on each
        /// fetch.
        /// </summary>
        protected override StandardGetConfig Config { get { return S_001_003_10_Config.Custom; } }
        public S_001_003_10(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage
            , ServiceXmlUrlResolver<S_001_003_10> xmlResolver, IMgsnApp mgsnApp, ServiceConfig<S_001_003_10, StandardGetConfig> serviceConfig)
            : base(bus, dal, configCache, logger, storage, xmlResolver, mgsnApp)
        {
            S_001_003_10_Config = serviceConfig;
        }
    }
}
