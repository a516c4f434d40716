/*
 * Differs from its U_ISOGD_Post siblings only in the configuration it is given. Its binaryData
 * extraction and SystemIDs translation are inherited.
 */
using Dal.PostgreSQL;
using SelroTia.Apps.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Storage.Mongo;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_ISOGD
{
    public class U_ISOGD_336 : U_ISOGD_Post
    {
        private readonly ServiceConfig<U_ISOGD_336, U_ISOGD_Config> U_ISOGD_336_Config;

        /// <summary>
        /// Custom is exposed as U_MKA_Config but created as U_ISOGD_Config, so the inherited cast
        /// finds the SystemIDs table.
        /// </summary>
        protected override U_MKA.U_MKA_Config Config => U_ISOGD_336_Config.Custom;

        public U_ISOGD_336(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage,
            ServiceXmlUrlResolver<U_ISOGD_336> xmlResolver, IMkaApp mkaApp, ServiceConfig<U_ISOGD_336, U_ISOGD_Config> serviceConfig) 
            : base(bus, dal, configCache, logger, storage, xmlResolver, mkaApp)
        {
            U_ISOGD_336_Config = serviceConfig;
        }
    }
}
