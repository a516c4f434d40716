/*
 * Registers one ISOGD outbound case type as its own injectable service. All behaviour comes from
 * U_ISOGD_CONF_Out; this class only overrides CaseType with a value from a configuration object
 * whose generic type is bound to this class.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RawRabbit;
using Common;
using Dal.PostgreSQL;
using MongoDB.Bson;
using Storage.Mongo;
using SelroTia.Services.ISOGD;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_ISOGD
{
    public class U_ISOGD_349_Out : U_ISOGD_CONF_Out
    {
        protected readonly ServiceConfig<U_ISOGD_349_Out, U_ISOGD_CONF_OutConfig> U_ISOGD_349_OutConfig;
        /// <summary>
        /// The field is assigned only after the base constructor returns, so CaseType must not be
        /// read during base construction.
        /// </summary>
        protected override string CaseType => U_ISOGD_349_OutConfig.Custom.CaseType;

        public U_ISOGD_349_Out(IBusClient bus, IDal dal, IMemoryCache configCache, ILoggerFactory logger, StorageMongo storage, ServiceXmlUrlResolver<U_ISOGD_349_Out> xmlResolver, ServiceConfig<U_ISOGD_349_Out, U_ISOGD_CONF_OutConfig> serviceConfig) : base(bus, dal, configCache, logger, storage, xmlResolver)
        {
            U_ISOGD_349_OutConfig = serviceConfig;
        }
    }
}
