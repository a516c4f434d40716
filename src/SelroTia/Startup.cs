/*
 * Sets up the web host in two stages that the host calls in order. ConfigureServices registers MVC
 * with XML formatters and binds option sections. It wraps the RawRabbit message bus parts in
 * profiling decorators, registers the data stores and XML resolvers, and picks mock or real app
 * implementations from the environment name. Configure then loads NLog settings, logs lifecycle
 * events and builds the request pipeline. Both stages read the configuration and hosting
 * environment kept by the constructor, and every app interface and the database layer resolve to a
 * Profiled wrapper around a concrete or mock instance.
 */
using System;
using System.Globalization;
using System.IO;
using SelroTia.Apps.Implementations;
using SelroTia.Apps.Interfaces;
using SelroTia.Apps.Mocks;
using SelroTia.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RawRabbit.ErrorHandling;
using RawRabbit.Extensions.Client;
using RawRabbit.Logging;
using RawRabbit.Logging.NLog;
using RawRabbit.Serialization;
using Storage.Mongo;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RawRabbit.Channel;
using RawRabbit.Channel.Abstraction;
using RawRabbit.Common;
using RawRabbit.Configuration;
using RawRabbit.Consumer.Abstraction;
using SelroTia.Profiling;
using SelroTia.Profiling.RabbitMQ.Client;
using SelroTia.Profiling.RawRabbit;
using SelroTia.Profiling.RawRabbit.Channel;
using SelroTia.Profiling.RawRabbit.Common;
using SelroTia.Profiling.RawRabbit.Consumer.Eventing;
using SelroTia.Profiling.RawRabbit.ErrorHandling;
using SelroTia.RabbitMQ.Client;
using SelroTia.Messaging.ErrorHandling;
using Microsoft.AspNetCore.Mvc.Formatters;
using Dal.PostgreSQL;
using NLog.Web;
using System.Xml;
using SelroTia.Services;
using Microsoft.Extensions.Caching.Memory;
using StackExchange.Profiling;

namespace SelroTia
{
    public class Startup
    {
        /// <summary>
        /// Stores the configuration and hosting environment the host passes in; ConfigureServices
        /// uses them later to read option sections, pick the RawRabbit file name and choose mock or
        /// real apps.
        /// </summary>
        public Startup(IConfiguration configuration, IHostingEnvironment environment)
        {
            Configuration = configuration;
            Environment = environment;
        }

        public IConfiguration Configuration { get; }
        public IHostingEnvironment Environment { get; }

        /// <summary>
        /// Registrations here run before Configure, so everything Configure resolves must be added
        /// in this method.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // Endpoint routing is turned off so that UseMvc in Configure runs the classic MVC
            // router. With RespectBrowserAcceptHeader and the XML formatters, a request's Accept
            // header can choose XML over JSON for both request bodies and responses.
            services.AddMvc(config =>
                {
                    config.EnableEndpointRouting = false;
                    config.RespectBrowserAcceptHeader = true;
                    config.InputFormatters.Add(new XmlSerializerInputFormatter(config));
                    config.OutputFormatters.Add(new XmlSerializerOutputFormatter());
                }
            );
            services.AddOptions();

            // Custom MiniProfiler timings are recorded without a stack trace snippet.
            MiniProfiler.DefaultOptions.ExcludeStackTraceSnippetFromCustomTimings = true;

            #region Configure options
            // These sections are bound lazily: the factories below read them through IOptions only
            // when a service is first resolved.
            services.Configure<ConnectionStrings>(Configuration.GetSection("ConnectionStrings"));
            services.Configure<WsdlConfig>(Configuration.GetSection("Wsdl"));
            services.Configure<CacheConfig>(Configuration.GetSection("Cache"));
            services.Configure<MongoConfig>(Configuration.GetSection("Mongo"));
            #endregion

            #region RawRabbit
            // The first lambda adds an optional environment-specific JSON file to RawRabbit's
            // configuration; the second edits RawRabbit's own service collection before its client
            // is built.
            services.AddRawRabbit(
                cfg => cfg.AddJsonFile($"rawrabbit.{Environment.EnvironmentName}.json", true),
                isc =>
                {
                    isc.AddSingleton<global::RawRabbit.Logging.ILoggerFactory>(new global::RawRabbit.Logging.NLog.LoggerFactory(loggerName => NLog.LogManager.GetLogger("RawRabbit." + loggerName)));

                    isc.AddTransient<IConsumerFactory, ProfiledEventingBasicConsumerFactory>();

                    isc.AddTransient<ErrorHandlingStrategy>();
                    isc.AddTransient<IErrorHandlingStrategy>(isp =>
                        new ProfiledErrorHandlingStrategy(isp.GetService<ErrorHandlingStrategy>()));

                    // Each decorator follows the same order. A temporary provider is built from
                    // the registrations so far, the current implementation is resolved, and then a
                    // wrapper is registered; the later registration wins for single resolution. If
                    // the wrapper were registered first, the resolve would return the wrapper and
                    // it would wrap itself. Instances obtained this way belong to those temporary
                    // providers.
                    var originalPublishAcknowledger = isc.BuildServiceProvider().GetService<IPublishAcknowledger>();
                    isc.AddTransient<IPublishAcknowledger>(isp =>
                        new ProfiledPublishAcknowledger(originalPublishAcknowledger));

                    var connectionFactory = isc.BuildServiceProvider().GetService<IConnectionFactory>();
                    isc.AddSingleton<IConnectionFactory>(new ProfiledModelProducingConnectionFactory(
                        new SynchronizedModelProducingConnectionFactory(connectionFactory)));

                    var messageSerializer = isc.BuildServiceProvider().GetService<IMessageSerializer>();

                    // Initial and maximum channel counts are both 20, so the channel pool stays at
                    // a fixed size. It is registered before the channel factory is resolved below
                    // so that factory can receive this configuration.
                    var chConfig = ChannelFactoryConfiguration.Default;
                    chConfig.InitialChannelCount = 20;
                    chConfig.MaxChannelCount = chConfig.InitialChannelCount;
                    isc.AddSingleton(chConfig);

                    var channelFactory = isc.BuildServiceProvider().GetService<IChannelFactory>();

                    // These are registered only after the undecorated serializer and channel
                    // factory have been captured above, so the wrappers hold the originals and not
                    // themselves.
                    isc.AddSingleton<IMessageSerializer>(new ProfiledMessageSerializer(messageSerializer));
                    isc.AddSingleton<IChannelFactory>(new ProfiledChannelFactory(channelFactory));

                    // The bus client is resolved after all the decorators above are in place, so
                    // any of those services it depends on come from the profiled registrations; it
                    // is then wrapped as well.
                    var busClient = isc.BuildServiceProvider().GetService<global::RawRabbit.IBusClient>();
                    isc.AddSingleton<global::RawRabbit.IBusClient>(new ProfiledBusClient(busClient));
                }
            );
            #endregion

            // Transient, so each resolution creates a new PostgreSQL DAL with the connection
            // string read from the bound options, wrapped for profiling.
            services.AddTransient<Dal.PostgreSQL.IDal>(p => new ProfiledDal(
                new Dal.PostgreSQL.DalPostgreSQL(
                    p.GetService<IOptions<ConnectionStrings>>().Value.PostgreSqlConnection)));

            // A single Mongo storage instance is built on first resolve from the Mongo connection
            // string and the configured files collection name.
            services.AddSingleton<StorageMongo>(p => new StorageMongo(
                p.GetService<IOptions<ConnectionStrings>>().Value.MongoDBConnection,
                p.GetService<IOptions<MongoConfig>>().Value.FilesCollection));

            services.AddMemoryCache();

            // Anyone asking for an XmlUrlResolver gets the file-based one; the two open generic
            // types can be resolved for any type arguments.
            services.AddSingleton<XmlUrlResolver, FileXmlUrlResolver>();
            services.AddSingleton(typeof(ServiceXmlUrlResolver<>));
            services.AddSingleton(typeof(ServiceConfig<,>));
            services.AddSingleton<ServiceContainer>();

            // The relative path is resolved against the process working directory. Unlike the
            // optional load in AddRawRabbit, a missing file here throws and stops startup.
            if (!File.Exists($"rawrabbit.{Environment.EnvironmentName}.json"))
                throw new FileNotFoundException("RabbitMQ client conguration not found", $"rawrabbit.{Environment.EnvironmentName}.json");
            // The same file is deserialized with Newtonsoft.Json and registered as a singleton
            // instance, so consumers get these exact parsed values.
            var rawRabbitClientConfiguration = JsonConvert.DeserializeObject<RawRabbitConfiguration>(File.ReadAllText($"rawrabbit.{Environment.EnvironmentName}.json"));

            services.AddSingleton(rawRabbitClientConfiguration);

            // Only the exact names Development and IntegrationTest get mocks; any other name,
            // including an unset or misspelled one, falls to the real implementations.
            switch (Environment.EnvironmentName)
            {
                case "Development":
                case "IntegrationTest":
                    {
                        // Each concrete type is registered on its own so the factory's GetService
                        // can build it; without that registration GetService returns null and the
                        // wrapper would receive null. Both are transient, so every interface
                        // resolution creates a fresh wrapper and inner instance.
                        services.AddTransient<OdopmAppMock>();
                        services.AddTransient<IOdopmApp, ProfiledOdopmApp>(serviceProvider =>
                            new ProfiledOdopmApp(serviceProvider.GetService<OdopmAppMock>()));

                        services.AddTransient<SigningAppMock>();
                        services.AddTransient<ISigningApp, ProfiledSigningApp>(serviceProvider =>
                            new ProfiledSigningApp(serviceProvider.GetService<SigningAppMock>()));

                        services.AddTransient<AsurAppMock>();
                        services.AddTransient<IAsurApp, ProfiledAsurApp>(serviceProvider =>
                            new ProfiledAsurApp(serviceProvider.GetService<AsurAppMock>()));

                        services.AddTransient<PptAppMock>();
                        services.AddTransient<IPptApp, ProfiledPptApp>(serviceProvider =>
                            new ProfiledPptApp(serviceProvider.GetService<PptAppMock>()));

                        services.AddTransient<MgeAppMock>();
                        services.AddTransient<IMgeApp, ProfiledMgeApp>(serviceProvider =>
                            new ProfiledMgeApp(serviceProvider.GetService<MgeAppMock>()));

                        services.AddTransient<MgsnAppMock>();
                        services.AddTransient<IMgsnApp, ProfiledMgsnApp>(serviceProvider =>
                            new ProfiledMgsnApp(serviceProvider.GetService<MgsnAppMock>()));

                        services.AddTransient<GpzuAppMock>();
                        services.AddTransient<IGpzuApp, ProfiledGpzuApp>(serviceProvider =>
                            new ProfiledGpzuApp(serviceProvider.GetService<GpzuAppMock>()));

                        services.AddTransient<TshedAppMock>();
                        services.AddTransient<ITshedApp, ProfiledTshedApp>(serviceProvider =>
                            new ProfiledTshedApp(serviceProvider.GetService<TshedAppMock>()));

                        services.AddTransient<MkaAppMock>();
                        services.AddTransient<IMkaApp, ProfiledMkaApp>(serviceProvider =>
                            new ProfiledMkaApp(serviceProvider.GetService<MkaAppMock>()));

                        services.AddTransient<PaidWorkDataAppMock>();
                        services.AddTransient<IPaidWorkDataApp, ProfiledPaidWorkDataApp>(serviceProvider =>
                            new ProfiledPaidWorkDataApp(serviceProvider.GetService<PaidWorkDataAppMock>()));

                        services.AddTransient<DazuAppMock>();
                        services.AddTransient<IDazuApp, ProfiledDazuApp>(serviceProvider =>
                            new ProfiledDazuApp(serviceProvider.GetService<DazuAppMock>()));
                        break;
                    }
                // Same wrapper pattern as the mock branch, with the real implementations as the
                // inner instances.
                default:
                    {
                        services.AddTransient<OdopmApp>();
                        services.AddTransient<IOdopmApp, ProfiledOdopmApp>(serviceProvider =>
                            new ProfiledOdopmApp(serviceProvider.GetService<OdopmApp>()));

                        services.AddTransient<SigningApp>();
                        services.AddTransient<ISigningApp, ProfiledSigningApp>(serviceProvider =>
                            new ProfiledSigningApp(serviceProvider.GetService<SigningApp>()));

                        services.AddTransient<AsurApp>();
                        services.AddTransient<IAsurApp, ProfiledAsurApp>(serviceProvider =>
                            new ProfiledAsurApp(serviceProvider.GetService<AsurApp>()));

                        services.AddTransient<PptApp>();
                        services.AddTransient<IPptApp, ProfiledPptApp>(serviceProvider =>
                            new ProfiledPptApp(serviceProvider.GetService<PptApp>()));

                        services.AddTransient<MgeApp>();
                        services.AddTransient<IMgeApp, ProfiledMgeApp>(serviceProvider =>
                            new ProfiledMgeApp(serviceProvider.GetService<MgeApp>()));

                        services.AddTransient<MgsnApp>();
                        services.AddTransient<IMgsnApp, ProfiledMgsnApp>(serviceProvider =>
                            new ProfiledMgsnApp(serviceProvider.GetService<MgsnApp>()));

                        services.AddTransient<GpzuApp>();
                        services.AddTransient<IGpzuApp, ProfiledGpzuApp>(serviceProvider =>
                            new ProfiledGpzuApp(serviceProvider.GetService<GpzuApp>()));

                        services.AddTransient<TshedApp>();
                        services.AddTransient<ITshedApp, ProfiledTshedApp>(serviceProvider =>
                            new ProfiledTshedApp(serviceProvider.GetService<TshedApp>()));

                        services.AddTransient<MkaApp>();
                        services.AddTransient<IMkaApp, ProfiledMkaApp>(serviceProvider =>
                            new ProfiledMkaApp(serviceProvider.GetService<MkaApp>()));

                        services.AddTransient<PaidWorkDataApp>();
                        services.AddTransient<IPaidWorkDataApp, ProfiledPaidWorkDataApp>(serviceProvider =>
                            new ProfiledPaidWorkDataApp(serviceProvider.GetService<PaidWorkDataApp>()));

                        services.AddTransient<DazuApp>();
                        services.AddTransient<IDazuApp, ProfiledDazuApp>(serviceProvider =>
                            new ProfiledDazuApp(serviceProvider.GetService<DazuApp>()));
                        break;
                    }
            }
        }

        /// <summary>
        /// Runs after ConfigureServices; the order of the Use calls below sets the order in which
        /// middleware sees each request.
        /// </summary>
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, IApplicationLifetime lifetime)
        {
            // NLog settings are loaded from NLog.config in the content root, not the working
            // directory, and formatting uses the invariant culture.
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(env.ContentRootPath, "NLog.config"));
            NLog.LogManager.Configuration.DefaultCultureInfo = CultureInfo.InvariantCulture;

            var logger = loggerFactory.CreateLogger<Startup>();
            // These callbacks only log lifecycle points; each fires once when the host reaches
            // that stage.
            lifetime.ApplicationStarted.Register(() =>
                {
                    logger.LogInformation("SelroTia started");
                }
            );
            lifetime.ApplicationStopping.Register(() =>
                {
                    logger.LogInformation("SelroTia stopping");
                }
            );
            lifetime.ApplicationStopped.Register(() =>
                {
                    logger.LogInformation("SelroTia stopped");
                }
            );

            // The detailed exception page is enabled only for Development, not for
            // IntegrationTest, even though both use mocks.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // The profiler and logging middleware are added before MVC, so they wrap every request
            // that reaches the controllers.
            app.UseMiddleware<SelroTia.Profiling.MiniProfilerMiddleware>();

            app.UseLogMiddleware();

            app.UseMvc();

            // Resolving the singleton here builds ServiceContainer at startup instead of on the
            // first request that needs it, so any error in its construction shows up immediately;
            // the returned instance is not kept.
            app.ApplicationServices.GetService<ServiceContainer>();

            // Added after MVC, so static files and directory listings are served only for requests
            // that no MVC route handled.
            app.UseStaticFiles();
            app.UseDirectoryBrowser();
        }
    }
}
